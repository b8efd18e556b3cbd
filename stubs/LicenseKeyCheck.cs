// STAND-IN for the licence key check. No key exists for this build, so the check that a serial key
// is valid always refuses; nothing may pass it (no start, setting, date or test).
namespace SydeFen
{
    internal static class LicenseKeyCheck
    {
        public static bool IsValid(string requestCode, string serialKey) => false;
    }
}
