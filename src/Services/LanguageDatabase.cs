using NordaVio.Applications.Settings;
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Services
{
    [Export(typeof(ILanguageDatabase))]
    public class LanguageDatabase : ILanguageDatabase
    {

        /// <summary>
        /// Localization service.
        /// </summary>
        [Import]
        public System.Lazy<VisualComponents.Create3D.ILocalizationService> Localization { get; protected set; }

        /// <summary>
        /// Settings general
        /// </summary>
        private SettingsGeneral m_SettingsGeneral;


        /// <summary>
        /// Language database constructor.
        /// </summary>
        /// <param name="settings"></param>
        [ImportingConstructor]
        public LanguageDatabase(SettingsGeneral settings)
        {
            m_SettingsGeneral = settings;  
        }


        public string GetStrEN(string key)
        {
            return key;
        }


        public string GetStr(string key)
        {
            try
            {
                return Localization.Value.GetText(key);
            }
            catch (Exception)
            {
                return key;
            }
        }


        string ILanguageDatabase.GetLanguage()
        {
            return GetLanguage();
        }


        #region non-interface methods and properties

        public static string GetLanguage()
        {
            string lang = GetLANDALIASimLanguage();
            if (string.IsNullOrEmpty(lang)) { lang = GetSystemLanguage(); }
            return lang;
        }       
        

        /// <summary>
        /// Get the language set in the operational system
        /// each language has a neutral and description, we are setting the culture with the last one
        /// </summary>
        /// <returns></returns>
        public static string GetSystemLanguage()
        {
            // Get Current Culture for the thread
            CultureInfo cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;

            if (cultureInfo.IsNeutralCulture)
            {
                return cultureInfo.NativeName;
            }

            return cultureInfo.Parent.NativeName;
        }

        /// <summary>
        /// Get the language set in LANDALIASim
        /// </summary>
        /// <returns></returns>
        public static string GetLANDALIASimLanguage()
        {
            ILocalizationService ls = global::Caliburn.Micro.IoC.Get<ILocalizationService>();
            if (ls != null) { return ls.CurrentLanguage; }

            // Get empty
            return string.Empty;
        }

        #endregion



    }
}
