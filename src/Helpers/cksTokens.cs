using VisualComponents.Create3D;

namespace NordaVio.Applications.Helpers
{
    /// <summary>
    /// Component tokens and property lookups. A component's token is the value of its "Token"
    /// property, which classifies it (the safety-zone components create it with their C_TOKEN,
    /// e.g. "SafetyCell"); a component without one has the empty token.
    /// </summary>
    public static class cksTokens
    {
        private const string PN_TOKEN = "Token";

        public static string GetToken(this ISimComponent comp)
        {
            if (comp == null)
            {
                return string.Empty;
            }
            IProperty prop = comp.GetProperty(PN_TOKEN);
            return (prop?.Value as string) ?? string.Empty;
        }

        /// <summary>
        /// True when the component, statement, routine or program has a property of that name.
        /// </summary>
        public static bool HasProperty(this IPropertyContainer container, string name)
        {
            return container != null && container.GetProperty(name) != null;
        }
    }
}
