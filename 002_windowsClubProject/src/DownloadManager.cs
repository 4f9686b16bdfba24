/*
 * Runs the download of pages from a wristband tag through the HID dock as a polled state machine.
 * BandToAttemptDownload records a peer and its end page and sets downloadTrigger when no download
 * is pending or running. DownloaderThread polls every 10 ms. It loads saved progress from the
 * peer's meta file, asks the dock to start, waits up to 10 s for the connection, and resets if the
 * peer drops.
 * ParseDownloadData appends each received batch to the peer's data file, rewrites the meta file,
 * and raises downloadEndTrigger once P2 reaches the end page. The thread then ends the download,
 * but it waits while a swipe activation is in progress, and it does not force-end the same peer
 * twice within 15 s.
 */
using System;
using System.Threading;
using windowsClubProject;


namespace windowsClubProject
{
    // This class manages the dock download process

    public class DownloadManager
    {
        /// <summary>
        /// Both paths are empty until DownloaderThread starts, and the meta and data file paths are
        /// built from them.
        /// </summary>
        public static string downloadPath = "";
        public static string uploadPath = "";

        public static int currentConnHandle = 255;
        /// <summary>
        /// BandToAttemptDownload replaces this reference with the caller's array rather than
        /// copying it, which is why the stashed peer is cloned.
        /// </summary>
        public static byte[] currentPeer = new byte[6];
        public static short currentBandID = 0;
        public static short currentEndP2 = 0;
        /// <summary>
        /// Each download passes through these flags in turn: downloadTrigger, then
        /// waitForDownloadConnection, then currentlyDownloading, and downloadEndTrigger is raised
        /// by ParseDownloadData.
        /// </summary>
        public static bool downloadTrigger = false;
        public static bool downloadEndTrigger = false;
        public static bool waitForDownloadConnection = false;
        public static bool currentlyDownloading = false;
        /// <summary>
        /// Download progress: the meta file stores only the low byte of each counter, and
        /// CheckForOpenBinFile reloads them from there.
        /// </summary>
        public static int P1 = 0, P2 = 0;
        static long waitStartTime = 0;
        /// <summary>
        /// Milliseconds, compared with waitStartTime on every pass.
        /// </summary>
        static long WAIT_TIMEOUT = 10000; // 10 second timeout for connection
        /// <summary>
        /// Setting this event ends the loop. The 500 ms back-off waits also return early when it is
        /// set, so a stop is not delayed.
        /// </summary>
        public static ManualResetEvent CheckDownloadManagerReset = new(false);
        /// <summary>
        /// Millisecond timestamp; BandToAttemptDownload refuses to start a download until 20 s have
        /// passed since it.
        /// </summary>
        public static long HIDPauseDownload = 0;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        // Peer whose last page arrived during a band activation; its download
        // is ended once the activation is over.
        static byte[] endPeerAfterActivation = null;
        // Last peer that was force-ended and when, so the same peer is not
        // force-ended again within FORCE_END_INTERVAL.
        static long lastForceEndTime = 0;
        /// <summary>
        /// Milliseconds within which the same peer, as a MAC string, is not force-ended again.
        /// </summary>
        const long FORCE_END_INTERVAL = 15000;
        static string lastForceEndPeer = "";

        public static void DownloaderThread()
        {
            /*
                There will be times when the destop app has a download trigger but there has not been any connection to a tag
                essentially pinging at the moment all K100 tags on as the desk paddles continue to transmit.

                This also can happen if the dock is busy with other tasks
            */

            log.Info("Starting Downloader");
            downloadPath = AppPaths.Root + "/Download";
            uploadPath = AppPaths.Root + "/Upload";

            do
            {
                if (MainForm.HIDAttachedState)
                {
                    // The activation check comes first so that no end command is sent while a
                    // swipe activation is in progress.
                    if (downloadEndTrigger && SwipeReceived.activating)
                    {
                        // The last page landed while a swipe was pending: stash the peer
                        // and end its download once the activation is over.
                        endPeerAfterActivation = (byte[])currentPeer.Clone();
                        log.Info("MK4 DOWNLOAD - Last page received during an activation: " +
                                 "ending the download for " + BitConverter.ToString(endPeerAfterActivation, 0, 6) +
                                 " once the activation is over");
                        downloadEndTrigger = false;
                        resetDownloader();
                    }
                    else if (endPeerAfterActivation != null && !SwipeReceived.activating)
                    {
                        // No swipe is pending any more, so end the stashed peer's download
                        if (DockCommandsMK4.EndDownloadMK4NotConnected(endPeerAfterActivation))
                        {
                            // Recording the peer and time lets the guard in the trigger branch
                            // skip a second force-end for 15 s.
                            lastForceEndPeer = BitConverter.ToString(endPeerAfterActivation, 0, 6);
                            lastForceEndTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            endPeerAfterActivation = null;
                        }
                        else
                        {
                            // On failure the stash is kept, so the end is retried on the next pass
                            // after a 500 ms pause.
                            CheckDownloadManagerReset.WaitOne(500);
                        }
                    }
                    else if (downloadEndTrigger)
                    {
                        int lastHandle = currentConnHandle;
                        // While the HID dock is attached, handle 0 is sent instead of the stored
                        // connection handle.
                        if (MainForm.HIDAttachedState) { lastHandle = 0; }
                        log.Info("MK4 DOWNLOAD - Trigger END");
                        log.Info(string.Format("Handle:{0} P1:{1} P2:{2}", lastHandle, P1, P2));
                        // downloadEndTrigger stays set if the command fails, so the end is retried
                        // after the back-off.
                        if (DockCommandsMK4.EndDownloadMK4(lastHandle))
                        {
                            resetDownloader();
                            downloadEndTrigger = false;
                        }
                        else
                        {
                            CheckDownloadManagerReset.WaitOne(500);
                        }
                    }
                    else if (downloadTrigger)
                    {
                        // Reloads P1 and P2 from the meta file, so the download resumes from the
                        // saved page.
                        CheckForOpenBinFile();
                        // Pages still to fetch: for example, an end page of 40 and a saved P2 of
                        // 10 give 30 blocks.
                        var blockCount = currentEndP2 - P2;
                        string peerStr = BitConverter.ToString(currentPeer, 0, 6);
                        log.Info(string.Format("Peer:{0} P1:{1} P2:{2} blocks:{3}", peerStr, P1, P2, blockCount));

                        // Only 1 to 64 blocks are requested. A zero, negative or larger count
                        // means the dock is told to drop the peer.
                        if (blockCount > 0 & blockCount <= 64)
                        {
                            if (DockCommandsMK4.StartDownloadMK4(currentPeer, P1, P2, downloadPageSize, blockCount))
                            {
                                downloadTrigger = false;
                                waitForDownloadConnection = true;
                                // The timeout counts from this moment until the connection status
                                // reaches 5.
                                waitStartTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            }
                            else
                            {
                                CheckDownloadManagerReset.WaitOne(500);
                            }
                        }
                        else
                        {
                            // If blockCount is invalid and the peer has just been force-ended,
                            // just reset locally instead of force-ending it again.
                            long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                            // For example, if the same peer was force-ended 8 s ago, 8000 < 15000,
                            // so only the local flags are cleared.
                            if (peerStr == lastForceEndPeer && (now - lastForceEndTime) < FORCE_END_INTERVAL)
                            {
                                resetDownloader();
                            }
                            else
                            {
                                log.Info("MK4 DOWNLOAD - Blockcount is not valid so force end download = " + blockCount);
                                if (DockCommandsMK4.EndDownloadMK4NotConnected(currentPeer))
                                {
                                    lastForceEndPeer = peerStr;
                                    lastForceEndTime = now;
                                    resetDownloader();
                                }
                                else
                                {
                                    CheckDownloadManagerReset.WaitOne(500);
                                }
                            }
                        }
                    }

                    var currentTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    // Status 5 is the open connection checked in BandToAttemptDownload. Without
                    // it, a start that never connects is abandoned after WAIT_TIMEOUT.
                    if (waitForDownloadConnection & DockStatus.connectionStatus != 5)
                    {
                        if (currentTime - waitStartTime > WAIT_TIMEOUT)
                        {
                            log.Info("MK4 DOWNLOAD - Waiting for more than " + WAIT_TIMEOUT + " mS");
                            resetDownloader();
                        }
                    }
                    if (waitForDownloadConnection & DockStatus.connectionStatus == 5)
                    {
                        log.Info("2 - MK4 DOWNLOAD - Connected and downloading");
                        waitForDownloadConnection = false;
                        currentlyDownloading = true;
                    }

                    // Dropping out of status 5 mid-download clears the flags; the saved meta file
                    // lets a later attempt resume.
                    if (currentlyDownloading & DockStatus.connectionStatus != 5)
                    {
                        log.Info("MK4 DOWNLOAD - Peer disconnected when not expected");
                        resetDownloader();
                    }
                }
            }
            while (!CheckDownloadManagerReset.WaitOne(10));

            log.Info("Closing thread");
        }

        /// <summary>
        /// The first two bytes of the meta file become P1 and P2, which ParseDownloadData writes as
        /// the low byte of each counter.
        /// </summary>
        public static void CheckForOpenBinFile()
        {
            string macAddress = BitConverter.ToString(currentPeer, 0, 6);
            string metaPath = downloadPath + "/" + macAddress + "meta.bin";

            // Use helper to read meta safely
            byte[] meta = CommonFunctions.ReadMetaData(metaPath);
            P1 = meta[0];
            P2 = meta[1];
        }

        /// <summary>
        /// Clears only the start and progress flags. downloadEndTrigger and any stashed peer are
        /// left for their own branches.
        /// </summary>
        static void resetDownloader()
        {
            currentlyDownloading = false;
            waitForDownloadConnection = false;
            downloadTrigger = false;
        }

        /// <summary>
        /// Accepts a new download only when none is pending or running, the 20 s HID pause has
        /// elapsed, and the dock connection is not open. Otherwise the request is only logged.
        /// </summary>
        public static void BandToAttemptDownload(byte[] peerAddress, short endP2, short bandID)
        {
            LogLevels.Trace(log, "currentlyDownloading : " + currentlyDownloading);
            LogLevels.Trace(log, "waitForDownloadConnection : " + waitForDownloadConnection);

            var currentTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            bool HIDDownloadPaused = true;
            // For example, a pause stamped 25 s ago gives 25000 > 20000, so downloads are allowed
            // again.
            if (currentTime - HIDPauseDownload > 20000)
            {
                HIDDownloadPaused = false;
            }
            LogLevels.Trace(log, "HID Download paused = " + HIDDownloadPaused);

            log.Info("Current dock connection state = " + CommonFunctions.GetConnectionStateText(DockStatus.connectionStatus));

            if (!downloadTrigger & !currentlyDownloading & !waitForDownloadConnection & !HIDDownloadPaused & DockStatus.connectionStatus != 5 /*ConnectionOpen*/)
            {
                currentPeer = peerAddress;
                currentBandID = bandID;
                currentEndP2 = endP2;

                downloadTrigger = true;
                string macAddress = BitConverter.ToString(currentPeer, 0, 6);
                log.Info(string.Format("1 - MK4 DOWNLOAD Start trigger - Peer:{0} end P2:{1}", macAddress, endP2));
            }
            else
            {
                log.Info("Unable to trigger download start at the moment...");
            }
        }

        /// <summary>
        /// Sent to the dock with the start command, and it also selects how ParseDownloadData
        /// advances progress. At 64, each received batch advances P2 by one.
        /// </summary>
        static int downloadPageSize = 64;

        /// <summary>
        /// Copies blockCount × blockSize bytes from offset in the received buffer; for example, 4
        /// blocks of 16 bytes copy 64 bytes. It stores them only while a download is running.
        /// </summary>
        public static void ParseDownloadData(byte[] data, int offset, int blockSize, int blockCount)
        {
            string dataValue = "";
            int totalLength = blockCount * blockSize;

            //Block copy to get the data
            byte[] Data = new byte[totalLength];
            Buffer.BlockCopy(data, offset, Data, 0, totalLength);

            LogLevels.Trace(log, blockCount + " block(s) of download data received");
            LogLevels.Trace(log, "Data size = " + totalLength + " bytes");

            int currentOffset = offset;

            {
                // Holds whenever the batch is non-empty, and it logs the first 16 bytes of the
                // batch.
                if (currentOffset < (blockSize * blockCount + offset))
                {
                    dataValue = BitConverter.ToString(data, currentOffset, 16);
                    log.Info(string.Format("Data packet rx'd:{0}", dataValue));
                }

                // Batches that arrive before the connection is confirmed, or after a reset, are
                // not written.
                if (totalLength > 0 & currentlyDownloading)
                {
                    string macAddress = BitConverter.ToString(currentPeer, 0, 6);
                    string downloadPathMeta = downloadPath + "/" + macAddress + "meta.bin";
                    string downloadPathData = downloadPath + "/" + macAddress + ".bin";

                    if (downloadPageSize == 16)
                    {
                        P1 += 64;
                        if (P1 == 0)
                        {
                            P1 = 0;
                            P2++;
                        }
                    }
                    else if (downloadPageSize == 32)
                    {
                        P1 += 128;
                        if (P1 == 0)
                        {
                            P1 = 0;
                            P2++;
                        }
                    }
                    else
                    {
                        P2 += 1;
                    }

                    // Only the low byte of each counter is kept, so the meta file holds P1 and P2
                    // modulo 256.
                    byte[] db = new byte[2];
                    db[0] = BitConverter.GetBytes(P1)[0];
                    db[1] = BitConverter.GetBytes(P2)[0];

                    // The data is appended before the progress in the meta file is rewritten.
                    CommonFunctions.AppendData(downloadPathData, Data);
                    CommonFunctions.OverwriteData(downloadPathMeta, db);

                    log.Debug("CURRENT P2 = " + P2);
                    log.Debug("CURRENT P2 END = " + currentEndP2);
                    // Raising the end trigger hands the finish to DownloaderThread's end branch on
                    // its next pass.
                    if (P2 >= currentEndP2)
                    {
                        downloadEndTrigger = true;
                    }
                }
            }
        }
    }
}
