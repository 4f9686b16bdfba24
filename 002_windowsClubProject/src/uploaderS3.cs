/*
 * Uploads one swim file for the Uploader thread. PutSwimDataViaApi PUTs the file to the swim
 * processing API through HttpHelpers.InvokeHttpRequest: the body is the 1000-byte JSON header
 * when one is given (MK3) followed by the raw .bin bytes, and the band model, session row id and
 * band id go in the query. Only a 200 counts: then the session_data row (when there is one) is
 * marked with DatabaseQueries.SetSwimAsPosted and the file moves to Posted/. On any failure the
 * file stays in Upload/ and the row stays unposted, so the next pass tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using windowsClubProject.Util;

namespace windowsClubProject
{
    public static class uploaderS3
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(uploaderS3));

        public static void PutSwimDataViaApi(string binFile, string bandModel, int sessionDataId, byte[] header = null, string bandId = null)
        {
            try
            {
                byte[] data = File.ReadAllBytes(binFile);
                byte[] body = header == null ? data : header.Concat(data).ToArray();
                string fileName = Path.GetFileName(binFile);
                // For example https://processing.melviza.com/v2/swimData/12/42.bin?bandModel=CB05&sessionDataId=42&bandId=0123456789
                var uri = new Uri("https://processing.melviza.com/v2/swimData/" + HttpHelpers.UrlEncode(Properties.Settings.Default.pool_ID) + "/" + HttpHelpers.UrlEncode(fileName) +
                    "?bandModel=" + HttpHelpers.UrlEncode(bandModel) + "&sessionDataId=" + sessionDataId + "&bandId=" + HttpHelpers.UrlEncode(bandId ?? ""));
                var headers = new Dictionary<string, string>
                {
                    ["Authorization"] = MelvizaHttp.PoolAuth().ToString(),
                    ["Content-Type"] = "application/octet-stream",
                };
                log.Info("Swim upload " + fileName + ": " + body.Length + " bytes, model " + bandModel);
                if (!HttpHelpers.InvokeHttpRequest(uri, "PUT", headers, body))
                {
                    log.Info("Swim upload of " + fileName + " failed; it stays in Upload for the next pass");
                    return;
                }
                // MK4 files come with id 0: they have no session_data row to mark.
                if (sessionDataId != 0)
                {
                    DatabaseQueries.SetSwimAsPosted(sessionDataId);
                }
                File.Move(binFile, Path.Combine(AppPaths.Posted, fileName), true);
                log.Info("Swim upload of " + fileName + " done; moved to Posted");
            }
            catch (Exception ex)
            {
                log.Info("Swim upload of " + binFile + " failed: " + ex.Message);
            }
        }
    }
}
