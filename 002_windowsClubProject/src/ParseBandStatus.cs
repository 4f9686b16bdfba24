/*
 * Turns each status packet from the wristband docking tower into lists of bands, lane displays and
 * recording bands held in static fields, so every caller shares one current view. ParseBandData
 * reads the newer layout: a 20-byte dock header, then 25-byte entries, then a tail of 240-byte
 * download blocks that is handed to DownloadManager. ParseBandDataLegacy reads the older layout of
 * an 11-byte header and 11-byte entries, and keeps bands across packets until they go stale. Both
 * parsers pick a best band for activation, log state changes, copy the band list into publicBSD
 * and post it to ApiHealthPost. After a newer-format packet, when the HID dock is attached, the
 * next download is started and finished downloads are moved into the upload folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using log4net;
using windowsClubProject;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    /// <summary>
    /// All state is static, so the parsers, the getters and outside readers all work on the same
    /// set of lists and selection results.
    /// </summary>
    public class ParseBandStatus
    {
        /// <summary>
        /// When true, ParseBandData sends every entry into BSD using the alternate byte layout. It
        /// is checked before the lane display and recording tests, so no entry reaches LDSD or RBSD
        /// while it is set.
        /// </summary>
        public static bool personalBandTest = false;

        // Record timestamps of the bands for which we have sent an activation broadcast
        // indexed on hex peer address.
        public static readonly ConcurrentDictionary<string, DateTime> activatedBands = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Current band list. ParseBandData clears and refills it on every packet, while
        /// ParseBandDataLegacy updates entries in place by serial and drops those not heard for 3
        /// s. GetBandStatusData hands out this same list object, so its contents change under a
        /// caller when the next packet arrives.
        /// </summary>
        private static List<BandData> BSD = new List<BandData>();
        /// <summary>
        /// A copy of BSD taken at the end of each parse, so readers keep a stable list while BSD is
        /// cleared and refilled.
        /// </summary>
        public static List<BandData> publicBSD = new List<BandData>();
        /// <summary>
        /// Rebuilt on every newer-format packet from entries whose raw mode is 2 or 3; it is only
        /// logged.
        /// </summary>
        private static List<BandDataRecording> RBSD = new List<BandDataRecording>(); // Recording band status data    
        private static List<LaneDisplayData> LDSD = new List<LaneDisplayData>(); // lane display status data, relayed wirelessly, might be a different peer address than a band.

        // how old can the record be in milliseconds to remain in the LDSD.
        private static int LANE_CLEAR_AGE = 60000;

        /// <summary>
        /// Consulted by CheckIfBlocked and CheckIfBlockedOrLowBattery; an ID match replaces the
        /// reported mode with 7 or 8.
        /// </summary>
        public static List<BlockedBand> blockedBands = new List<BlockedBand>();
        public static byte[] bestBandPeer = new byte[6];
        private static byte[] bestBandPeerBatt = new byte[6];
        private static byte[] bestBandPeerUsage = new byte[6];
        /// <summary>
        /// Compared with SequenceEqual against each band's address, so all six bytes must match
        /// before a band is kept out of best-band selection.
        /// </summary>
        public static byte[] activationFailedPeerAddress = new byte[6];

        // Latest band selected as best for activation.
        public static BandData bestBand;
        /// <summary>
        /// Running winners of the battery track and the usage track within a single parse. Each is
        /// read only when its accumulator shows that a winner was set in that same parse.
        /// </summary>
        private static BandData bestBandBatt, bestBandUsage;

        // The last best band found, with the time it was found.
        public static BandData lastBestBand;
        /// <summary>
        /// Stays at MinValue until a packet first yields a best band, and is then set in UTC.
        /// </summary>
        public static DateTime lastBestBandTime = DateTime.MinValue;

        /// <summary>
        /// Highest battery seen so far in the current parse; 0 means no candidate yet. It is reset
        /// to 0 at the end of each parse.
        /// </summary>
        private static double bestBattery = 0;
        private static double lowestUsageBattery = 0;
        /// <summary>
        /// 1000000 is the sentinel for "no low-usage candidate". timesUsed is a 16-bit value, so
        /// any real count is below it, and the final choice tests lowestUsage &lt; 1000000.
        /// </summary>
        private static int lowestUsage = 1000000;

        /// <summary>
        /// Set elsewhere to wait for comfirmBandPeer to report an active mode. ParseBandData clears
        /// it when that peer shows mode 1 to 3.
        /// </summary>
        public static bool confirmBandActive = false;
        public static byte[] comfirmBandPeer = new byte[6];

        /// <summary>
        /// Taken only by GetBandStatusData, with a one-second timeout.
        /// </summary>
        private static object myLocker = new object();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Clear the band list and best band. Called when a new upload starts.
        public static void ClearBands()
        {
            BSD = new List<BandData>();
            publicBSD = new List<BandData>();
            ParseBandStatus.bestBand = new BandData();
            ParseBandStatus.bestBandPeer = new byte[6];
        }

        /// <summary>
        /// Parses one older-format packet: an 11-byte dock header followed by 11 bytes per band,
        /// where the header gives the band count. Bands persist in BSD between packets, keyed by
        /// serial, so activation time can be carried from one packet to the next. Returns BSD
        /// itself.
        /// </summary>
        public static List<BandData> ParseBandDataLegacy(byte[] data)
        {
            LogLevels.Trace(log, "Parse band data LEGACY mode = " + Properties.Settings.Default.dockLegacyMode);

            int index;
            int n;
            int bandCount = 0;
            int initialOffset = 11; // bytes of dock status
            int dataLength = 11; // bytes per tower per entry

            long currentTime;
            // Milliseconds counted from DateTime's epoch in local time. This is the same unit as
            // the age and activeTime stored on legacy entries, so differences between them are
            // plain milliseconds.
            currentTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            // start looping backwards to avoid an exception
            for (index = BSD.Count - 1; index >= 0; index--)
            {
                // Legacy age holds the local time a band was last heard. An entry not refreshed by
                // a packet within 3000 ms is therefore dropped before the new entries are merged.
                if (currentTime - BSD[index].age > 3000)
                {
                    BSD.RemoveAt(index);
                }
            }

            // The header is copied out on its own for the dock status parser, which returns how
            // many band entries follow it.
            byte[] dockStatusData = new byte[initialOffset];
            Array.Copy(data, dockStatusData, dockStatusData.Length);
            Array.Copy(data, dockStatusData, dockStatusData.Length);

            try
            {
                bandCount = DockStatus.ParseLegacyDockStatusMK3(dockStatusData);
            }
            catch (Exception e)
            {
                // After a parse failure bandCount stays 0, so the length check below fails and no
                // entries are read this time. Stale removal and best-band selection still run.
                log.Info("Error parsing dock status " + e);
            }

            // Entries are read only when the packet length matches the header's count exactly; for
            // 3 bands that is 11 + 3 × 11 = 44 bytes. Any other length skips every entry instead
            // of reading a partial one.
            if (data.Length == (initialOffset + dataLength * bandCount))
            {
                for (n = initialOffset; n < data.Length; n += dataLength)
                {
                    // The serial is big-endian in entry bytes 1 and 2, so 0x01 followed by 0x2C
                    // gives 300. Byte 0 of each entry is never read.
                    int serial = (data[n + 1] << 8) | data[n + 2];
                    // This ID, built from serial and band ID, is the key looked up in
                    // blockedBands.
                    string peerIDString = CommonFunctions.GenerateLegacyID(serial, Convert.ToInt16(data[n + 3]));

                    // A battery below 140 becomes mode 9 in CheckIfBlockedOrLowBattery, before any
                    // block check. Such a band can never be in mode 1, so it is never picked as
                    // best.
                    BandData thisBand = new BandData
                    {
                        peerAddress = new byte[6],
                        rssi = 0,
                        age = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond,
                        serial = serial,
                        bandID = Convert.ToInt16(data[n + 3]),
                        mode = CheckIfBlockedOrLowBattery(peerIDString, Convert.ToInt16(data[n + 4]), Convert.ToInt16(data[n + 6])),
                        docked = Convert.ToInt16(data[n + 5]),
                        battery = Convert.ToInt16(data[n + 6]),
                        EOR = Convert.ToInt16(data[n + 7]),
                        RFQ = Convert.ToInt16(data[n + 8]),
                        version = Convert.ToInt16(data[n + 9]),
                        power = Convert.ToInt16(data[n + 10]),
                        activeTime = 0,
                        spare1 = 0
                    };

                    int j = 0;
                    bool foundInList = false;
                    for (; j < BSD.Count; j++)
                    {
                        // Matching is by serial alone, so the first list entry with this serial is
                        // the one replaced.
                        if (BSD[j].serial == thisBand.serial)
                        {
                            // activeTime carries over only while the band stays in mode 2; any
                            // other mode resets it to 0.
                            if (thisBand.mode != 2)
                            {
                                thisBand.activeTime = 0;
                            }
                            else
                            {
                                thisBand.activeTime = BSD[j].activeTime;
                            }

                            // store the time when activated
                            if((thisBand.mode == 2)&&(BSD[j].mode == 1))
                            {
                                thisBand.activeTime = currentTime;
                            }

                            // calculate time now to time activated (in seconds)
                            long timeSinceActivation;
                            // Example: a band activated at 100000 ms, with now at 131500 ms, gives
                            // 31 s, which passes the 30 s limit below. For a band not in mode 2
                            // the value is large but never used.
                            timeSinceActivation = (currentTime - thisBand.activeTime) / 1000;

                            // check for activated band timed out
                            if (thisBand.mode == 2 && timeSinceActivation > 30) // set band to idle if mode 2 - activated for more than 30 seconds
                            {
                                 
                                // trigger sending activation sequence to set band back to idle
                                ComPort.idleBand = thisBand.bandID;
                                 
                                // While the band stays in mode 2 past 30 s this branch runs on
                                // every packet, so idleBand is set again and the swipe text is
                                // rewritten each time.
                                DatabaseQueries.UpdateSwipeText("Band Timed Out", CommonFunctions.GenerateLegacyID(BSD[j].serial, BSD[j].bandID));
                                
                            }
                            
                            // while attempts remain and the target band is in mode 1, request activation again.
                            if(SwipeReceived.bandActivateAttemptCount > 0 &&  // only do this if != 0
                                thisBand.mode == 1 &&
                                SwipeReceived.bandIDToActivate == thisBand.bandID)
                            {
                                // Each packet in which the target band is still in mode 1
                                // re-requests activation and spends one attempt; with a count of 3
                                // the band is asked at most three more times.
                                // ConfirmPendingActivation sets the count to 0 once the band
                                // reports mode 2.
                                log.Info("Attempt to Activate band " + thisBand.bandID.ToString() + " attempt countdown " + SwipeReceived.bandActivateAttemptCount);
                            
                                
                                ComPort.activateBand = thisBand.bandID;
                                SwipeReceived.bandActivateAttemptCount--;
                            }


                            // The new entry replaces the old one, which moves its age forward and
                            // keeps the band clear of the 3 s stale check.
                            BSD[j] = thisBand;
                            foundInList = true;
                            break;
                        }
                    }
                    if (!foundInList)
                    {
                        if (thisBand.mode == 2)
                        {
                            thisBand.activeTime = currentTime;
                        }

                        BSD.Add(thisBand);
                    }

                    // final process on the band that was just added
                    ConfirmPendingActivation(thisBand);
                }
            }

            // Logging and selection cover every band in BSD, including bands missing from this
            // packet but heard within the last 3 s.
            int m = 0;
            for (; m < BSD.Count; m++)
            {
                long latency = currentTime - BSD[m].age;
                // log if active
                long activeLatency;
                if (BSD[m].activeTime == 0)
                {
                    activeLatency = 0;
                }
                else
                {
                    activeLatency = currentTime - BSD[m].activeTime;
                }

                // The change key is the serial, compared on the ID|mode|dock|EOR|version string.
                // Battery and power are not part of that string.
                LogLevels.InfoOnChange(log, "band " + BSD[m].serial,
                    BSD[m].bandID + "|" +
                    BSD[m].mode + "|" +
                    BSD[m].docked + "|" +
                    BSD[m].EOR + "|" +
                    BSD[m].version,
                    "Serial:" + BSD[m].serial + " ID:" + BSD[m].bandID + " Mode:" + BSD[m].mode + " Power:" + BSD[m].power + " Batt:" + (BSD[m].battery) + " EOR:" + (BSD[m].EOR) + " Dock:" + (BSD[m].docked) + " Version:" + BSD[m].version + " Active Latency:" + activeLatency + " Latency:" + latency);

                long age = currentTime - BSD[m].age;
                int minBattery = 0;
                // The battery floor applies only when the legacy mode setting is MK3; otherwise
                // any battery above 0 can qualify.
                if (Properties.Settings.Default.dockLegacyMode == "MK3")
                {
                    minBattery = Properties.Settings.Default.batteryThreshold;
                }

                // The best band here is the mode 1 band heard within the last second that has the
                // highest battery. On a tie the band earlier in BSD stays, because the test is
                // strictly greater.
                if (BSD[m].mode == 1 && age < 1000 && BSD[m].battery >= minBattery && BSD[m].battery > bestBattery)
                {
                    bestBattery = BSD[m].battery;
                    bestBandBatt = BSD[m];
                }
            }

            // bestBattery above 0 shows a candidate was found in this call. Otherwise bestBand
            // becomes an empty BandData, which the check below treats as none through its null
            // peerAddress, since legacy entries always carry a six-byte address.
            if (bestBattery > 0)
            {
                bestBand = bestBandBatt;
            }
            else
            {
                bestBand = new BandData();
            }

            if (bestBand.peerAddress == null)
            {
                LogLevels.InfoOnChange(log, "best band", "Best band for activation = NONE");
            }
            else
            {
                LogLevels.InfoOnChange(log, "best band", "Best band for activation = " + bestBand.bandID);
            }
            // Reset so the next packet's selection starts from scratch. bestBandBatt is left as it
            // is, but it is read only after bestBattery has been raised again.
            bestBattery = 0;
            publicBSD = new List<BandData>(BSD);

            ApiHealthPost.UpdateBandsRequest(BSD, currentTime);
            
            return BSD;
        }

        /// <summary>
        /// Parses one newer-format packet: a 20-byte dock header whose parser returns the download
        /// block count, then 25-byte band entries, then that many 240-byte download blocks at the
        /// end. BSD and RBSD are rebuilt from scratch, LDSD is merged by relay address and aged
        /// out, a best band is chosen, and download handling runs. Returns BSD itself.
        /// </summary>
        public static List<BandData> ParseBandData(byte[] data)
        {
            // Walks from entry to entry. After the loop it marks where the download section
            // starts, and it is passed on to DownloadManager.
            int endOfBandDataPtr = 20; // band entries start after the dock status bytes
            bool bandValid = false;
            int initialOffset = 20; // bytes of dock status
            int dataLength = 25; // bytes per tower entry
            int numOfBands = 0;
            int downloadBlockCount = 0;

            byte[] dockStatusData = new byte[initialOffset];
            Array.Copy(data, dockStatusData, dockStatusData.Length);

            try
            {
                downloadBlockCount = DockStatus.ParseMK4DockStatus(dockStatusData);
                // Reached only when the header parsed without throwing.
                MainForm.HIDdockAnswered();
            }
            catch (Exception e)
            {
                // After a failure downloadBlockCount stays 0, so the whole tail after the header
                // is read as band entries.
                log.Info("Error parsing dock status " + e); 
            }

            // record the local time at which arrays are cleared of stale data.
            long currentTime;
            currentTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            // clear the band status data array.
            BSD.Clear();
            RBSD.Clear();

            // weed out entries older than the age specified, since the Dock only sends those which were updated.
            for(int i = 0; i < LDSD.Count;) // NO I++, as removals shift the index
            {
                if (currentTime - LDSD[i].age > LANE_CLEAR_AGE)
                {
                    LDSD.RemoveAt(i);
                    // after removing one, the next item shifts into its index.
                }
                else
                {
                    i++; // only do if no removal
                }
            }


            // Two-byte scratch buffers. Each pair of packet bytes is stored swapped, so on a
            // little-endian host BitConverter.ToInt16 reads the first packet byte as the high
            // byte.
            byte[] hold16 = new byte[2];
            byte[] timesUsedHold = new byte[2];
            byte[] chargeCurrentHold = new byte[2];

            // The cast to long keeps a huge block count from overflowing the product. Example: a
            // 310-byte packet has 290 bytes after the header; one block of 240 fits, but two
            // blocks (480) do not, so the count falls back to 0.
            if (downloadBlockCount < 0 || (long)dockDownloadBlockSize * downloadBlockCount > data.Length - initialOffset)
            {
                log.Info("Download block count " + downloadBlockCount + " does not fit in packet of " + data.Length + " bytes");
                downloadBlockCount = 0;
            }

            int downloadSectionSize = 0;
            downloadSectionSize = dockDownloadBlockSize * downloadBlockCount;

            LogLevels.Trace(log, "downloadBlockCount " + downloadBlockCount);
            LogLevels.Trace(log, "downloadSectionSize " + downloadSectionSize);
            LogLevels.Trace(log, "data.Length " + data.Length);

            // band entries are followed by the download section.
            while (endOfBandDataPtr + dataLength <= (data.Length - downloadSectionSize))
            {
                // An age-255 entry is not added to any list, not logged and not counted.
                if (Convert.ToInt16(data[endOfBandDataPtr + 8]) != 255) // ignore age = 255
                {

                // Frequency for normal bands, big-endian in entry bytes 14 and 15.
                hold16[0] = data[endOfBandDataPtr + 15];
                hold16[1] = data[endOfBandDataPtr + 14];

                // timesUsed, big-endian in entry bytes 20 and 21. The personal layout rereads it
                // from bytes 22 and 23.
                timesUsedHold[0] = data[endOfBandDataPtr + 21];
                timesUsedHold[1] = data[endOfBandDataPtr + 20];

                // The raw mode byte picks the branch below before any block check. A listed band
                // whose raw mode marks it as a lane display or recording band still lands in that
                // list.
                byte mode = data[endOfBandDataPtr + 11];

                // create hex string of peer address
                byte[] peer = new byte[6];
                Array.Copy(data, endOfBandDataPtr, peer, 0, 6);
                // BitConverter yields a dash-separated hex string. It keys activatedBands, the
                // blockedBands lookup and the log, and uses the same format as the download file
                // names.
                string peerHex = BitConverter.ToString(peer, 0, 6);

                // if the band is back in mode 0 more than 45 seconds after activation, forget the activation.
                if (mode == 0 && activatedBands.TryGetValue(peerHex, out DateTime activatedAt) && DateTime.UtcNow - activatedAt > TimeSpan.FromSeconds(45))
                {
                    // An activation recorded 50 s ago is removed once the band reports mode 0; one
                    // recorded 40 s ago stays.
                    activatedBands.TryRemove(peerHex, out _);
                }

                // the band awaiting confirmation has reported an active mode.
                if (ParseBandStatus.confirmBandActive && Convert.ToInt16(mode) > 0 &&
                        Convert.ToInt16(mode) < 4 && peer[0] == comfirmBandPeer[0] && peer[1] == comfirmBandPeer[1] && peer[2] == comfirmBandPeer[2] && peer[3] == comfirmBandPeer[3] && peer[4] == comfirmBandPeer[4] && peer[5] == comfirmBandPeer[5])
                {
                    // All six bytes must match comfirmBandPeer, and any of modes 1 to 3 counts as
                    // active.
                    ParseBandStatus.confirmBandActive = false;
                }

                // Each entry is first assumed to be a countable band. The lane display, recording
                // and filtered-out paths set this back to false, so numOfBands stays equal to the
                // index of the entry just added to BSD.
                bandValid = true;

                // The personal layout reads mode from byte 18, band ID from byte 21, BIT from byte
                // 17, battery from byte 16 and power from byte 15, with no pressure or
                // temperature.
                if (ParseBandStatus.personalBandTest)
                {
                    timesUsedHold[0] = data[endOfBandDataPtr + 23];
                    timesUsedHold[1] = data[endOfBandDataPtr + 22];

                    BandData entry;
                    entry = new BandData
                    {
                        peerAddress = peer,
                        txPower = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 6]),
                        rssi = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 7]),
                        age = Convert.ToInt16(data[endOfBandDataPtr + 8]),
                        mode = CheckIfBlocked(peerHex, Convert.ToInt16(data[endOfBandDataPtr + 18])),
                        bandID = Convert.ToInt16(data[endOfBandDataPtr + 21]),
                        dockNumber = Convert.ToInt16(data[endOfBandDataPtr + 13]),
                        frequency = BitConverter.ToInt16(hold16, 0),
                        BIT = data[endOfBandDataPtr + 17],
                        EOR = Convert.ToInt16(data[endOfBandDataPtr + 19]),
                        p2Count = Convert.ToInt16(data[endOfBandDataPtr + 20]),
                        
                        timesUsed = BitConverter.ToInt16(timesUsedHold, 0),
                        version = Convert.ToInt16(data[endOfBandDataPtr + 24]),
                        battery = CommonFunctions.ConvertToVoltageNRF52Shift(Convert.ToInt16(data[endOfBandDataPtr + 16]), 0.5, 6143, 16),
                        power = CommonFunctions.ConvertToVoltageNRF52Shift(Convert.ToInt16(data[endOfBandDataPtr + 15]), 0.5, 0, 64),
                        pressure = 0,
                        temperature = 0,
                        docked = 0,
                        RFQ = 0,
                        activeTime = 0
                    };
                    BSD.Add(entry);
                }
                // a mode of 20 or greater is a lane display.
                else if (Convert.ToInt16(mode) > 19)
                {
                    bandValid = false;

                    byte[] hold16b = new byte[2];
                    byte[] peerelayAdr = new byte[6];

                    hold16[0] = data[endOfBandDataPtr + 10];
                    hold16[1] = data[endOfBandDataPtr + 9];

                    hold16b[0] = data[endOfBandDataPtr + 13];
                    hold16b[1] = data[endOfBandDataPtr + 12];

                    chargeCurrentHold[0] = data[endOfBandDataPtr + 15];
                    chargeCurrentHold[1] = data[endOfBandDataPtr + 14];

                    // The relay address in entry bytes 19 to 24 is what identifies a lane display
                    // entry in LDSD.
                    Array.Copy(data, (endOfBandDataPtr + 19), peerelayAdr, 0, 6);

                    LaneDisplayData entry;
                    // Lane display age is local time in milliseconds, unlike a band's one-byte
                    // tower age, so the 60 s pruning above can compare it directly with
                    // currentTime.
                    entry = new LaneDisplayData
                    {
                        peerAddress = peer,
                        txPower = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 6]),
                        rssi = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 7]),
                        age = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond,
                        batteryVoltage = BitConverter.ToInt16(hold16, 0),
                        mode = Convert.ToInt16(data[endOfBandDataPtr + 11]),
                        systemVoltage = BitConverter.ToInt16(hold16b, 0),
                        chargeCurrent = BitConverter.ToInt16(chargeCurrentHold, 0),
                        coilVoltage = Convert.ToInt16(data[endOfBandDataPtr + 16]),
                        SSRsetting = Convert.ToInt16(data[endOfBandDataPtr + 17]),
                        version = Convert.ToInt16(data[endOfBandDataPtr + 18]),
                        peerAddressRelay = peerelayAdr,
                        relayCount = (endOfBandDataPtr + 25 < data.Length) ? Convert.ToInt16(data[endOfBandDataPtr + 25]) : (short)0 // relay counter from byte 25 of the entry
                    };

                    bool foundInList = false;
                    int n = 0;
                    for (; n < LDSD.Count; n++)
                    {
                        // Matching on relay address means a newer report replaces the older one
                        // for the same relay. An entry that is not reported again stays until it
                        // is pruned.
                        foundInList = CommonFunctions.ComparePeerAddress(LDSD[n].peerAddressRelay, entry.peerAddressRelay);
                        if (foundInList)
                        {
                            break;
                        }
                    }
                    if (foundInList)
                    { 
                        LDSD[n] = entry;
                    }
                    else
                    {
                        LDSD.Add(entry);
                    }
                }
                // if mode = 2 or 3 then receive Recording packet for bandIDs with Names
                else if (Convert.ToInt16(mode) == 2 || Convert.ToInt16(mode) == 3)
                {
                    bandValid = false;

                    // Four bytes from entry offsets 13 to 16 are decoded as UTF-8; bytes that are
                    // not valid UTF-8 become replacement characters.
                    byte[] nickName = new byte[4];
                    nickName[0] = data[endOfBandDataPtr + 13];
                    nickName[1] = data[endOfBandDataPtr + 14];
                    nickName[2] = data[endOfBandDataPtr + 15];
                    nickName[3] = data[endOfBandDataPtr + 16];

                    BandDataRecording entry;
                    entry = new BandDataRecording
                    {
                        peerAddress = peer,
                        txPower = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 6]),
                        rssi = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 7]),
                        age = Convert.ToInt16(data[endOfBandDataPtr + 8]),
                        battery = CommonFunctions.ConvertToVoltageNRF52Shift(Convert.ToInt16(data[endOfBandDataPtr + 10]), 0.5, 6143, 16),
                        usage = Convert.ToInt16(data[endOfBandDataPtr + 9]),
                        mode = CheckIfBlocked(peerHex, Convert.ToInt16(data[endOfBandDataPtr + 11])),
                        bandID = Convert.ToInt16(data[endOfBandDataPtr + 12]),
                        nickName = Encoding.UTF8.GetString(nickName),
                        displayMode = Convert.ToInt16(data[endOfBandDataPtr + 17]),
                        lengths = Convert.ToInt16(data[endOfBandDataPtr + 18])
                    };

                    // Recording bands are only logged, by logRecordingBandStatusInfo; they are not
                    // counted as bands.
                    RBSD.Add(entry);
                }
                else
                {
                    // Ordinary band entry: battery in byte 10, power in byte 9, BIT in byte 16,
                    // pressure in byte 22 and signed temperature in byte 23.
                    BandData entry;
                    entry = new BandData
                    {
                        peerAddress = peer,
                        txPower = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 6]),
                        rssi = Convert.ToInt16((sbyte)data[endOfBandDataPtr + 7]),
                        age = Convert.ToInt16(data[endOfBandDataPtr + 8]),
                        mode = CheckIfBlocked(peerHex, Convert.ToInt16(data[endOfBandDataPtr + 11])),
                        bandID = Convert.ToInt16(data[endOfBandDataPtr + 12]),
                        dockNumber = Convert.ToInt16(data[endOfBandDataPtr + 13]),
                        frequency = BitConverter.ToInt16(hold16, 0),
                        BIT = data[endOfBandDataPtr + 16],
                        EOR = Convert.ToInt16(data[endOfBandDataPtr + 18]),
                        p2Count = Convert.ToInt16(data[endOfBandDataPtr + 19]),
                        timesUsed = BitConverter.ToInt16(timesUsedHold, 0),
                        version = Convert.ToInt16(data[endOfBandDataPtr + 24]),
                        battery = CommonFunctions.ConvertToVoltageNRF52Shift(Convert.ToInt16(data[endOfBandDataPtr + 10]), 0.5, 6143, 16),
                        power = CommonFunctions.ConvertToVoltageNRF52Shift(Convert.ToInt16(data[endOfBandDataPtr + 9]), 0.5, 0, 64),
                        pressure = CommonFunctions.ConvertToHpa(Convert.ToInt16(data[endOfBandDataPtr + 22])),
                        temperature = CommonFunctions.ConvertToDegreesC(Convert.ToInt16((sbyte)data[endOfBandDataPtr + 23])),
                        docked = 0,
                        RFQ = 0,
                        activeTime = 0
                    };

                    // With the filter on, only bands whose dock number equals the dockNumber
                    // setting are kept. Others are dropped and bandValid is cleared, so the BSD
                    // index stays in step.
                    if( Properties.Settings.Default.activateFilter)
                    {
                        if(Convert.ToInt16(Properties.Settings.Default.dockNumber) == entry.dockNumber)
                        {
                            BSD.Add(entry);
                        }
                        else
                        {
                            bandValid = false;
                        }
                    }
                    else
                    {
                        BSD.Add(entry);
                    }
                }
                // the failed peer is excluded from best band selection only, it stays in the view.
                if (bandValid)
                {
                    // To be eligible for best band, a band must not be the failed peer, must be in
                    // mode 0 or 6, must have a tower age below 15, a battery of at least
                    // batteryThresholdMK6 and power of at least dockGoodThreshold. Blocked bands
                    // carry mode 7 or 8 by this point, so they never qualify.
                    if ((!activationFailedPeerAddress.SequenceEqual(BSD[numOfBands].peerAddress))
                        && (BSD[numOfBands].mode == 0 || BSD[numOfBands].mode == 6) // mode 0 or 6
                        && BSD[numOfBands].age < 15
                        && BSD[numOfBands].battery >= Properties.Settings.Default.batteryThresholdMK6
                        && BSD[numOfBands].power >= Properties.Settings.Default.dockGoodThreshold)
                    {
                        // find the lowest usage with the battery above the high threshold.
                        if (BSD[numOfBands].timesUsed < lowestUsage && BSD[numOfBands].battery >= Properties.Settings.Default.batteryThresholdMK6High)
                        {
                            // Example: A used 12 times at 4.0, B used 12 times at 4.1 and C used
                            // 30 times at 4.2, all above the high threshold. The usage track ends
                            // on B, with the tie broken by battery, while the battery track ends
                            // on C.
                            lowestUsage = BSD[numOfBands].timesUsed;
                            lowestUsageBattery = BSD[numOfBands].battery;
                            bestBandUsage = BSD[numOfBands];
                        }
                        // same usage, but a higher battery than the lowest usage band so far
                        else if (BSD[numOfBands].timesUsed == lowestUsage && BSD[numOfBands].battery >= Properties.Settings.Default.batteryThresholdMK6High && BSD[numOfBands].battery > lowestUsageBattery)
                        {
                            lowestUsage = BSD[numOfBands].timesUsed;
                            lowestUsageBattery = BSD[numOfBands].battery;
                            bestBandUsage = BSD[numOfBands];
                        }

                        // find the highest battery (ignore times used)
                        if (BSD[numOfBands].battery > bestBattery)
                        {
                            // The battery track needs only the lower threshold, so it can pick a
                            // band the usage track skipped for having a battery between the two
                            // thresholds.
                            bestBattery = BSD[numOfBands].battery;
                            bestBandBatt = BSD[numOfBands];
                        }
                    }
                    // band timed out
                    if (BSD[numOfBands].mode == 6)
                    {
                        // The timeout ID joins the hex peer, band ID, version and timesUsed with
                        // colons.
                        string redockID = BitConverter.ToString(BSD[numOfBands].peerAddress, 0, 6) + ":" + BSD[numOfBands].bandID + ":" + BSD[numOfBands].version + ":" + BSD[numOfBands].timesUsed;
                        DatabaseQueries.UpdateSwipeText("Band Timed Out", redockID);
                    }

                    // band redocked
                    if (BSD[numOfBands].EOR == 6 && BSD[numOfBands].mode == 4)
                    {
                        int usedMod = BSD[numOfBands].timesUsed;
                        // For firmware version below 33 the usage count in the ID is one lower;
                        // version 32 with timesUsed 10 gives an ID ending in :32:9.
                        if (BSD[numOfBands].version < 33)
                        {
                            usedMod = usedMod - 1;
                        }

                        string redockID = BitConverter.ToString(BSD[numOfBands].peerAddress, 0, 6) + ":" + BSD[numOfBands].bandID + ":" + BSD[numOfBands].version + ":" + usedMod;
                        DatabaseQueries.UpdateSwipeText("Band Redocked", redockID);
                    }
                        
                        // BIT bit 7 clear means charging and bit 6 set means a download is active;
                        // both are only logged here.
                        bool chargingActive = !CommonFunctions.GetBit(BSD[numOfBands].BIT, 7);
                bool downloadActive = CommonFunctions.GetBit(BSD[numOfBands].BIT, 6);

                // Padding keeps the log columns aligned. The change value covers ID, state,
                // charging, download, EOR, version, dock and BIT, but not battery or RSSI.
                string eorStr = CommonFunctions.GetEORText(BSD[numOfBands].EOR).PadRight(10, ' ');
                string stateStr = CommonFunctions.GetStateText(BSD[numOfBands].mode).PadRight(10, ' ');
                // report the status when it changes.
                LogLevels.InfoOnChange(log, "band " + peerHex,
                    string.Join("|",
                        BSD[numOfBands].bandID,
                        stateStr,
                        chargingActive,
                        downloadActive,
                        eorStr,
                        BSD[numOfBands].version,
                        BSD[numOfBands].dockNumber,
                        BSD[numOfBands].BIT),
                    string.Format("Add entry = peer:{0} bandID:{1} rssi:{2} age:{3} state:{4} batt:{5} power:{6} freq:{7} charging:{8} docked:{9} EOR:{10} pages:{11} pressure:{12} tempC:{13} version:{14} dock:{15} usage:{16} bit:{17}",
                    peerHex,						// peer address as hex string	
                    BSD[numOfBands].bandID.ToString().PadRight(3, ' '),
                    BSD[numOfBands].rssi,
                    BSD[numOfBands].age.ToString().PadRight(2, ' '),			// age - set by tower	
                    stateStr,
                    BSD[numOfBands].battery.ToString("0.00"),
                    BSD[numOfBands].power.ToString("0.00"),
                    BSD[numOfBands].frequency.ToString().PadRight(4, ' '),

                    chargingActive.ToString().PadRight(5, ' '),
                    downloadActive.ToString().PadRight(5, ' '),
                    eorStr,
                    BSD[numOfBands].p2Count.ToString().PadRight(3, ' '),
                    BSD[numOfBands].pressure.ToString("0.00"),
                    BSD[numOfBands].temperature.ToString("0.00"),
                    BSD[numOfBands].version,								// the firmware version on band		
                    BSD[numOfBands].dockNumber,
                    BSD[numOfBands].timesUsed, 							// number of times band has been used	
                    Convert.ToInt16(BSD[numOfBands].BIT)
                    ));

                        // Counted only after the entry has gone into BSD, which keeps numOfBands
                        // equal to the index of the next band added.
                        numOfBands++;
                    }
                }
                endOfBandDataPtr += dataLength; // move to next 25 byte entry regardless of if it was valid or not
            }

            // get the best band for recording
            if (lowestUsage < 1000000)
            {
                // The usage track wins whenever it found any band, and the battery track is the
                // fallback. With neither, an empty BandData with a null peerAddress stands for no
                // band.
                bestBand = bestBandUsage;
            }
            else if (bestBattery > 0)
            {
                bestBand = bestBandBatt;
            }
            else
            {
                bestBand = new BandData();
            }

            if (bestBand.peerAddress == null)
            {
                LogLevels.InfoOnChange(log, "best band", "Best band for activation = NONE");
            }
            else
            {
                LogLevels.InfoOnChange(log, "best band", "Best band for activation = " + BitConverter.ToString(bestBand.peerAddress, 0, 6));
            }

            // Remember the last best band and when it was found.
            if (bestBand.peerAddress != null)
            {
                // An empty result leaves the previous lastBestBand and its time in place, so
                // callers can still see how long ago a band was last available.
                lastBestBand = bestBand;
                lastBestBandTime = DateTime.UtcNow;
            }

            // Reset
        bestBattery = 0;
        lowestUsageBattery = 0;
        lowestUsage = 1000000;

        LogLevels.Trace(log, "data size = " + data.Length);
            LogLevels.Trace(log, "n = " + endOfBandDataPtr);
            LogLevels.Trace(log, "dockDownloadBlockSize = " + dockDownloadBlockSize);
            LogLevels.Trace(log, "downloadBlockCount = " + downloadBlockCount);
            // always process the data
            try
            {
                // endOfBandDataPtr now points at the start of the download blocks. The call runs
                // even with a count of 0, and any exception it throws is logged so the band
                // results still go out.
                DownloadManager.ParseDownloadData(data, endOfBandDataPtr, dockDownloadBlockSize, downloadBlockCount);
            }
            catch (Exception e)
            {
                log.Info("Error parsing download data " + e);
            }

            // for changes to display data
            publicBSD = new List<BandData>(BSD);

            ApiHealthPost.UpdateBandsRequest(BSD, 0);
            ApiHealthPost.UpdateLaneDisplayRequest(LDSD, 0);

            settingsEditor.UpdateBandDisplay(BSD);

            // Download handling runs only with the HID dock attached, and the legacy parser never
            // calls it.
            if (MainForm.HIDAttachedState)
            {
                HIDCheckForBandDownloads();

                HIDCheckForFinishedDownload();
            }
            
            logLaneDisplayStatusInfo();
            logRecordingBandStatusInfo();

            return BSD;

        }

        /// <summary>
        /// The key includes the warranty text, so a band whose warranty state changes is logged
        /// again straight away.
        /// </summary>
        private static void LogBlocked(string bandID, string warranty)
        {
            LogLevels.InfoEvery(log, "blocked band " + bandID + " " + warranty, TimeSpan.FromHours(1), $"Block {bandID} {warranty} (logged at most once an hour while it stays in the tower)");
        }
        /// <summary>
        /// Returns 7 for a listed band in warranty, 8 for one out of warranty, and otherwise the
        /// reported mode unchanged. The first matching ID decides.
        /// </summary>
        private static short CheckIfBlocked(string bandID, short mode)
        {
            foreach (BlockedBand blocked in blockedBands)
            {
                if (blocked.ID.Equals(bandID))
                {
                    if (blocked.inWarranty == 1)
                    {
                        LogBlocked(bandID, "still in warranty");
                        return 7;
                    }
                    else
                    {
                        LogBlocked(bandID, "not in warranty");
                        return 8;
                    }
                }
            }
            return mode;
        }
        /// <summary>
        /// Legacy variant: a battery below 140 returns 9 before the block list is checked, and a
        /// listed band in mode 3 keeps its mode.
        /// </summary>
        private static short CheckIfBlockedOrLowBattery(string bandID, short mode, short batt)
        {
            if (batt < 140)
            {
                return 9;
            }
            foreach (BlockedBand blocked in blockedBands)
            {
                if (blocked.ID.Equals(bandID) && mode != 3) // a band in mode 3 is not reported as blocked
                {
                    if (blocked.inWarranty == 1)
                    {
                        LogBlocked(bandID, "still in warranty");
                        return 7;
                    }
                    else
                    {
                        LogBlocked(bandID, "not in warranty");
                        return 8;
                    }
                }
            }
            return mode;
        }
        // number of bytes for each block in the download section.
        public static int dockDownloadBlockSize = 240; 

        /// <summary>
        /// Waits up to one second for myLocker and returns null on timeout. On success it returns
        /// BSD itself rather than a copy, so the caller sees later Clear and Add calls.
        /// </summary>
        public static List<BandData> GetBandStatusData()
        {
            List<BandData> local = null;
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(myLocker, 1000, ref lockTaken);
                if (lockTaken)
                {
                    local = BSD;
                }
            }
            finally
            {
                // Ensure that the lock is released.
                if (lockTaken)
                {
                    Monitor.Exit(myLocker);
                }
            }
            return local;
        }
        /// <summary>
        /// Only the first band in mode 4, in list order, is handed to DownloadManager per packet;
        /// any others wait for later packets.
        /// </summary>
        private static void HIDCheckForBandDownloads()
        {
            LogLevels.Trace(log, "HID - Check for bands to download MK4...");
            int p = 0;
            for (; p < BSD.Count; p++)
            {
                // mode 4 = end of record, download it
                if (BSD[p].mode == 4)
                {
                    DownloadManager.BandToAttemptDownload(BSD[p].peerAddress, BSD[p].p2Count, BSD[p].bandID);
                    // one at a time.
                    break;
                }
            }
        }

        /// <summary>
        /// For each meta file in the download folder, looks for a band in mode 0 whose hex peer
        /// address plus "meta.bin" matches the file name. On a match the meta file is deleted and
        /// the band's data file is moved to the upload folder with a usage count appended.
        /// </summary>
        private static void HIDCheckForFinishedDownload()
        {
            LogLevels.Trace(log, "HID - Check for bin files to move...");
            int n = 0;
            string uploadFilePath;
            string finishBandPeerAddress = "";
            string metaStatusFile = "";
            string actualMetaFilePath = "";

            // the peer address identifies the band.
            int finishBandUsed = 0;
            string[] files = Directory.GetFiles(MainForm.downloadPath, "*" + "meta" + ".bin");
            foreach (string file in files)
            {
                LogLevels.Trace(log, "File in directory = " + file);
                for (n = 0; n < BSD.Count; n++)
                {
                    finishBandPeerAddress = BitConverter.ToString(BSD[n].peerAddress, 0, 6);
                    actualMetaFilePath = MainForm.downloadPath + "/" + finishBandPeerAddress + "meta.bin";
                    // 0 mode (no record set)
                    if (BSD[n].mode == 0 && (Path.GetFileName(file) == Path.GetFileName(actualMetaFilePath)))
                    {
                        log.Info($"Finished download match for {finishBandPeerAddress}, and meta file {actualMetaFilePath}");
                        // The meta file is removed before the move, so the same match does not
                        // repeat on a later packet.
                        CommonFunctions.DeleteFile(actualMetaFilePath);
                        // Example: peer 01-02-03-04-05-06 with timesUsed 8 moves
                        // 01-02-03-04-05-06.bin to 01-02-03-04-05-06_7.bin in the upload folder.
                        finishBandUsed = BSD[n].timesUsed - 1;
                        uploadFilePath = MainForm.uploadPath + "/" + finishBandPeerAddress + "_" + finishBandUsed.ToString() + ".bin";
                        CommonFunctions.MoveFile(MainForm.downloadPath + "/" + finishBandPeerAddress + ".bin", uploadFilePath);
                        break;
                    }
                }
            }
        }

        // When the band we asked to activate reports mode 2, mark the activation as done.
        internal static bool ConfirmPendingActivation(BandData entry)
        {
            if (entry.mode != 2 || SwipeReceived.bandIDToActivate == 0 || SwipeReceived.bandIDToActivate != entry.bandID)
            {
                return false;
            }
            ActivationFailures.Succeeded(CommonFunctions.GenerateLegacyID(SwipeReceived.bandIDToActivateSerial, (short)SwipeReceived.bandIDToActivate));
            SwipeReceived.bandActivateAttemptCount = 0;
            SwipeReceived.bandIDToActivate = 0;
            SwipeReceived.bandIDToActivateSerial = 0;
            return true;
        }

        /// <summary>
        /// The getters take a 1-based position in BSD. A position past the end returns the default,
        /// which is 0 or an empty six-byte address.
        /// </summary>
        public static short GetBandID(int count)
        {
            short bandID = 0;
            if (BSD.Count >= count)
            {
                bandID = BSD[count - 1].bandID;
            }
            return bandID;
        }

        public static byte[] GetBandPeer(int count)
        {
            byte[] peer = new byte[6];
            if (BSD.Count >= count)
            {
                peer = BSD[count - 1].peerAddress;
            }
            return peer;
        }

        public static short GetBandMode(int count)
        {
            short mode = 0;
            if (BSD.Count >= count)
            {
                mode = BSD[count - 1].mode;
            }
            return mode;
        }

        /// <summary>
        /// Unlike the other getters, it rejects counts below 1 and returns null. It reads BSD once
        /// into a local, so the count check and the index use the same list.
        /// </summary>
        public static BandData? GetBand(int count)
        {
            List<BandData> bands = BSD;
            if (count < 1 || bands.Count < count)
            {
                return null;
            }
            return bands[count - 1];
        }

        public static double GetBandBattery(int count)
        {
            double battery = 0;
            if (BSD.Count >= count)
            {
                battery = BSD[count - 1].battery;
            }
            return battery;
        }

        public static double GetBandPower(int count)
        {
            double power = 0;
            if (BSD.Count >= count)
            {
                power = BSD[count - 1].power;
            }
            return power;
        }

        public static int GetBandSerial(int count)
        {
            int serial = 0;
            if (BSD.Count >= count)
            {
                serial = BSD[count - 1].serial;
            }
            return serial;
        }

        /// <summary>
        /// Builds a signed 24-bit big-endian value, filling the top byte when the high bit of b1 is
        /// set: 0xFF, 0xFF, 0xFE gives -2.
        /// </summary>
        private static int Bytes3Int(byte b1, byte b2, byte b3)
        {
            int result = 0;
            byte signFill = 255;
            if ((b1 & 128) != 0)
            {
                result |= signFill << 24;
            }
            result |= b1 << 16;
            result |= b2 << 8;
            result |= b3;
            return result;
        }

        private static int Bytes4Int(byte b1, byte b2, byte b3, byte b4)
        {
            int result = 0;
            byte signFill = 255;
            if ((b1 & 128) != 0)
            {
                result |= signFill << 24;
            }
            result |= b1 << 16;
            result |= b2 << 8;
            result |= b3;
            return result;
        }

        /// <summary>
        /// Logs every lane display on every call, not only on change, showing its age as latency
        /// from the stored local time.
        /// </summary>
        private static void logLaneDisplayStatusInfo()
        {
            {
                for (int n = 0; n < LDSD.Count; n++)
                {
                    string mode = CommonFunctions.GetStateText(LDSD[n].mode).PadRight(10, ' ');
                    string peerR = BitConverter.ToString(LDSD[n].peerAddressRelay, 0, 6);

                    var latency = CommonFunctions.GetLatency(LDSD[n].age);

                    log.Info(string.Format("Lane entry = relayPeer:{0} rssi:{1} age:{2} mode:{3} batt:{4} system:{5} charge:{6} coilV:{7} SSR:{8} version:{9}",
                        peerR,// relay peer address as hex string
                        LDSD[n].rssi, // rssi
                        latency.ToString().PadRight(3, ' '),
                        mode,
                        LDSD[n].batteryVoltage.ToString(),
                        LDSD[n].systemVoltage.ToString(),
                        LDSD[n].chargeCurrent.ToString(),
                        Convert.ToInt16(LDSD[n].coilVoltage).ToString().PadRight(3, ' '),
                        Convert.ToInt16(LDSD[n].SSRsetting),
                        Convert.ToInt16(LDSD[n].version)
                        ));
                }
            }
        }

        /// <summary>
        /// Logs each recording band through InfoOnChange keyed by peer, compared on band ID, mode
        /// and display mode.
        /// </summary>
        private static void logRecordingBandStatusInfo()
        {
            {
                for (int n = 0; n < RBSD.Count; n++)
                {
                    string peer = BitConverter.ToString(RBSD[n].peerAddress, 0, 6);

                    string mode = CommonFunctions.GetStateText(RBSD[n].mode).PadRight(10, ' ');
                    LogLevels.InfoOnChange(log, "recording " + peer,
                        RBSD[n].bandID + "|" +
                        mode + "|" +
                        RBSD[n].displayMode,
                        string.Format("Recording band = peer:{0} bandID:{1} rssi:{2} age:{3} state:{4} batt:{5} usageLB:{6} lengths:{7} nickName:{8} displayMode:{9}",
                        peer,
                        RBSD[n].bandID.ToString().PadRight(3, ' '),
                        RBSD[n].rssi,
                        RBSD[n].age.ToString().PadRight(2, ' '),
                        mode,
                        RBSD[n].battery.ToString("0.00"),
                        RBSD[n].usage.ToString().PadRight(2, ' '),
                        RBSD[n].lengths.ToString().PadRight(3, ' '),
                        RBSD[n].nickName,
                        RBSD[n].displayMode.ToString()
                        ));
                }
            }
        }
    }
}
