/*
 * Reads secrets (tokens in the pool config, the proxy file) that may be kept protected by the
 * machine's data protection on Windows (DPAPI, machine scope): such text is the Base64 form of a
 * DPAPI blob, which always starts with the same provider header. Unprotect returns the plain text;
 * text that is not protected passes through unchanged. Protected text can only be read on Windows,
 * and on the machine that protected it; otherwise Unprotect gives null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace windowsClubProject.Platform
{
    public static class SecretStore
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SecretStore));

        // Base64 of a DPAPI blob's version (1) and provider GUID {df9d8cd0-1501-11d1-8c7a-00c04fc297eb}
        private const string BlobStart = "AQAAANCMnd8BFdERjHoAwE/Cl+s";

        public static bool IsProtected(string text)
        {
            return text != null && text.Trim().StartsWith(BlobStart, StringComparison.Ordinal);
        }

        /// <returns>The plain text; null when protected text can't be unprotected here</returns>
        public static string Unprotect(string text)
        {
            if (!IsProtected(text))
            {
                return text;
            }
            if (!OperatingSystem.IsWindows())
            {
                log.Info("Protected text can only be read on the Windows PC that protected it");
                return null;
            }
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(text.Trim()), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                log.Info("Couldn't unprotect text: " + ex.Message);
                return null;
            }
        }
    }
}
