// Stand-in for the host API (VisualComponents.UX.Shared.Helpers): the host's application configuration values.
// Plain in-memory store: values the host set, otherwise the caller's default.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;

namespace VisualComponents.UX.Shared.Helpers
{
    /// <summary>
    /// Case-insensitive in-memory store; GetAppValue returns the stored value, converted
    /// invariantly if needed, or the default when absent or null.
    /// </summary>
    public interface IAppConfigSettings
    {
        T GetAppValue<T>(string key, T defaultValue);
    }

    [Export(typeof(IAppConfigSettings))]
    public class AppConfigSettings : IAppConfigSettings
    {
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetAppValue(string key, object value)
        {
            m_Values[key] = value;
        }

        public T GetAppValue<T>(string key, T defaultValue)
        {
            object value;
            if (!m_Values.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
