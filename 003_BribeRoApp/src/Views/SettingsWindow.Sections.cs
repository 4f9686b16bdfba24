/*
 * Supplies the remaining tab builders and the behaviour behind them: blocked-band editing against
 * the database, log upload requests, band file decompression and the dock and band test tools.
 * Save copies every control from both halves of the window into the shared settings, persists them
 * and closes. UpdatePoolSettingsFromServer replaces the settings from the server instead of saving
 * the edits. Dock and band actions mostly set static request flags and buffers on MainForm,
 * ComPort and DockCommandsMK4 that other code acts on, so the buttons return at once. TimerTick
 * runs each second while the window is open and mirrors the decompression state and the master and
 * slave dock readings into the display.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using windowsClubProject;

namespace BribeRo.App.Views
{
    public sealed partial class SettingsWindow
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SettingsWindow));

        /// <summary>
        /// The grid rows are string arrays built by UpdateBlockedBandsGrid, and its columns bind to
        /// their indexes.
        /// </summary>
        private Control BlockedBandsTab()
        {
            // Prefilled with four characters, so Add stays disabled until a full ten-character ID
            // is typed.
            blockedBandText = Ui.Text("1000", 140);
            inWarranty = Ui.Check("In Warranty", false);
            useWristbandApi = Ui.Check("Use Wristband API ", s.useWristbandAPI);
            addBlockedBand = Ui.Button("Add Blocked Band", AddBlockedBand, double.NaN);
            addBlockedBand.IsEnabled = false;
            // Same rule as UpdateWristbandState, exactly ten characters with the wristband API
            // off, so the two places must change together.
            blockedBandText.TextChanged += (_, _) => addBlockedBand.IsEnabled = (blockedBandText.Text ?? "").Length == 10 && !(useWristbandApi.IsChecked ?? false);
            useWristbandApi.IsCheckedChanged += (_, _) => UpdateWristbandState();
            UpdateWristbandState();

            // The bindings [0], [1] and [2] match the order of the id, warranty and date values in
            // each row array.
            bbGrid.Columns.Add(new DataGridTextColumn { Header = "Blocked Band", Binding = new Avalonia.Data.Binding("[0]"), Width = new DataGridLength(140) });
            bbGrid.Columns.Add(new DataGridTextColumn { Header = "In Warranty", Binding = new Avalonia.Data.Binding("[1]"), Width = new DataGridLength(110) });
            bbGrid.Columns.Add(new DataGridTextColumn { Header = "Date and Time Updated", Binding = new Avalonia.Data.Binding("[2]"), Width = new DataGridLength(200) });
            var delete = Ui.Button("Delete selected block", () =>
            {
                // The type pattern makes the click do nothing when no row is selected.
                if (bbGrid.SelectedItem is string[] band)
                {
                    log.Info("Need to delete " + band[0] + " from the Database");
                    // Deletes by the band ID in column zero, then reloads the grid from the
                    // database so it shows the new state.
                    DatabaseQueries.DeleteBBRow(band[0]);
                    UpdateBlockedBandsGrid();
                }
            }, double.NaN);

            return Ui.Column(bbGrid,
                Ui.Row(delete, Ui.Button("Refresh", UpdateBlockedBandsGrid, double.NaN)),
                Ui.Row(Ui.Label("Band ID", double.NaN), blockedBandText, inWarranty, addBlockedBand),
                Ui.Row(useWristbandApi, Ui.Button("Wristband API Test", () => { ApiWristband.APIWristbandGet(); UpdateBlockedBandsGrid(); }, double.NaN)));
        }

        /// <summary>With the wristband API in use, bands can't be blocked by hand.</summary>
        private void UpdateWristbandState()
        {
            // Runs on start and whenever the API box changes. The typed text is kept while the
            // inputs are disabled, so unticking the box restores it.
            bool api = useWristbandApi.IsChecked ?? false;
            blockedBandText.IsEnabled = !api;
            inWarranty.IsEnabled = !api;
            addBlockedBand.IsEnabled = !api && (blockedBandText.Text ?? "").Length == 10;
        }

        /// <summary>
        /// Each upload button names the requester and stages the log file or files. Only after that
        /// does it raise LogfileUploader.postLogData.
        /// </summary>
        private Control LogsTab()
        {
            // The day pickers range from 1 to 31 and start at today. The send handlers format
            // values as two digits, so day 7 becomes "07" and hour 9 becomes "09".
            logDay = new NumericUpDown { Minimum = 1, Maximum = 31, Value = DateTime.Now.Day, Width = 120, FormatString = "0" };
            logDayWithTime = new NumericUpDown { Minimum = 1, Maximum = 31, Value = DateTime.Now.Day, Width = 120, FormatString = "0" };
            logHour = new NumericUpDown { Minimum = 0, Maximum = 23, Value = DateTime.Now.Hour, Width = 120, FormatString = "0" };
            Button folderButton = null!;
            // The caption shows the data folder path with a trailing separator; clicking passes
            // that folder to OpenWithDesktop.
            folderButton = Ui.Button(AppPaths.Root + System.IO.Path.DirectorySeparatorChar, () =>
            {
                windowsClubProject.Platform.PlatformServices.System.OpenWithDesktop(AppPaths.Root);
            }, double.NaN);

            var traceStatus = Ui.Label(TraceStatusText(), double.NaN);
            Button traceButton = null!;
            // Declared first so the handler can recaption its own button. It reads the current
            // setting, asks Commands to flip it, then rereads the setting for both the caption and
            // the status text.
            traceButton = Ui.Button(TraceButtonText(), () =>
            {
                bool turningOn = !windowsClubProject.Properties.Settings.Default.traceLogging;
                log.Info("Trace logging button clicked: turning it " + (turningOn ? "on" : "off"));
                Commands.setTraceLogging(turningOn);
                traceButton.Content = TraceButtonText();
                traceStatus.Text = TraceStatusText();
            }, double.NaN);

            var dailyStatus = Ui.Label(windowsClubProject.Platform.DailyLogUpload.StatusText(), double.NaN);
            Button dailyButton = null!;
            // Same pattern as trace logging, but through DailyLogUpload.Set and its status text.
            dailyButton = Ui.Button(DailyButtonText(), () =>
            {
                bool turningOn = !windowsClubProject.Properties.Settings.Default.dailyLogUpload;
                log.Info("Daily log upload button clicked: turning it " + (turningOn ? "on" : "off"));
                windowsClubProject.Platform.DailyLogUpload.Set(turningOn);
                dailyButton.Content = DailyButtonText();
                dailyStatus.Text = windowsClubProject.Platform.DailyLogUpload.StatusText();
            }, double.NaN);

            return Ui.Column(
                Ui.Row(Ui.Button("Send active log file", () => { log.Info("Log file button clicked"); windowsClubProject.LogfileUploader.adminRequestor = "Manual Post"; windowsClubProject.LogfileUploader.CopyCurrentLogFile(); windowsClubProject.LogfileUploader.postLogData = true; }, double.NaN), Ui.Label("Click to post the active log file to S3", double.NaN)),
                Ui.Row(Ui.Button("Send all logs from date", () => { string day = ((int)(logDay.Value ?? 1)).ToString("00"); windowsClubProject.LogfileUploader.adminRequestor = "Manual Post"; windowsClubProject.LogfileUploader.MoveMultipleLogFilesForSetDay(day); windowsClubProject.LogfileUploader.postLogData = true; log.Info("Requesting a post of all the log files for day " + day + "from button in settings"); }, double.NaN), logDay, Ui.Label("All log file from this date will be uploaded", double.NaN)),
                Ui.Row(Ui.Button("Send log from date and time", () => { string day = ((int)(logDayWithTime.Value ?? 1)).ToString("00"); string hour = ((int)(logHour.Value ?? 0)).ToString("00"); windowsClubProject.LogfileUploader.adminRequestor = "Manual Post"; windowsClubProject.LogfileUploader.CopySpecificLogFile(day, hour); windowsClubProject.LogfileUploader.postLogData = true; log.Info("Requesting a post of the log file for day " + day + " and time " + hour + "from button in settings"); }, double.NaN), logDayWithTime, logHour, Ui.Label("Log from this date and time will be uploaded", double.NaN)),
                Ui.Row(traceButton, traceStatus),
                Ui.Row(dailyButton, dailyStatus),
                Ui.Row(Ui.Label(windowsClubProject.Platform.PatchCheck.StatusText(), double.NaN)),
                Ui.Row(Ui.Label("Current Data Directory: ", double.NaN), folderButton));
        }

        /// <summary>
        /// Captions are derived from the stored flags on every call, so they stay correct after the
        /// toggle handlers change those flags.
        /// </summary>
        private static string BandTestText() => windowsClubProject.Properties.Settings.Default.bandTest ? "Band Test (ON)" : "Band Test (OFF)";
        private static string DailyButtonText() => windowsClubProject.Properties.Settings.Default.dailyLogUpload ? "Turn daily log upload off" : "Turn daily log upload on";
        private static string TraceButtonText() => windowsClubProject.Properties.Settings.Default.traceLogging ? "Turn trace logging off" : "Turn trace logging on";
        private static string TraceStatusText()
        {
            // traceLoggingUntil is converted to local time and shown as day/month/year with
            // 24-hour time.
            if (!windowsClubProject.Properties.Settings.Default.traceLogging) return "Trace logging is off (it turns itself off 24 hours after being turned on)";
            return "Trace logging is on until " + windowsClubProject.Properties.Settings.Default.traceLoggingUntil.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ": every wristband's status is logged each second";
        }

        /// <summary>
        /// Decompress passes the file and folder shown in the two labels, as set by the pickers,
        /// and the chosen format name to Decompressor.
        /// </summary>
        private Control DataToolsTab()
        {
            compressionType = Ui.Combo(new[] { "CB08", "PB02", "PB02_Heart", "CB08_Sync" }, "CB08", 140);
            decompress = Ui.Button("Decompress", () =>
            {
                string type = Ui.ComboText(compressionType);
                // Nothing runs when no format text is selected; TimerTick disables this button
                // while Decompressor reports a run in progress.
                if (type.Length > 0) Decompressor.MK4decompress(selectedBinFile.Text!, selectedOutputFolder.Text!, type);
            }, double.NaN);

            return Ui.Column(
                Ui.Row(Ui.ButtonAsync("Select File", async () =>
                {
                    IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Select .bin file", AllowMultiple = false });
                    // Only the first pick is used, and a file with no local path leaves the label
                    // empty.
                    if (files.Count > 0) selectedBinFile.Text = files[0].TryGetLocalPath() ?? "";
                }, double.NaN), selectedBinFile),
                Ui.Row(Ui.ButtonAsync("Select Output", async () =>
                {
                    IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select output folder", AllowMultiple = false });
                    if (folders.Count > 0) selectedOutputFolder.Text = folders[0].TryGetLocalPath() ?? "";
                }, double.NaN), selectedOutputFolder),
                Ui.Row(compressionType, decompress));
        }

        /// <summary>
        /// Builds the database, manual session, MK4 and MK3 test groups. Most MK4 buttons act on
        /// the band selected in peerList through SelectedPeer.
        /// </summary>
        private Control TestToolsTab()
        {
            bandDockID = Ui.Text("1", 60); p1 = Ui.Text("0", 60); p2 = Ui.Text("0", 60); bandSerial = Ui.Text("10000", 80);
            bandDockIDNew = Ui.Text("1", 60); p2Count = Ui.Text("4", 60); setBandID = Ui.Text("1", 60); setBandUsage = Ui.Text("0", 60);
            deleteRowText = Ui.Text("1000", 120); bandSerialBox = Ui.Text("1000", 120); userIdBox = Ui.Text("", 160);
            sessionDate = new DatePicker { SelectedDate = DateTimeOffset.Now };
            sessionTime = new TimePicker { SelectedTime = DateTime.Now.TimeOfDay, ClockIdentifier = "24HourClock" };

            // The session row key is the typed band ID prefixed with "delete", and the box is
            // cleared afterwards.
            var deleteRow = Ui.Button("Delete Row", () => { string key = "delete" + deleteRowText.Text; log.Info("Delete row button clickd for band = " + key); DatabaseQueries.DeleteSessionDataRow(key); deleteRowText.Text = ""; }, double.NaN);
            var duplicate = Ui.Button("Duplicate Search", () => { string key = deleteRowText.Text!; log.Info("Duplicate band searchbutton clicked for band = " + key); DatabaseQueries.CheckForActiveDuplicate(key, true); deleteRowText.Text = ""; }, double.NaN);
            deleteRow.IsEnabled = duplicate.IsEnabled = false;
            // Both buttons need exactly ten characters, so clearing the box after a click disables
            // them again.
            deleteRowText.TextChanged += (_, _) => deleteRow.IsEnabled = duplicate.IsEnabled = (deleteRowText.Text ?? "").Length == 10;

            var createRow = Ui.Button("Create Session", () =>
            {
                // The serial is split by position. For "1234567890", the four digits at index 4
                // give 5678 as the year value and the rest, "90", gives the usage. CheckCreate
                // enables this button only at ten characters.
                string serial = bandSerialBox.Text!;
                int year = Convert.ToInt16(serial.Substring(4, 4));
                short usage = Convert.ToInt16(serial.Substring(8));
                // Missing picker values fall back to today and to midnight.
                DateTime date = (sessionDate.SelectedDate ?? DateTimeOffset.Now).Date;
                TimeSpan time = sessionTime.SelectedTime ?? TimeSpan.Zero;
                DateTime when = date + time;
                // The zz specifier gives a signed two-digit hour offset followed by a literal
                // "00", so an offset of one hour east becomes "+0100".
                string swipeDate = when.ToString("yyyy/MM/dd") + " " + new DateTimeOffset(when).ToString("HH:mm:ss zz00");
                DatabaseQueries.ManualWriteSwipeToDatabase("Band Activated OK", year, usage, userIdBox.Text!, swipeDate);
                // Resetting to four characters and an empty user ID disables the button until both
                // are filled again.
                bandSerialBox.Text = "1000";
                userIdBox.Text = "";
            }, double.NaN);
            createRow.IsEnabled = false;
            // Needs a ten-character serial and a non-empty user ID; both TextChanged handlers
            // rerun this check.
            void CheckCreate() => createRow.IsEnabled = (bandSerialBox.Text ?? "").Length == 10 & (userIdBox.Text ?? "").Length > 0;
            bandSerialBox.TextChanged += (_, _) => CheckCreate();
            userIdBox.TextChanged += (_, _) => CheckCreate();

            // The MK3 buttons only set ComPort request fields to the typed band dock ID, and
            // Download sets P1 and P2 first. Set ID and Set Serial go through SendMk3LaneText with
            // their own prefix.
            var mk3 = Ui.Group("MK3 Controls", Ui.Column(
                Ui.Row(Ui.Label("Band Dock ID", double.NaN), bandDockID, Ui.Label("P1", double.NaN), p1, Ui.Label("P2", double.NaN), p2),
                Ui.Row(Ui.Button("Idle", () => ComPort.idleBand = Convert.ToInt16(bandDockID.Text), double.NaN),
                       Ui.Button("Activate", () => ComPort.activateBand = Convert.ToInt16(bandDockID.Text), double.NaN),
                       Ui.Button("Data Ready", () => ComPort.dataReadyBand = Convert.ToInt16(bandDockID.Text), double.NaN),
                       Ui.Button("Download", () => { ComPort.P1 = Convert.ToInt16(p1.Text); ComPort.P2 = Convert.ToInt16(p2.Text); ComPort.downloadBandID = Convert.ToInt16(bandDockID.Text); }, double.NaN)),
                Ui.Row(Ui.Label("New Dock ID", double.NaN), bandDockIDNew, Ui.Button("Set ID", () => SendMk3LaneText("B>&" + bandDockIDNew.Text!), double.NaN)),
                Ui.Row(Ui.Label("Band Serial", double.NaN), bandSerial, Ui.Button("Set Serial", () => SendMk3LaneText("S>&" + bandSerial.Text!), double.NaN)),
                bareBones));
            // The caption reflects the current personalBandTest flag, and TogglePbMode updates it
            // on each click.
            pbTestMode = Ui.Button(ParseBandStatus.personalBandTest ? "PB Test Mode (ON)" : "PB Test Mode (OFF)", TogglePbMode, double.NaN);
            Button bandTestButton = null!;
            // Flips the stored band test flag through BandTest.Set, then recaptions from the
            // setting.
            bandTestButton = Ui.Button(BandTestText(), () => { windowsClubProject.Platform.BandTest.Set(!windowsClubProject.Properties.Settings.Default.bandTest); bandTestButton.Content = BandTestText(); }, double.NaN);
            // The header uses PeerColumns with the same font and size as peerList, so the headings
            // line up with the rows.
            var mk4 = Ui.Group("MK4 / PB2 Controls", Ui.Column(
                Ui.Row(Ui.Column(new TextBlock { Text = PeerColumns("Peer Address", "Dock ID", "Version"), FontFamily = new FontFamily("monospace"), FontSize = 13, Margin = new Thickness(12, 0, 0, 0) }, peerList),
                       Ui.Column(Ui.Button("Update List", FillPeerList, double.NaN),
                                 Ui.Button("MK4 Highlight", () => DockCommandsMK4.HighlightBandMK4(SelectedPeer()), double.NaN),
                                 Ui.Button("MK4 Active", ActivateTest, double.NaN),
                                 Ui.Button("MK4 Connect", () => DockCommandsMK4.ConnectToBandMK4(SelectedPeer()), double.NaN),
                                 Ui.Button("MK4 Disconnect", () => ComPort.mk4PeerDisconnect = true, double.NaN)),
                       Ui.Column(
                                 Ui.Row(Ui.Button("MK4 Start DWN", () => DownloadManager.BandToAttemptDownload(SelectedPeer(), Convert.ToInt16(p2Count.Text), 0), double.NaN), Ui.Label("P2 count", double.NaN), p2Count),
                                 Ui.Button("MK4 Boot", () => DockCommandsMK4.BootBandMK4(SelectedPeer()), double.NaN),
                                 Ui.Button("MK4 Pressure Test", () => DockCommandsMK4.PrssureTestBandMK4(SelectedPeer()), double.NaN),
                                 Ui.Row(Ui.Label("Band ID", double.NaN), setBandID, Ui.Label("Usage", double.NaN), setBandUsage),
                                 Ui.Row(Ui.Button("MK4 Set ID", () => DockCommandsMK4.SetBandIDMK4(SelectedPeer(), Convert.ToInt16(setBandID.Text), Convert.ToInt16(setBandUsage.Text)), double.NaN), Ui.ButtonAsync("MK4 Set ID ALL", SetIdAll, double.NaN)))),
                Ui.Row(Ui.Button("Dock DFU", () => MainForm.HIDDockDFU = true, double.NaN), Ui.Button("Dock Reset", MainForm.ResetDocks, double.NaN), Ui.Button("Dock Scan Reset", () => { if (MainForm.HIDAttachedState) MainForm.HIDDockScanReset = true; ComPort.dockScanReset = true; }, double.NaN)),
                Ui.Row(bandTestButton, Ui.Label("Spanner on bands with a failed flash, accelerometer or freq (MI circuit); click a band for details", double.NaN)),
                Ui.Row(Ui.Button("PB Stop", () => DockCommandsMK4.PBGotoDownloadMode(SelectedPeer()), double.NaN), Ui.Button("PB Off", () => DockCommandsMK4.PBGotoShippingMode(SelectedPeer()), double.NaN), pbTestMode, pbModeLabel)));

            // These database buttons call DatabaseQueries and LogfileUploader directly on the UI
            // thread.
            var serverGroup = Ui.Group("Database / server", Ui.Column(
                Ui.Row(Ui.Button("Show database", () => new DatabaseWindow().Show(this), double.NaN), Ui.Button("Delete session_data", DatabaseQueries.ClearSessionDataTable, double.NaN), Ui.Button("Delete blocked_bands", DatabaseQueries.ClearBlockedBandsTable, double.NaN), Ui.Button("Database To Log", LogfileUploader.CopyDatabaseTableToLogFile, double.NaN)),
                Ui.Row(Ui.Label("Enter Band ID", double.NaN), deleteRowText, deleteRow, duplicate),
                Ui.Row(Ui.Button("Clear Folder Contents", DatabaseQueries.DeleteFolderContents, double.NaN),
                       Ui.ButtonAsync("Import Bands Out (MK3)", async () => {
                           // The import runs on a background thread. Any failure becomes the
                           // message text, so a dialog is always shown.
                           string message;
                           try { message = await Task.Run(windowsClubProject.Platform.ActiveBandImport.Run); }
                           catch (Exception ex) { message = "Couldn't import the bands that are out: " + ex.Message; }
                           await Dialogs.ShowMessage(this, message, "MELVIZA Docking Station");
                       }, double.NaN))));
            var testGroup = Ui.Group("Create Manual Session Data", Ui.Column(Ui.Row(Ui.Label("Band Serial", double.NaN), bandSerialBox, Ui.Label("User ID", double.NaN), userIdBox), Ui.Row(Ui.Label("Date", double.NaN), sessionDate, sessionTime, createRow)));

            return Ui.Column(serverGroup, testGroup, mk4, mk3);
        }

        /// <summary>
        /// Runs once a second. It mirrors the decompression flag onto the Decompress button and
        /// rebuilds both dock readouts from static dock state; padded labels keep the values in one
        /// column of the monospace text.
        /// </summary>
        private void TimerTick()
        {
            decompress.IsEnabled = !Decompressor.decompressInProgress;
            decompress.Content = Decompressor.decompressInProgress ? "Decompress (Busy)" : "Decompress";

            var slaveInfo = new System.Text.StringBuilder();
            if (MainForm.HIDAttachedStateSlave)
            {
                // For a legacy MK3 slave the serial is a number and both voltages are shown. For
                // an MK4 slave the first six peer address bytes are shown as hex pairs such as
                // "AA-BB-CC-DD-EE-FF", and the second voltage is NA.
                slaveInfo.AppendLine("Type      " + (MainForm.legacySlave ? "MK3 LEGACY DOCK" : "MK4 HID DOCK"))
                         .AppendLine("Serial    " + (MainForm.legacySlave ? DockStatusSlave.serial.ToString() : BitConverter.ToString(DockStatusSlave.dockPeerAddress, 0, 6)))
                         .AppendLine("Bays      " + Convert.ToInt16(DockStatusSlave.dockStatus))
                         .AppendLine("Voltage1  " + $"{DockStatusSlave.dockVoltage:N2} V")
                         .AppendLine("Voltage2  " + (MainForm.legacySlave ? $"{DockStatusSlave.dockVoltage2:N2} V" : "NA"))
                         .AppendLine("Current   " + $"{DockStatusSlave.dockCurrent:N0} mA")
                         .Append("Version   " + DockStatusSlave.version);
            }
            else slaveInfo.Append("Not connected");
            dockDataSlave.Text = slaveInfo.ToString();

            var masterInfo = new System.Text.StringBuilder();
            // An attached HID dock takes priority over an open MK3 COM port; with neither, the
            // readout says Not connected.
            if (MainForm.HIDAttachedState)
            {
                masterInfo.AppendLine("Type      MK4 HID DOCK").AppendLine("Serial    " + BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6))
                          .AppendLine("Bays      " + Convert.ToInt16(DockStatus.dockStatus)).AppendLine("Voltage1  " + $"{DockStatus.dockVoltage:N2} V")
                          .AppendLine("Voltage2  NA").AppendLine("Current   " + $"{DockStatus.dockCurrent:N0} mA")
                          .AppendLine("Version   " + DockStatus.version).AppendLine("PWM       " + DockStatus.pwmSetting).Append("Duty      " + DockStatus.dutyCycle);
            }
            else if (ComPort.portOpen)
                masterInfo.AppendLine("Type      MK3 DOCK (" + ComPort.dockPort + ")").AppendLine("Serial    " + DockStatus.serial).AppendLine("Bays      " + ComPort.bayState)
                          .AppendLine("Voltage1  " + $"{DockStatus.dockVoltage:N2} V").AppendLine("Voltage2  " + $"{DockStatus.dockVoltage2:N2} V")
                          .AppendLine("Current   " + $"{DockStatus.dockCurrent:N0} mA").AppendLine("Version   " + DockStatus.version).Append("DwnChannel " + ComPort.dockDownloadChannel);
            else masterInfo.Append("Not connected");
            dockData.Text = masterInfo.ToString();
            // Shows the last HID error text as MainForm holds it.
            hidError.Text = MainForm.HIDLastError;
        }

        /// <summary>
        /// Copies every control into s, persists it, rewrites the pool settings JSON and closes.
        /// Any parse or conversion failure jumps to the catch, so the steps after it don't run and
        /// the window stays open with an error message. Values assigned before the failure stay
        /// changed on s in memory but are not saved.
        /// </summary>
        private async Task Save()
        {
            try
            {
                // Blank pool sizes become "0" so they parse; a size of "0" later marks that pool
                // length disabled.
                if (size1.Text == "") size1.Text = "0";
                if (size2.Text == "") size2.Text = "0";
                if (size3.Text == "") size3.Text = "0";

                s.pool_ID = poolID.Text!;
                s.access_Token = accessToken.Text!;
                // double.Parse uses the current culture, so the decimal separator must match the
                // PC's locale.
                s.poolLength1 = double.Parse(size1.Text); s.poolLength2 = double.Parse(size2.Text); s.poolLength3 = double.Parse(size3.Text);
                s.messageAreaEnabled = messageBoxEnable.IsChecked ?? false;
                s.allowNonMelvizaCards = nonMelvizaCards.IsChecked ?? false;
                s.strip_Postfix = stripPostfix.IsChecked ?? false;
                s.strip_Prefix = stripPrefix.IsChecked ?? false;
                s.card_Prefix = prefix1.Text ?? ""; s.card_Prefix_2 = prefix2.Text ?? ""; s.card_Prefix_3 = prefix3.Text ?? "";
                s.card_Postfix = postfix.Text ?? ""; s.card_Max_Length = cardMax.Text ?? ""; s.card_Min_Length = cardMin.Text ?? "";
                s.remove_Zeros = removeZeros.IsChecked ?? false;
                s.poolName = poolName.Text ?? "";
                s.dockLegacyMode = Ui.ComboText(dockMode);
                s.dockLegacyDownloadChannel = Convert.ToInt16(Ui.ComboText(downloadChannel));
                s.dockLegacyCommsChannel = Convert.ToInt16(Ui.ComboText(commsChannel));
                s.operatorLogoURL = logoUrl.Text ?? ""; s.poolHomePage = homePage.Text ?? ""; s.cardRegex = regex.Text ?? "";
                // An empty expiry box stores a fixed fallback date; otherwise the text must be
                // exactly yyyy-MM-dd.
                s.serviceExpiryDate = string.IsNullOrEmpty(expiry.Text) ? DateTime.ParseExact("2009-09-15", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None)
                                                                        : DateTime.ParseExact(expiry.Text!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
                s.paymentType = Ui.ComboText(paymentType);
                // Maps the chosen display name back to its language code.
                string language = windowsClubProject.Platform.UiLanguage.Choices.FirstOrDefault(c => c.Name == Ui.ComboText(uiLanguage)).Code ?? "";
                // Apply runs only when the code differs from the normalised stored value, so
                // saving without a language change leaves the UI language alone.
                if (language != windowsClubProject.Platform.UiLanguage.Normalise(s.uiLanguage)) windowsClubProject.Platform.UiLanguage.Apply(language);
                s.uiLanguage = language;
                s.bandInfoLabel = showBandInfo.IsChecked ?? false;
                s.helpWebpage = helpWebpage.IsChecked ?? false;
                s.xAPIKey = xApiKey.Text ?? "";
                s.useWristbandAPI = useWristbandApi.IsChecked ?? false;
                s.minimiseMain = showMinimise.IsChecked ?? false;
                s.twentyBandMode = twentyBand.IsChecked ?? false;
                s.newUserReminder = newUser.IsChecked ?? false;
                s.dockNumber = Ui.ComboText(dockNumber);
                s.enableSlave = enableSlave.IsChecked ?? false;
                s.useComPort = useReader1.IsChecked ?? false;
                // An empty combo selection keeps the port remembered in readerPort instead of
                // clearing the setting.
                s.comPortReader = PortValue(reader1Port).Length > 0 ? PortValue(reader1Port) : readerPort;
                s.useComPortTwo = useReader2.IsChecked ?? false;
                s.comPortReaderTwo = PortValue(reader2Port).Length > 0 ? PortValue(reader2Port) : readerPortTwo;
                s.convertToYards = yards.IsChecked ?? false;
                s.supportEmail = supportEmail.Text ?? ""; s.supportPhoneNo = supportPhone.Text ?? "";
                s.enableGyro = gyro.IsChecked ?? false; s.enableMI = mi.IsChecked ?? false;
                s.activateFilter = activateFilter.IsChecked ?? false;
                s.dutySetting = Convert.ToInt16(dutySetting.Text);
                // Relies on the blank-to-"0" step above: "0" disables a length, while any other
                // text, even "0.0", enables it.
                s.poolLength1Enabled = size1.Text != "0"; s.poolLength2Enabled = size2.Text != "0"; s.poolLength3Enabled = size3.Text != "0";
                s.proxyServer = autoProxy.IsChecked ?? false;
                s.manualProxy = manualProxy.IsChecked ?? false;
                // Proxy details live on MainForm, not on s.
                MainForm.proxyHost = proxyHost.Text ?? ""; MainForm.proxyPort = proxyPort.Text ?? "";
                MainForm.proxyUsername = proxyUser.Text ?? ""; MainForm.proxyPassword = proxyPassword.Text ?? "";
                s.bareBones = bareBones.IsChecked ?? false;
                s.maximiseMain = maximise.IsChecked ?? false;
                // Written only while the box is enabled, which is only on non-Windows systems; on
                // Windows the stored value is kept.
                if (kiosk.IsEnabled) s.kioskMode = kiosk.IsChecked ?? false;

                // The GUI update request, settings save, JSON rewrite and close run in this order,
                // and only after every value above was assigned without error.
                MainForm.RequestUpdateGui();
                s.Save();
                CommonFunctions.updatePoolSettingsJson();
                Close();
            }
            catch (Exception ex)
            {
                log.Info("Error saving settings " + ex);
                await Dialogs.ShowMessage(this, "Error Saving Settings. Please check and try again.", "MELVIZA Docking Station");
            }
        }

        /// <summary>
        /// Only a result of 200 from ApiConfig counts as success. The edits in this window are then
        /// not saved; the window closes and the GUI is asked to refresh from the new settings.
        /// </summary>
        private async Task UpdatePoolSettingsFromServer()
        {
            if (await ApiConfig.ApiConfigAsync() == 200)
            {
                // The owner is captured before Close, so the confirmation can still be shown over
                // the main window.
                Window? owner = Owner as Window;
                Close();
                CommonFunctions.updatePoolSettingsJson();
                MainForm.RequestUpdateGui();
                await Dialogs.ShowMessage(owner, "Pool config settings saved", "MELVIZA Docking Station");
            }
            else await Dialogs.ShowMessage(this, "Unable to update config settings from server. Please try again.", "MELVIZA Docking Station");
        }

        // ---- dock controls ----

        private void BaysOn()
        {
            // The HID request flag is set only for an attached HID dock, while DockBays.baysOn is
            // set either way.
            if (MainForm.HIDAttachedState) MainForm.HIDBaysOn = true;
            DockBays.baysOn = true;
        }

        private void BaysOff()
        {
            if (MainForm.HIDAttachedState) MainForm.HIDBaysOff = true;
            DockBays.baysOn = false;
        }

        private void UpdatePwm()
        {
            // Dock numbers "2" and "3" map to themselves; anything else, including an empty
            // selection, targets dock 1.
            string dockNo = Ui.ComboText(dockNumber);
            byte number = dockNo == "2" ? (byte)2 : dockNo == "3" ? (byte)3 : (byte)1;
            if (MainForm.HIDAttachedState)
            {
                // The HID settings message holds 9 in byte 0, the dock number in byte 1 and the
                // duty in byte 2, and HIDDockSettings is raised only after all three are written.
                // A duty outside 0 to 255 makes Convert.ToByte throw.
                MainForm.HIDDockSettingsMessage[0] = 9;
                MainForm.HIDDockSettingsMessage[1] = number;
                MainForm.HIDDockSettingsMessage[2] = Convert.ToByte(dutySetting.Text);
                MainForm.HIDDockSettings = true;
            }
            else
            {
                // Without a HID dock the duty and the dock number go to ComPort fields instead,
                // the number as pwmSetting.
                ComPort.dutySetting = Convert.ToInt16(dutySetting.Text);
                ComPort.pwmSetting = number;
            }
        }

        private void SetSerial()
        {
            // A legacy slave takes the ID as a number, which is why the tooltip asks for decimal
            // rather than hex; otherwise the raw text goes to ComPort.
            if (MainForm.legacySlave) MainForm.HIDLegacySerialSlave = Convert.ToInt16(setDockSerial.Text);
            else ComPort.requestedDockSerial = setDockSerial.Text!;
        }

        // ---- reader ----

        private void ReaderLabelsUpdate()
        {
            // The labels show the remembered ports, not the combo selections, through
            // DescribePort, together with whether each reader port is open now. This runs on open
            // and after each Update.
            reader1Label.Text = "COM Port currently saved: " + windowsClubProject.Platform.PlatformServices.System.DescribePort(readerPort);
            reader1Status.Text = "COM Port Status Port Open: " + ReaderComPort.portOpen;
            reader2Label.Text = "COM Port currently saved: " + windowsClubProject.Platform.PlatformServices.System.DescribePort(readerPortTwo);
            reader2Status.Text = "COM Port Status Port Open: " + ReaderComPortTwo.portOpen;
        }

        /// <summary>Combo of the open ports. Reader 1 also offers the Voyager search entry that finds the reader on a free port.</summary>
        private static void FillPortCombo(ComboBox combo, string selected, bool includeVoyagerSearch)
        {
            // Lists the ports found now; reader one also gets the fixed search entry, which has an
            // empty device.
            var choices = windowsClubProject.Platform.PlatformServices.System.GetPortChoices();
            if (includeVoyagerSearch) choices.Add(new windowsClubProject.Platform.SerialPortChoice("Voyager 1400g", "Voyager 1400g", ""));
            combo.Items.Clear();
            foreach (var choice in choices) combo.Items.Add(choice);
            // match the saved setting to its entry: by the stored name or by its device
            object? match = choices.Where(c => c.Value == selected || (c.Device.Length > 0 && c.Device == selected)).Cast<object>().FirstOrDefault();
            if (match == null && !string.IsNullOrEmpty(selected)) // saved port isn't listed right now: keep it available rather than lose the setting
            {
                // The fallback entry shows the saved value through DescribePort and has no device.
                var fallback = new windowsClubProject.Platform.SerialPortChoice(selected, windowsClubProject.Platform.PlatformServices.System.DescribePort(selected), "");
                combo.Items.Add(fallback);
                match = fallback;
            }
            // With no saved value and no match, nothing is selected and PortValue returns an empty
            // string.
            combo.SelectedItem = match;
        }

        /// <summary>
        /// Empty when nothing is selected, which Save treats as keeping the remembered port.
        /// </summary>
        private static string PortValue(ComboBox combo) => (combo.SelectedItem as windowsClubProject.Platform.SerialPortChoice?)?.Value ?? "";

        private async Task ShowPortInfo()
        {
            // The port query runs on a background thread; the message then lists each port as
            // name, then PID, then VID.
            List<SystemState.ComPortInfo> ports = await Task.Run(SystemState.GetPortInfo);
            string info = "Honeywell Voyager 1400g VID: PID: 0B8A | 0C2E" + Environment.NewLine + Environment.NewLine;
            foreach (var port in ports) info += port.portDeviceName + " " + port.PID + " " + port.VID + Environment.NewLine;
            await Dialogs.ShowMessage(this, info, "MELVIZA Docking Station");
        }

        // ---- blocked bands ----

        private void UpdateBlockedBandsGrid()
        {
            log.Info("Blocked - Updating the data grid view");
            // A null table leaves the grid empty, and null cells become empty strings.
            DataTable? table = DatabaseQueries.UpdateBBTable();
            var rows = new List<string[]>();
            if (table != null)
                foreach (DataRow row in table.Rows)
                    rows.Add(new[] { row["blocked_band_id"]?.ToString() ?? "", row["in_warranty"]?.ToString() ?? "", row["date_created"]?.ToString() ?? "" });
            bbGrid.ItemsSource = rows;
        }

        /// <summary>
        /// async void because it is a button action whose only await is the duplicate dialog. A
        /// duplicate ID is rejected with a message and the typed text is kept. Otherwise the band
        /// is blocked, the grid is reloaded and the inputs are reset.
        /// </summary>
        private async void AddBlockedBand()
        {
            string id = blockedBandText.Text!;
            if (!DatabaseQueries.CheckBBForDuplicate(id))
            {
                DatabaseQueries.BlockBand(id, inWarranty.IsChecked ?? false);
                UpdateBlockedBandsGrid();
                // Resetting to four characters disables the Add button until a new ten-character
                // ID is typed.
                blockedBandText.Text = "1000"; inWarranty.IsChecked = false;
            }
            else await Dialogs.ShowMessage(this, "Duplicate Band ID Entered. Please check and try again", "MELVIZA Docking Station");
        }

        // ---- test tools ----

        /// <summary>One row in the peer list: the peer address picks the dock command, the text is the aligned Peer Address / Dock ID / Version display.</summary>
        private sealed record PeerRow(string Peer, string Text)
        {
            /// <summary>
            /// The list displays Text, while the commands use Peer.
            /// </summary>
            public override string ToString() => Text;
        }

        /// <summary>Repopulates peerList from the bands the dock reports.</summary>
        private void FillPeerList()
        {
            // Copies BSD with ToList before reading it. Each band's first six peer address bytes
            // are shown as hyphenated hex pairs, the same form SelectedPeer parses back.
            peerList.Items.Clear();
            foreach (var band in settingsEditor.BSD.ToList())
            {
                string peer = BitConverter.ToString(band.peerAddress, 0, 6);
                peerList.Items.Add(new PeerRow(peer, PeerColumns(peer, band.bandID.ToString(), band.version.ToString())));
            }
        }

        /// <summary>Fixed-width peer / ID / ver columns (monospace list), shared by FillPeerList and the list header.</summary>
        private static string PeerColumns(string peer, string id, string version) => $"{peer,-19}{id,-9}{version}";

        /// <summary>The peer address of the selected band, as the bytes both DockCommandsMK4 and DownloadManager take.</summary>
        private byte[] SelectedPeer() => ((peerList.SelectedItem as PeerRow)?.Peer ?? "")
            .Split('-').Select(item => Convert.ToByte(item, 16)).ToArray();

        private void ActivateTest()
        {
            // Fills 720 display bytes with a staircase in which each value repeats ten times:
            // bytes 0-9 are 0, bytes 10-19 are 1, and bytes 710-719 are 71. It then activates the
            // selected band with a test swipe stamped in UTC.
            int count = 0; byte pixel = 0;
            for (int i = 0; i < 720; i++)
            {
                DockCommandsMK4.laneDisplayPacket[i] = pixel;
                count++;
                if (count == 10) { count = 0; pixel++; }
            }
            DockCommandsMK4.ActivateBandMK4(SelectedPeer(), "Test Swipe", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"));
        }

        private async Task SetIdAll()
        {
            List<string> peers = peerList.Items.Cast<PeerRow>().Select(p => p.Peer).ToList(); // snapshot on the UI thread
            // IDs are consecutive from the typed value, so with three peers and 7 typed the bands
            // get 7, 8 and 9, each with usage 0.
            int value = Convert.ToInt16(setBandID.Text);
            await Task.Run(() =>
            {
                foreach (string peer in peers)
                {
                    byte[] address = peer.Split('-').Select(item => Convert.ToByte(item, 16)).ToArray();
                    log.Info("Set Band ID peer(ID): " + BitConverter.ToString(address, 0, 6) + " (" + value + ")");
                    DockCommandsMK4.SetBandIDMK4(address, value, 0);
                    value++;
                    // A five-second pause follows each band, so the loop takes about five seconds
                    // per peer; it runs off the UI thread so the window stays responsive.
                    Thread.Sleep(5000);
                }
            });
        }

        private void TogglePbMode()
        {
            // Flips the shared personalBandTest flag and updates the label. For an attached HID
            // dock it also raises the matching on or off request.
            if (ParseBandStatus.personalBandTest)
            {
                ParseBandStatus.personalBandTest = false;
                pbModeLabel.Text = "PB Mode = OFF";
                if (MainForm.HIDAttachedState) MainForm.PBModeOff = true;
            }
            else
            {
                ParseBandStatus.personalBandTest = true;
                pbModeLabel.Text = "PB Mode = ON";
                if (MainForm.HIDAttachedState) MainForm.PBModeOn = true;
            }
            pbTestMode.Content = ParseBandStatus.personalBandTest ? "PB Test Mode (ON)" : "PB Test Mode (OFF)";
        }

        private void SendMk3LaneText(string text)
        {
            // The 20-byte line starts zeroed, and only its first eight bytes receive text.
            byte[] line = new byte[20];
            log.Info("MK3 set " + text);
            // Eight spaces are appended before eight bytes are taken, so short text is
            // space-padded and long text is cut: "B>&12" becomes "B>&12" plus three spaces.
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(text + "        "), 0, line, 0, 8);
            // The line goes into laneDisplayInfo from offset 1, so byte 0 is left as it was.
            Buffer.BlockCopy(line, 0, ComPort.laneDisplayInfo, 1, 20);
            // The send flag is then raised, and the band dock ID typed in the MK3 group is chosen
            // as the target.
            ComPort.sendUserData = true;
            ComPort.activateBand = Convert.ToInt16(bandDockID.Text);
        }
    }
}
