namespace LibSaveLoadOptions
{
    /// <summary>
    /// Same culture names as SydeFen.Config.CultureCodes, kept under this namespace.
    /// </summary>
    public static class CultureCodes
    {
        public const string Korean = "ko-KR";
        public const string English = "en-US";
    }
}
