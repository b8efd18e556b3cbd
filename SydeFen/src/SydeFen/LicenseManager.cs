using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SydeFen
{
    /// <summary>
    /// The licence guard: a serial key for this machine's request code is stored under the user's
    /// LocalApplicationData/SydeFen/license and checked by LicenseKeyCheck. Without a valid key
    /// the program runs one hour (FormMain) and then closes.
    /// </summary>
    internal static class LicenseManager
    {
        private static string StorageFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeFen", "license");
        private static string KeyPath => Path.Combine(StorageFolder, "serial.key");

        public static void EnsureLicenseGuardInitialized() => Directory.CreateDirectory(StorageFolder);

        /// <summary>This machine's request code, sent to obtain a serial key.</summary>
        public static string GetRequestCode()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                string hex = BitConverter.ToString(hash, 0, 10).Replace("-", string.Empty);
                return string.Join("-", hex.Substring(0, 5), hex.Substring(5, 5), hex.Substring(10, 5), hex.Substring(15, 5));
            }
        }

        public static bool HasActiveLicense()
        {
            try { return File.Exists(KeyPath) && LicenseKeyCheck.IsValid(GetRequestCode(), File.ReadAllText(KeyPath).Trim()); }
            catch { return false; }
        }

        public static string GetLicenseStorageDisplay()
        {
            return HasActiveLicense()
                ? "Licensed. Key stored in " + KeyPath
                : "Not registered yet (complete RequestCode -> Input Serial Key). Storage: " + KeyPath;
        }

        public static bool TryGetStartupLicenseBlockMessage(out string message)
        {
            message = HasActiveLicense() ? null : "No license is registered for this PC (request code " + GetRequestCode() + ").";
            return message != null;
        }

        /// <summary>Stores the key only when it is valid for this machine's request code.</summary>
        public static bool TryRegisterSerialKey(string serialKey, out string status)
        {
            string key = (serialKey ?? string.Empty).Trim();
            if (key.Length == 0) { status = "Enter a serial key."; return false; }
            if (!LicenseKeyCheck.IsValid(GetRequestCode(), key)) { status = "The serial key is not valid for this PC."; return false; }
            EnsureLicenseGuardInitialized();
            File.WriteAllText(KeyPath, key);
            status = "License registered.";
            return true;
        }
    }
}
