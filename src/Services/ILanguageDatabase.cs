/*
 * A string lookup service: GetLanguage returns a language name, and GetStr and GetStrEN each
 * return a string for a given key.
 */
namespace NordaVio.Applications.Services
{
    #region ------------------- Interface ILanguageDatabase --------------------
    // ===========================================================================
    // Interface ILanguageDatabase
    // ===========================================================================

    public interface ILanguageDatabase
    {
        #region --------------------------- Public Methods ----------------------------
        string GetLanguage();
        string GetStr(string key);
        string GetStrEN(string key);

        #endregion
    }
    #endregion
}
