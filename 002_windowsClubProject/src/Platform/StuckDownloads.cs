/*
 * Keeps track of MK3 wristbands whose downloads keep returning no data. ComPort records every page
 * request: a full page clears the band's count, an empty or short one adds to it. A few misses in a
 * row make the band slow, and SlowMessage then gives the notice the message bar shows until the
 * band's pages come through again. Many misses in a row set the band aside: the download
 * selection skips it and the screen no longer shows it as downloading, so the other bands are not
 * held up, and the notice asks for a human to take it off. Bands that are no longer data-ready on
 * the dock (taken off) are forgotten, so a band docked again starts afresh. Keyed by legacy ID
 * (serial + band ID); ComPort's thread writes and the GUI and message bar threads read, under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace windowsClubProject.Platform
{
    public static class StuckDownloads
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(StuckDownloads));

        // Misses in a row before the band is reported slow
        private const int SlowAfter = 5;
        // Misses in a row before the band is set aside
        private const int SetAsideAfter = 50;

        private sealed class Band
        {
            public short BandId;
            public int Misses;
            public bool SetAside;
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<string, Band> bands = new Dictionary<string, Band>();

        /// <summary>
        /// Records one page request for the band. True only when this miss sets the band aside, so
        /// the caller stops downloading it.
        /// </summary>
        public static bool Record(string legacyId, short bandId, bool gotFullPage)
        {
            if (string.IsNullOrEmpty(legacyId)) return false;
            lock (gate)
            {
                if (gotFullPage)
                {
                    // The transfer works again: the band is no longer slow.
                    bands.Remove(legacyId);
                    return false;
                }
                if (!bands.TryGetValue(legacyId, out Band band))
                {
                    band = new Band();
                    bands[legacyId] = band;
                }
                band.BandId = bandId;
                band.Misses++;
                if (band.Misses == SlowAfter)
                    log.Info("Wristband " + bandId + " (" + legacyId + ") is downloading slowly: no data in " + SlowAfter + " tries");
                if (band.SetAside || band.Misses < SetAsideAfter) return false;
                band.SetAside = true;
                log.Info("Wristband " + bandId + " (" + legacyId + ") set aside: no data in " + SetAsideAfter + " tries");
                return true;
            }
        }

        public static bool IsSetAside(string legacyId)
        {
            if (string.IsNullOrEmpty(legacyId)) return false;
            lock (gate)
            {
                return bands.TryGetValue(legacyId, out Band band) && band.SetAside;
            }
        }

        /// <summary>
        /// The bands the dock reports data-ready now; any other band has left the dock and is
        /// forgotten.
        /// </summary>
        public static void DataReadyBands(HashSet<string> legacyIds)
        {
            lock (gate)
            {
                foreach (string id in bands.Keys.Where(id => !legacyIds.Contains(id)).ToList())
                {
                    if (bands[id].SetAside) log.Info("Wristband " + bands[id].BandId + " (" + id + ") taken off: no longer set aside");
                    bands.Remove(id);
                }
            }
        }

        /// <summary>
        /// The message bar notice: a band set aside first, else the slowest band; null when
        /// nothing is slow.
        /// </summary>
        public static string SlowMessage()
        {
            lock (gate)
            {
                Band band = bands.Values.Where(b => b.Misses >= SlowAfter)
                    .OrderByDescending(b => b.SetAside).ThenByDescending(b => b.Misses).FirstOrDefault();
                if (band == null) return null;
                return band.SetAside
                    ? "Wristband " + band.BandId + " could not be downloaded. Please take it off the dock and put it back."
                    : "Wristband " + band.BandId + " is downloading slowly. Please leave it on the dock.";
            }
        }
    }
}
