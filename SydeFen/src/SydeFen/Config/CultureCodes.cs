/*
 * Culture names for the two values AppOptions.Language is documented to hold.
 */
namespace SydeFen.Config
{
    public static class CultureCodes
    {
        public const string Korean = "ko-KR";
        public const string English = "en-US";
    }
}
