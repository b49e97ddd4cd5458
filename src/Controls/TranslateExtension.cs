using System;
using System.Windows.Markup;
using Caliburn.Micro;
using NordaVio.Applications.Services;

namespace NordaVio.Applications.Controls
{
    /// <summary>
    /// Gives a view's text in the current language: {controls:Translate LBL_KEY}.
    /// The key is looked up in the language database, as the view models do with GetStr;
    /// without a language database (e.g. in the designer) the key itself is shown.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class TranslateExtension : MarkupExtension
    {
        public TranslateExtension()
        {
        }

        public TranslateExtension(string key)
        {
            Key = key;
        }

        [ConstructorArgument("key")]
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                return IoC.Get<ILanguageDatabase>().GetStr(Key);
            }
            catch (Exception)
            {
                return Key;
            }
        }
    }
}
