namespace NordaVio.Applications.Views
{
    /// <summary>
    /// Defaults for all the iamges
    /// </summary>
    public static class DefaultPaths
    {
        /// <summary>
        /// 16 x 16 display
        /// </summary>
        public static string NoPath = "M0,0z M16,16z M6,6 6,10 10,10 10,6z ";
    }

}
