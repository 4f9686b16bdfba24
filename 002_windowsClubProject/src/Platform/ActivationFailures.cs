/*
 * Keeps a process-wide count of failed activations in a row for each wristband, in one dictionary
 * behind one lock. Failed adds one to a band's count and sends a single staff alert when the count
 * reaches AlertAfter. Succeeded removes the band's entry, so a count only ever measures the
 * current streak. Reset empties every count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using windowsClubProject.Posts;

namespace windowsClubProject.Platform
{
    // The failed activations in a row per wristband, since the dock started.
    //
    // After AlertAfter failures in a row for the same wristband a Slack alert is sent, as the band
    // may be faulty. A successful activation clears the count.
    public static class ActivationFailures
    {
        /// <summary>
        /// The alert fires only when the count equals this exactly, so a streak of 3 alerts once,
        /// and failures 4, 5 and on stay silent until a success starts a new streak.
        /// </summary>
        public const int AlertAfter = 3;

        private static readonly ILog log = LogManager.GetLogger(typeof(ActivationFailures));
        private static readonly object gate = new object();
        private static readonly Dictionary<string, int> inARow = new Dictionary<string, int>();

        // Posts the alert to Slack without waiting for it.
        public static Action<string> SendAlert = text => Task.Run(() => slackPost.SendMessageToSlack(text, true, "wristband_alerts"));

        public static void Succeeded(string band)
        {
            if (string.IsNullOrEmpty(band))
            {
                return;
            }
            lock (gate)
            {
                // A band is logged only if it has a stored streak. Removing the entry rather than
                // zeroing it keeps the dictionary to bands with a live streak.
                if (inARow.TryGetValue(band, out var count) && count > 0)
                {
                    log.Info("Wristband " + band + " activated after " + count + " failed activation(s) in a row");
                }
                inARow.Remove(band);
            }
        }

        public static int Failed(string band, int bandID)
        {
            if (string.IsNullOrEmpty(band))
            {
                return 0;
            }
            int count;
            lock (gate)
            {
                inARow.TryGetValue(band, out count);
                // A band with no entry leaves count at 0, so its first failure stores 1. The read
                // and the increment stay inside the lock, so two failures at once can't both read
                // the same value.
                inARow[band] = ++count;
            }
            log.Info("Wristband " + bandID + " (" + band + ") failed to activate: " + count + " in a row");

            if (count == AlertAfter)
            {
                var text = "Wristband " + bandID + " (" + band + ") has failed to activate " + AlertAfter + " times in a row on " + Environment.MachineName + ". It may be faulty: check it, or take it out of use.";
                log.Info("Slack alert: " + text);
                // If SendAlert throws, the error is logged and swallowed, and the count is still
                // returned to the caller.
                try { SendAlert(text); }
                catch (Exception ex) { log.Info("Couldn't send the failed activations alert: " + ex.Message); }
            }
            return count;
        }

        public static void Reset()
        {
            lock (gate)
            {
                inARow.Clear();
            }
        }
    }
}
