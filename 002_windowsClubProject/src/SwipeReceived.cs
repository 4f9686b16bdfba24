/*
 * Runs the swipe path for the docking station: CheckSwipeThread polls every 100 ms for text left
 * in keyboardInput or comPortInput and, once its start-up countdown has run out, hands it to
 * NewSwipe. NewSwipe rate-limits swipes, has NewSwipeReceived clean and validate the card number
 * (pool-specific convertors first), takes the band offered by ParseBandStatus, looks the member
 * up, then ActivateBand and WaitForBandActivationNew drive the HID (MK4) or serial (MK3) dock.
 * Nearly all state is public static and shared with other classes, and swipeData is rewritten in
 * place at each step, so the steps must run in this order on one thread. CheckSwipeReset doubles
 * as the shutdown signal that every wait here watches.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using log4net.Core;

namespace windowsClubProject
{
    public class SwipeReceived
    {      
        /// <summary>
        /// Working copy of the card number for the current swipe: NewSwipe fills it from the input,
        /// NewSwipeReceived and the convertors rewrite it, so after validation it holds the cleaned
        /// id that is looked up, sent to the dock and stored.
        /// </summary>
        public static string swipeData = "";
        public static DateTime swipeTime;
        /// <summary>
        /// Time of the last swipe that got past the 5 second check; it starts at DateTime.MinValue,
        /// so the first swipe is never rejected as too soon, and swipes turned away as too soon do
        /// not move it.
        /// </summary>
        public static DateTime lastSwipeTime;

        public static long ArrayTimeNowMilli = 0;

        /// <summary>
        /// Raw input from the keyboard and from the serial reader; keyboardInput wins when both are
        /// set, and CheckSwipeThread clears both after each swipe it handles.
        /// </summary>
        public static string keyboardInput = "";
        public static string comPortInput = "";
       
        /// <summary>
        /// Non-zero while an MK3 activation is pending; ActivateBand refuses a second MK3 request
        /// until it is back to 0.
        /// </summary>
        public static int bandIDToActivate = 0;
        public static int bandIDToActivateSerial = 0;

        public static int bandActivateAttemptCount = 0;
        public static long bandActivateTime = 0;

        public static bool activationCheck = false;
        public static bool activationCheckAbort = false;

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static ManualResetEvent CheckSwipeReset = new ManualResetEvent(false);

        /// <summary>
        /// Counted down once per 100 ms loop, so no swipe is handled for about 10 seconds (100 ×
        /// 100 ms) after the thread starts; input arriving meanwhile waits in keyboardInput or
        /// comPortInput until the count reaches 0.
        /// </summary>
        private static int swipeActiveCounter = 100;
        /// <summary>
        /// True only while an MK4 activation is running: set just before ActivateBand and cleared
        /// in a finally block; volatile so reads on other threads see the change at once.
        /// </summary>
        public static volatile bool activating = false;

        /// <summary>
        /// Loops until CheckSwipeReset is set, blocking inside NewSwipe during lookup and
        /// activation, so it needs a thread of its own.
        /// </summary>
        public static void CheckSwipeThread()
        {
            while (true)
            {

                //swipe data must be available and be the last of multiple swipes before acting on it
                if (swipeActiveCounter == 0 & (!string.IsNullOrEmpty(keyboardInput) | !string.IsNullOrEmpty(comPortInput)))
                {
                    // An Item1 of 3 from ServiceExpiry, or the override setting being on, drops
                    // the swipe; the inputs are still cleared below, so a dropped swipe is never
                    // replayed later.
                    if (GuiSetup.ServiceExpiry().Item1 == 3 | Properties.Settings.Default.serviceExpiryOveride)
                    {
                        MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.ServiceExpiredText, 5000);
                        log.Info("Service expired so swipe ignored");
                    }
                    else
                    {
                        NewSwipe();
                        // Set after every swipe NewSwipe handled, whatever its outcome.
                        ApiHealthPost.sendNewHealthPost = true;
                    }

                    keyboardInput = "";
                    comPortInput = "";
                }

                // WaitOne(100) is the loop's 100 ms pause and returns true as soon as
                // CheckSwipeReset is set, which ends the thread.
                if (CheckSwipeReset.WaitOne(100)) { log.Info("Closing thread"); break; }

                //between swipe data downcount a variable so that there is a delay in processing, and
                //replaces the need for Thread.Sleep meaning the Abort can be introduced instantly
                if (swipeActiveCounter > 0) { swipeActiveCounter--; }
            } 
        }

        /// <summary>
        /// Handles one swipe end to end and always shows an outcome on screen; a database row is
        /// written for the sign-in, no-band and activation outcomes, but not for a rejected card, a
        /// swipe too soon or the MK4 setup error.
        /// </summary>
        public static void NewSwipe()
        { 
            if (keyboardInput != "") { swipeData = keyboardInput; }
            else { swipeData = comPortInput; }
            
            swipeTime = DateTime.Now;

            bool mk4LegacyMode = false;

            // MK4 legacy mode expects a HID-attached dock; mk4LegacyMode is passed to every database
            // row and also skips the legacy duplicate check.
            if (Properties.Settings.Default.dockLegacyMode == "MK4") { mk4LegacyMode = true; }

            // Example: a swipe at 12:00:03 after one accepted at 12:00:00 gives 3 seconds and is
            // turned away with the too-soon message.
            double secondsDiff = (swipeTime - lastSwipeTime).TotalSeconds;
            if (secondsDiff >= 5)
            {              
                // NewSwipeReceived also rewrites swipeData, so from here on swipeData is the
                // cleaned id.
                if (NewSwipeReceived()) // is the swipe read valid
                {   
                    // One UTC timestamp shared by the database row and the MK4 activation command,
                    // so both record the same moment.
                    string myUTCTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                    log.Info(String.Format("Swipe passed the prefix and postfix test"));

                    MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.RetrievingUserInfo + Environment.NewLine + "ID: " + swipeData, 5000);

                    // a docking station that still needs signing in logs the swipe but activates no band
                    if (Platform.DockAuth.SignInNeeded)
                    {
                        log.Info("Swipe while the docking station needs signing in: no band activated");
                        MainForm.RequestUpdateInfoLabel("This docking station needs signing in." + Environment.NewLine
                                                        + "Please ask a member of staff.", 6000);
                        DatabaseQueries.WriteSwipeToDatabase("Docking station needs signing in", 0, 0, "", 0, swipeData, mk4LegacyMode, myUTCTime, 0);
                        lastSwipeTime = System.DateTime.Now;
                        return;
                    }

                    // Band chosen by ParseBandStatus; a null peerAddress means no free band is on
                    // offer.
                    BandData swipedBand = ParseBandStatus.bestBand;

                    // Only an MK4 dock in the middle of, or waiting for, a download takes this
                    // slower path with its 30 second wait.
                    bool hidDownloadProtect = MainForm.HIDAttachedState && (DownloadManager.currentlyDownloading || DownloadManager.waitForDownloadConnection);
                    if (hidDownloadProtect)
                    {
                        // a band is about to be title-wiped mid-raw-erase; the activation must break in
                        // (HIDPauseDownload) rather than wait a download round through, and may need a
                        // second round on a just-erased band
                        log.Info("Swipe during a band download: the activation interrupts it and may take a little longer");
                        // Falls back to the earlier band only if none is listed now, the earlier
                        // one was offered within the last minute and has not already been
                        // activated; activatedBands is keyed by the first six peer bytes as hex
                        // text.
                        if (swipedBand.peerAddress == null
                            && ParseBandStatus.lastBestBand.peerAddress != null
                            && DateTime.UtcNow - ParseBandStatus.lastBestBandTime < TimeSpan.FromMinutes(1)
                            && !ParseBandStatus.activatedBands.ContainsKey(BitConverter.ToString(ParseBandStatus.lastBestBand.peerAddress, 0, 6)))
                        {
                            // the cached best band finishes as soon as its band reports again, so a
                            // late swipe activates the band the display last offered
                            swipedBand = ParseBandStatus.lastBestBand;
                            log.Info("No band listed while downloading: using the band offered before, "
                                     + BitConverter.ToString(swipedBand.peerAddress, 0, 6));
                        }
                        MainForm.RequestUpdateInfoLabel("Activating your wristband, please wait...", 30000);
                    }

                    // Clears the record of the last failed band in place before this attempt.
                    for (int i = 0; i < 6; i++) { ParseBandStatus.activationFailedPeerAddress[i] = 0; }

                    // & binds tighter than |, so this reads: no band, or MK4 mode without a HID
                    // dock attached.
                    if (swipedBand.peerAddress == null | mk4LegacyMode & !MainForm.HIDAttachedState)
                    {
                        log.Info("No available bands to activate");
                        MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.NoBandText, 5000);
                        DatabaseQueries.WriteSwipeToDatabase("No Bands Available", 0, 0, "", 0, swipeData, mk4LegacyMode, myUTCTime, 0);
                    }
                    else if (MainForm.HIDAttachedState && Properties.Settings.Default.dockLegacyMode != "MK4")
                    {
                        log.Info("No available bands to activate, system is setup incorrectly (MK4 tower in legacy mode)");
                        MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.SystemSetupIncorrectly, 5000);
                    }
                    else
                    {
                        short swipedBandID = swipedBand.bandID;
                        int swipedBandVersion = swipedBand.version;
                        int swipedBandSerial = swipedBand.serial;
                        int timesUsed = swipedBand.timesUsed;
                        byte[] peer = swipedBand.peerAddress;
                        // Peer as dash-separated hex text, the key used for activatedBands, the
                        // platform failure tracking and the database row.
                        string strPeer = BitConverter.ToString(peer, 0, 6);
                        log.Info(String.Format("Active wristband # {0} serial # {1} peer # {2}", swipedBandID, swipedBandSerial, strPeer));                    
                                               
                        log.Info("START LOOKUP");
                        // Blocks this thread until the member lookup finishes; activation starts
                        // only after it.
                        UserLookup.UserLookupAsync(swipeData, swipedBandID).Wait();
                        log.Info("FINISH LOOKUP");

                        string bandDataActive = "Band Activated OK";

                        // activating mirrors the dock type, so it is only ever true on MK4.
                        activating = MainForm.HIDAttachedState;
                        // Clearing the cached band and stamping activatedBands before the attempt
                        // keeps the download fallback above from offering this band to the next
                        // swipe, even if this activation fails.
                        ParseBandStatus.lastBestBand = new BandData();
                        ParseBandStatus.activatedBands[strPeer] = DateTime.UtcNow;
                        try
                        {
                            ActivateBand(peer, swipedBandID, swipedBandSerial, swipeData, myUTCTime);

                            // Start time in milliseconds (ticks / 10000); false means no
                            // confirmation arrived within the timeout.
                            if (!WaitForBandActivationNew(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond, peer, hidDownloadProtect ? 30000 : 10000))
                            {
                                bandDataActive = "Band Activation Failed";
                                ParseBandStatus.activationFailedPeerAddress = peer; //stores which band just failed to activate
                                log.Info(bandDataActive);
                                MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.wristbandActivationFailed, 5000);
                                // tell the Platform here not within WaitForBandActivationNew as it may come about upon a MK4 or MK3 activate
                                if (MainForm.HIDAttachedState) { Platform.ActivationFailures.Failed(strPeer, swipedBandID); }
                            }
                            else if (MainForm.HIDAttachedState) { Platform.ActivationFailures.Succeeded(strPeer); }
                        }
                        finally { activating = false; }

                        // The duplicate check, keyed by the ID GenerateLegacyID builds from serial
                        // and band number, runs only outside MK4 mode.
                        if (!mk4LegacyMode)
                        {
                            DatabaseQueries.CheckForActiveDuplicate(CommonFunctions.GenerateLegacyID(swipedBandSerial, swipedBandID));
                        }

                        // On an MK3 dock WaitForBandActivationNew returns true at once, so the row
                        // reads Band Activated OK as soon as the request is queued.
                        DatabaseQueries.WriteSwipeToDatabase(bandDataActive, swipedBandSerial, swipedBandID, strPeer, swipedBandVersion, swipeData, mk4LegacyMode, myUTCTime, timesUsed);
                    }
                }
                else
                {
                    log.Info(String.Format("Swipe failed either the prefix and postfix test"));
                    MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.CardErrorText, 5000);
                }
                // Only swipes that reached validation move lastSwipeTime, whether the card passed
                // or not.
                lastSwipeTime = System.DateTime.Now;
            }
            else
            {
                log.Info("Swipe ignored: " + secondsDiff.ToString("0.0") + " s after the last one (5 s minimum)");
                MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.CardSwipedSoonText, 5000);
            }
        }

        /// <summary>
        /// Waits for the MK4 dock to confirm: it publishes the peer in ParseBandStatus, raises
        /// confirmBandActive, then checks every 100 ms until that flag is cleared, the timeout has
        /// passed since activationTime, or shutdown is signalled; without a HID dock it returns
        /// true straight away.
        /// </summary>
        public static bool WaitForBandActivationNew(long activationTime, byte[] peerAddress, long timeoutMilli = 10000)
        {
            bool returnResult = true;
            if (MainForm.HIDAttachedState)
            {
                returnResult = false;
                ParseBandStatus.comfirmBandPeer = peerAddress;
                ParseBandStatus.confirmBandActive = true;
                // Milliseconds; the loop runs while fewer than timeoutMilli have passed since
                // activationTime, e.g. started at 1,000,000 with 10000 it stops once now reaches
                // 1,010,000.
                long activateMilliNow = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                // wait 10 seconds for a response from the download manager and wristband status.
                while (activateMilliNow - timeoutMilli < activationTime)
                {
                    // get out of the loop if program is shutting down
                    if (CheckSwipeReset.WaitOne(100)) { break; }
                    activateMilliNow = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    if (timeoutMilli > 10000) { DownloadManager.HIDPauseDownload = activateMilliNow; } //let the download know to stop - it will end soon anyway after the wristband is downloaded - we are short of time.
                    if (ParseBandStatus.confirmBandActive == false)
                    {

                        returnResult = true;
                        log.Debug("HID MK4 - Confirmed wristband is now active - " + BitConverter.ToString(peerAddress, 0, 6));
                        break;
                    }
                }
                // Lowered on every exit, so the flag never stays raised after this wait, whether
                // it ended by confirmation, timeout or shutdown.
                ParseBandStatus.confirmBandActive = false;
            }
            return returnResult;
        }

        /// <summary>
        /// On MK4 keeps calling ActivateBandMK4 once a second until it reports the command sent; on
        /// MK3 records the band in shared static fields and returns without sending anything
        /// itself.
        /// </summary>
        public static void ActivateBand(byte[] peer, int bandID, int bandSerial, string user_Id, string swipeTime)
        {
            // Unlike the MK3 path there is no waiting or retrying from the caller: if a command is still being
            // delivered when this returns, the next swipe fails the activation check. Retry the same result here
            // until it is delivered — sleeping, not spinning, while it waits for a free channel
            if (MainForm.HIDAttachedState)
            {
                // Vendor text built from pool_ID, the fixed 222S and the card id; user_Id is the
                // cleaned swipeData.
                string activeVendor = Properties.Settings.Default.pool_ID + "222S" + user_Id;

                log.Info("MK4 Activate attempt");


                bool activationSent = false;
                bool firstAttempt = true;
                // No attempt limit: only a successful send or shutdown ends this loop.
                while (!activationSent)
                {
                    if (firstAttempt) { firstAttempt = false; }
                    else { log.Info("Try a MK4 Activate failed..."); }

                    // as close to the activation as possible: the download must not finish between the pause and
                    // the title write, or the wristband stays a guest wristband
                    DownloadManager.HIDPauseDownload = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                    activationSent = DockCommandsMK4.ActivateBandMK4(peer, activeVendor, swipeTime);

                    if (CheckSwipeReset.WaitOne(1000)) { break; } //1 second gap between each attempt - also makes the loop as a whole 
                                                                  //wait several status cycles so the previous broadcast's extended-report 
                                                                  //entry in notifLookup ages out beyond its TTL
                }
            }
            else //MK3 dock
            {
                // 0 means no MK3 activation is pending; the fields below are set together, with 4
                // attempts and the start time in milliseconds.
                if (bandIDToActivate == 0)
                {
                    log.Info("MK3 Activate attempt");
                    ComPort.activateBand = (short) bandID;
                    ComPort.activeBandPauseDownloadCount = 20; //need to allow the dock to let the wristband comeup in the band list before activating it
                    bandIDToActivate = bandID;
                    bandIDToActivateSerial = bandSerial;
                    bandActivateAttemptCount = 4;
                    bandActivateTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                }
                else
                {
                    log.Info("MK3 Activate attempt - Activation is already in progress...");
                    MainForm.RequestUpdateInfoLabel(ResxFiles.GlobalStrings.CardSwipedSoonText, 5000);
                }
            }
        }
        
        /// <summary>
        /// Cleans swipeData in place and reports whether it is an acceptable card: a matching pool
        /// convertor replaces the zero, prefix, postfix and minimum-length checks; then every card
        /// loses characters other than letters, digits and hyphen, loses cardRegex matches, fails
        /// if empty and is cut to the maximum length.
        /// </summary>
        public static bool NewSwipeReceived()
        {
            bool cardCheckDataResult = true;
            // Convert.ToInt16 throws if pool_ID is not a whole number in the Int16 range.
            int short_Pool_ID = Convert.ToInt16(Properties.Settings.Default.pool_ID);

            // The convertors are tried in turn and stop at the first whose pool id matches; each
            // rewrites swipeData itself.
            if (!EvmetraActiveInputConvertor(short_Pool_ID) && !WelletiaSIVInputConvertor(short_Pool_ID) && !SydedorTheEdgeConvertor(short_Pool_ID))
            {
                if (Properties.Settings.Default.remove_Zeros)
                {
                    // not all sites persist the zero padding on a card id, depends on the card system, and not all systems remove the padding
                    // hence having the option to remove it or not. a studio would need to know what type of card they were using to be able adjust this
                    // setting right - Haveing this option always set should not be detrimental as it is handled at both ends - but added for evmetra.

                    swipeData = swipeData.TrimStart(new Char[] { '0' });
                }

                // With no card_Prefix the result stays true and the second and third prefixes are
                // never tried; with one set, a mismatch lets card_Prefix_2, then card_Prefix_3
                // rescue the card. Example: prefixes A and B, swipe B123 fails A, matches B, and
                // becomes 123 when strip_Prefix is on.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.card_Prefix))
                {
                    if (swipeData.StartsWith(Properties.Settings.Default.card_Prefix))
                    {
                        if (Properties.Settings.Default.strip_Prefix)
                        {
                            swipeData = swipeData.Substring(Properties.Settings.Default.card_Prefix.Length);
                        }
                    }
                    else
                    {
                        cardCheckDataResult = false;
                    }
                }

                if (!string.IsNullOrEmpty(Properties.Settings.Default.card_Prefix_2) && cardCheckDataResult == false)
                {
                    if (swipeData.StartsWith(Properties.Settings.Default.card_Prefix_2))
                    {
                        cardCheckDataResult = true;

                        if (Properties.Settings.Default.strip_Prefix)
                        {
                            swipeData = swipeData.Substring(Properties.Settings.Default.card_Prefix_2.Length);
                        }
                    }
                    else
                    {
                        cardCheckDataResult = false;
                    }
                }

                if (!string.IsNullOrEmpty(Properties.Settings.Default.card_Prefix_3) && cardCheckDataResult == false)
                {
                    if (swipeData.StartsWith(Properties.Settings.Default.card_Prefix_3))
                    {
                        cardCheckDataResult = true;

                        if (Properties.Settings.Default.strip_Prefix)
                        {
                            swipeData = swipeData.Substring(Properties.Settings.Default.card_Prefix_3.Length);
                        }
                    }
                    else
                    {
                        cardCheckDataResult = false;
                    }
                }

                // Runs after the prefix checks and can fail a card that passed them.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.card_Postfix))
                {
                    if (swipeData.EndsWith(Properties.Settings.Default.card_Postfix))
                    {
                        if (Properties.Settings.Default.strip_Postfix)
                        {
                            swipeData = swipeData.Substring(0, swipeData.Length - Properties.Settings.Default.card_Postfix.Length);
                        }
                    }
                    else
                    {
                        cardCheckDataResult = false;
                    }
                }

                // Checked after prefix and postfix stripping, so the minimum applies to the bare
                // number.
                if (Properties.Settings.Default.card_Min_Length != "")
                {
                    short card_Min_Length = Int16.Parse(Properties.Settings.Default.card_Min_Length);
                    if (swipeData.Length < card_Min_Length)
                    {                      
                        cardCheckDataResult = false;
                        log.Info("Card ID is too small");
                    }
                }
            }
            // Example: ABC-12 34; becomes ABC-1234; converted cards go through this too.
            swipeData = Regex.Replace(swipeData, "[^a-zA-Z0-9-]", "");         
            if (Properties.Settings.Default.cardRegex != "")
            {
                // cardRegex names what to remove, not what to keep.
                swipeData = Regex.Replace(swipeData, Properties.Settings.Default.cardRegex, string.Empty);
            }
            if (swipeData == "")
            {
                cardCheckDataResult = false;
            }
            // Over-long ids are cut, not rejected: with a maximum of 8, 1234567890 becomes
            // 12345678.
            if (Properties.Settings.Default.card_Max_Length != "")
            {
                short card_Max_Length = Int16.Parse(Properties.Settings.Default.card_Max_Length);
                log.Info("Swipe " + LogSafe.Card(swipeData));
                if (swipeData.Length > card_Max_Length){
                    swipeData = swipeData.Substring(0, card_Max_Length);
                }
                    log.Info("Trimmed swipe " + LogSafe.Card(swipeData));
            }
            log.Info("Swipe check result = " + cardCheckDataResult.ToString());
            return cardCheckDataResult;
        }

        /// <summary>
        /// For the pool ids listed, keeps the text before the first space, drops ENC, then every
        /// non-digit: ENC0012 34 becomes 0012. Returning true makes NewSwipeReceived skip its zero,
        /// prefix, postfix and length checks.
        /// </summary>
        public static bool EvmetraActiveInputConvertor(int poolID)
        {
            // This is confusing, wanted to leave EvmetraActive untouched because it is in livefor so many studios and replace with a generic
            // switch for an EXTERNAL_CARD_TYPE. live pools here are 1849 & 2142 studios which are all external card readers therefore 
            // need these rather bespoke changes to handle the external card reader data, the other pools are just here for some restuart 
            // studios that we don't know if they are live or not. However, regardless of them being live or not its taken care of here 
            // because the swipe only comes in one way and needs the bespoke player for any studio be in here or not.
            
            if (poolID == 2786 | poolID == 1849 | poolID == 2142 | poolID == 237)
            {
                log.Info("Evmetra Active card : " + LogSafe.Card(swipeData));

                string cardNumber_Dirty = swipeData.Split(' ')[0].Replace("ENC", "");
                swipeData = Regex.Replace(cardNumber_Dirty, "[^0-9]", "");

                log.Info("Result : " + LogSafe.Card(swipeData));

                return true;
            }
            return false;
        }

        /// <summary>
        /// For pool 1033 only, drops one trailing Y, so 12345Y becomes 12345; true skips the
        /// generic checks.
        /// </summary>
        public static bool WelletiaSIVInputConvertor(int poolID)
        {

            if (poolID == 1033)
            {
                log.Info("Welletia SIV card : " + LogSafe.Card(swipeData));

                if (swipeData.EndsWith("Y"))
                {
                    swipeData = swipeData.Substring(0, swipeData.Length - 1);
                }

                log.Info("Result : " + LogSafe.Card(swipeData));

                return true;
            }
            return false;
        }

        /// <summary>
        /// For pool 2045, cuts everything after the first ? but keeps the ?, which the character
        /// filter in NewSwipeReceived then removes, so 1234?99 ends as 1234.
        /// </summary>
        public static bool SydedorTheEdgeConvertor(int poolID)
        {
            if (poolID == 2045)
            {
                log.Info("The Edge - University of Sydedor : " + LogSafe.Card(swipeData));

                int charLocation = swipeData.IndexOf('?');

                if (charLocation != -1)
                {
                    swipeData = swipeData.Substring(0, charLocation + 1);
                }

                return true;
            }
            return false;
        }

    }
}
