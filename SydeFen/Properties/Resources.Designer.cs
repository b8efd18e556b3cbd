namespace SydeFen.Properties
{
    /// <summary>Strongly typed access to Properties/Resources.resx.</summary>
    internal static class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("SydeFen.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        private static string S(string name) => ResourceManager.GetString(name, Culture);

        internal static string InitializingText => S("InitializingText");
        internal static string LoadingKPText => S("LoadingKPText");
        internal static string Help_Header => S("Help_Header");
        internal static string Help_Title => S("Help_Title");
        internal static string CopyText => S("CopyText");
        internal static string CloseText => S("CloseText");
        internal static string ClearLogText => S("ClearLogText");
        internal static string PauseText => S("PauseText");
        internal static string PausedText => S("PausedText");
        internal static string DbConnectionFailedFormat => S("DbConnectionFailedFormat");
        internal static global::System.Drawing.Bitmap Selrenix => (global::System.Drawing.Bitmap)ResourceManager.GetObject("Selrenix", Culture);
    }
}
