/*
 * Gives the binary files shipped inside this assembly. AA_BB_CC_DD_EE_FF_2 is a short test swim
 * in the band's CB08 format (a header block and three data blocks of 240 bytes, band
 * AA-BB-CC-DD-EE-FF); the remote testupload command saves it in the upload folder for the swim
 * uploader to send. Each read returns a fresh copy of the bytes.
 */
using System.IO;

namespace windowsClubProject.Properties
{
    internal static class Resources
    {
        internal static byte[] AA_BB_CC_DD_EE_FF_2 => Read("windowsClubProject.Properties.AA-BB-CC-DD-EE-FF_2.bin");

        /// <summary>
        /// name is the resource's LogicalName in windowsClubProject.csproj.
        /// </summary>
        private static byte[] Read(string name)
        {
            using Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name);
            using MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
