/*
 * The jobs of the settings window's tabs (pool, dock, reader, blocked bands, logs, data tools,
 * test tools, test QR code), each driven through the real window on the headless platform and
 * checked in the core: the settings file, the database, the upload folder, a CSV, the flags and
 * buffers the dock threads act on.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using BribeRo.App.Views;
using windowsClubProject;
using windowsClubProject.Platform;
using Xunit;
using Settings = windowsClubProject.Properties.Settings;

namespace BribeRo.Tests;

/// <summary>
/// The tests share static state: Settings.Default, the MainForm and ComPort flags, the database and
/// the AppPaths folders. Putting them in the "core" collection stops xUnit from running them in
/// parallel. Most tests put back what they changed, either at the end or in a finally block.
/// </summary>
[Collection("core")]
public class SettingsWindowTests
{
    /// <summary>
    /// Showing the window loads its controls, so Drive can find them by name or caption. The caller
    /// owns the window and must close it, unless a successful Save has already hidden it.
    /// </summary>
    static SettingsWindow Open()
    {
        var window = new SettingsWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Drive.Tab finds the tab item by its header, and its content becomes the root for caption
    /// searches. Scoping to one tab matters because captions such as "Update" appear on more than
    /// one tab.
    /// </summary>
    static Control TabOf(SettingsWindow window, string header) => (Control)Drive.Tab(window, header).Content!;

    /// <summary>
    /// The grids are bound to one string array per row, so this cast reads what is displayed. It
    /// throws if ItemsSource is null or holds another type.
    /// </summary>
    static List<string[]> Rows(DataGrid grid) => ((IEnumerable<string[]>)grid.ItemsSource!).ToList();

    [AvaloniaFact]
    public void SaveStoresTheEditedSettingsAndTheLanguage()
    {
        // The test starts from bareBones off and no language, so that ticking the box and picking
        // English are real changes that Save must store.
        var s = Settings.Default;
        s.bareBones = false; s.uiLanguage = "";
        var window = Open();
        bool refreshed = false;
        Action onRefresh = () => refreshed = true;
        // The window raises this static event after a save. The handler is removed in the finally
        // block so that later tests do not carry it.
        MainForm.GuiRefreshRequested += onRefresh;
        try
        {
            Drive.Field<TextBox>(window, "poolName").Text = "Saved Pool";
            // The expected result is that "33" parses to 33.0 for poolLength2 and that entering a
            // second length also turns poolLength2Enabled on.
            Drive.Field<TextBox>(window, "size2").Text = "33";
            // The list shows display names, but the stored value is a culture code: "English" is
            // saved as "en" and becomes the default UI culture of new threads.
            Drive.Field<ComboBox>(window, "uiLanguage").SelectedItem = "English";
            Drive.Field<ComboBox>(window, "dockNumber").SelectedItem = "3";
            Drive.Field<CheckBox>(window, "bareBones").IsChecked = true;

            Drive.Click(window, "Save");

            // A successful save hides the window rather than leaving it open, and it raises
            // GuiRefreshRequested.
            Assert.False(window.IsVisible);
            Assert.True(refreshed);
            Assert.Equal(("Saved Pool", 33.0, true, "3", true), (s.poolName, s.poolLength2, s.poolLength2Enabled, s.dockNumber, s.bareBones));
            Assert.Equal("en", CultureInfo.DefaultThreadCurrentUICulture?.Name);
            // These checks read the JSON on disk, not the in-memory settings, and match the
            // serializer's "key": value spacing. The pool name is also written to a separate
            // poolsettings.json under the app root.
            string file = File.ReadAllText(AppPaths.SettingsFile);
            Assert.Contains("\"poolName\": \"Saved Pool\"", file);
            Assert.Contains("\"uiLanguage\": \"en\"", file);
            Assert.Contains("\"poolName\": \"Saved Pool\"", File.ReadAllText(Path.Combine(AppPaths.Root, "poolsettings.json")));
        }
        finally
        {
            MainForm.GuiRefreshRequested -= onRefresh;
            // Puts back the fields this test set and saves them, so the file does not keep
            // bareBones, the language or the second length. UiLanguage.Apply("") restores the
            // default UI culture.
            s.bareBones = false; s.uiLanguage = ""; s.poolLength2 = 0; s.poolLength2Enabled = false; s.Save();
            UiLanguage.Apply("");
        }
    }

    [AvaloniaFact]
    public void SaveWithAnUnreadableValueKeepsTheWindowAndTheFile()
    {
        // Saving first makes the file match memory. The comparison at the end then shows that the
        // failed save wrote nothing.
        Settings.Default.Save();
        string before = File.ReadAllText(AppPaths.SettingsFile);
        var window = Open();
        // Mark counts the windows opened so far. Drive.Answer(mark, "OK") then finds the message
        // box opened after that point, presses OK and returns its text.
        int mark = Drive.Mark();
        Drive.Field<TextBox>(window, "poolName").Text = "Not Saved";
        // The window cannot read this expiry text, so Save stops with an error and writes nothing,
        // not even the valid pool name entered with it.
        Drive.Field<TextBox>(window, "expiry").Text = "31/12/2030";

        Drive.Click(window, "Save");

        Assert.StartsWith("Error Saving Settings", Drive.Answer(mark, "OK"));
        Assert.True(window.IsVisible);
        Assert.Equal(before, File.ReadAllText(AppPaths.SettingsFile));
        window.Close();
    }

    /// <summary>Without a passed internet test the server is not asked: the window says so and stays.</summary>
    [AvaloniaFact]
    public void UpdatePoolSettingsWithoutTheInternetKeepsTheSettings()
    {
        // This static field holds the last internet test result. Setting it to false makes the
        // button refuse before any server call.
        InternetTest.internetResult = false;
        var window = Open();
        int mark = Drive.Mark();

        Drive.Click(window, "Update Pool Settings");

        Assert.StartsWith("Unable to update config settings from server", Drive.Answer(mark, "OK"));
        Assert.True(window.IsVisible);
        window.Close();
    }

    /// <summary>With no logo address set, Refresh Logo removes the stored logo so the main
    /// window shows the default one (a download needs the web).</summary>
    [AvaloniaFact]
    public void RefreshLogoWithNoAddressPutsBackTheDefaultLogo()
    {
        // An empty logo address sends Refresh Logo down the path that deletes the stored file
        // instead of downloading one.
        Settings.Default.operatorLogoURL = "";
        string logo = Path.Combine(AppPaths.Root, "operator_logo.png");
        // The file's content does not matter; the test only checks that the file is gone
        // afterwards.
        File.WriteAllBytes(logo, new byte[] { 1 });
        string? asked = null;
        Action<string> onLogo = path => asked = path;
        MainForm.LogoImageRequested += onLogo;
        var window = Open();
        try
        {
            Drive.Click(window, "Refresh Logo");
            // The logo request can arrive after Click returns, so the test polls until the handler
            // has seen a path.
            Drive.Until(() => asked != null);
            Assert.Equal(logo, asked);
            Assert.False(File.Exists(logo));
        }
        finally { MainForm.LogoImageRequested -= onLogo; window.Close(); }
    }

    /// <summary>Sign-in needs a registered pool before it opens the browser.</summary>
    [AvaloniaFact]
    public void SignInBeforeRegistrationSaysToRegisterFirst()
    {
        // A pool ID of "0" counts as not registered.
        Settings.Default.pool_ID = "0";
        var window = Open();
        // The search is scoped to the Pool Settings tab because the button is found by its
        // caption.
        var signIn = Drive.Button(TabOf(window, "Pool Settings"), "Sign in");

        Drive.Click(signIn);

        // The status message is the only TextBlock in the button's parent panel. Single throws if
        // the panel gains another one.
        var status = ((Panel)signIn.Parent!).Children.OfType<TextBlock>().Single();
        // The status is polled because it is set after the click. The button stays enabled so the
        // user can try again once the pool is registered.
        Drive.Until(() => status.Text!.StartsWith("Register the pool with its licence key first."));
        Assert.True(signIn.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void DockTabControlsRaiseTheDockCommands()
    {
        // Both docks are attached and the slave is not legacy, so both Bays On buttons act. Every
        // request flag starts false, so each assertion shows that its own click raised it.
        MainForm.HIDAttachedState = MainForm.HIDAttachedStateSlave = true; MainForm.legacySlave = false;
        MainForm.HIDBaysOn = MainForm.HIDBaysOff = MainForm.HIDBaysOnSlave = MainForm.HIDDockSettings = false;
        // The channel and serial fields start cleared, so the values asserted later can only come
        // from this test's selections.
        ComPort.dockDownloadChannel = 1; ComPort.requestedDownloadChannel = 0; ComPort.requestedDockSerial = "";
        var window = Open();
        var dock = TabOf(window, "Dock Settings");
        try
        {
            // Two buttons share the caption "Bays On". In logical-tree order, index 0 is the
            // master dock's and index 1 is the slave's.
            var bays = dock.GetLogicalDescendants().OfType<Button>().Where(b => Equals(b.Content, "Bays On")).ToList();
            Drive.Click(bays[0]);
            // Bays On raises the HID request flag and also records the on state in DockBays; Bays
            // Off raises its own flag and clears that state.
            Assert.True(MainForm.HIDBaysOn && DockBays.baysOn);
            Drive.Click(dock, "Bays Off");
            Assert.True(MainForm.HIDBaysOff);
            Assert.False(DockBays.baysOn);
            Drive.Click(bays[1]);
            Assert.True(MainForm.HIDBaysOnSlave);

            Drive.Field<ComboBox>(window, "dockNumber").SelectedItem = "2";
            Drive.Field<TextBox>(window, "dutySetting").Text = "40";
            Drive.Click(dock, "Update");
            Assert.True(MainForm.HIDDockSettings);
            // The first three bytes of the dock settings message are the leading 9 the code
            // writes, then dock number 2 from the combo box, then duty 40 from the text box.
            Assert.Equal(new byte[] { 9, 2, 40 }, MainForm.HIDDockSettingsMessage.Take(3));

            Drive.Field<TextBox>(window, "setDockSerial").Text = "321";
            Drive.Click(dock, "Set ID");
            Assert.Equal("321", ComPort.requestedDockSerial);

            // Choosing an entry in the channel list sets the requested channel at once, with no
            // button: the listed 30 becomes requested channel 3.
            Drive.Field<ComboBox>(window, "downloadChannel").SelectedItem = "30";
            Assert.Equal(3, ComPort.requestedDownloadChannel);
        }
        finally
        {
            window.Close();
            // Clears every flag the clicks could raise, so no request is left pending for the dock
            // threads or for later tests.
            MainForm.HIDAttachedState = MainForm.HIDAttachedStateSlave = false;
            MainForm.HIDBaysOn = MainForm.HIDBaysOff = MainForm.HIDBaysOnSlave = MainForm.HIDDockSettings = false;
            ComPort.requestedDownloadChannel = 0; ComPort.requestedDockSerial = "";
        }
    }

    [AvaloniaFact]
    public void DockTabShowsTheLiveReadoutsAndTheLastHidError()
    {
        // Only the master dock is attached, so the slave readout shows "Not connected".
        MainForm.HIDAttachedState = true; MainForm.HIDAttachedStateSlave = false;
        // The six address bytes are expected to appear as dash-separated hex pairs, as in
        // 11-22-33-44-55-66.
        DockStatus.dockPeerAddress = new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 };
        DockStatus.dockVoltage = 12.5;
        MainForm.HIDLastError = "HID write failed";
        var window = Open();
        try
        {
            string master = Drive.Field<TextBlock>(window, "dockData").Text!;
            Assert.Contains("MK4 HID DOCK", master);
            Assert.Contains("11-22-33-44-55-66", master);
            // The expected value is formatted with N2 in the current culture, so the check holds
            // whatever decimal separator the machine uses.
            Assert.Contains($"{12.5:N2} V", master);
            Assert.Equal("Not connected", Drive.Field<TextBlock>(window, "dockDataSlave").Text);
            Assert.Equal("HID write failed", Drive.Field<TextBlock>(window, "hidError").Text);
        }
        finally
        {
            window.Close();
            MainForm.HIDAttachedState = false; MainForm.HIDLastError = "";
            // Puts the readout fields and the HID error back to empty values for later tests.
            DockStatus.dockPeerAddress = new byte[6]; DockStatus.dockVoltage = 0;
        }
    }

    [AvaloniaFact]
    public void ReaderTabListsThePortsAndSavesTheChosenOne()
    {
        var s = Settings.Default;
        // The reader starts off with "None" saved, so ticking it and choosing a port are real
        // changes that Save must store.
        s.useComPort = false; s.comPortReader = "None";
        var window = Open();
        int mark = Drive.Mark();
        var reader = TabOf(window, "Reader Settings");
        var port = Drive.Field<ComboBox>(window, "reader1Port");
        // The list holds SerialPortChoice items. The expected order is the system's ports, then
        // the named scanner entry, then "None" last.
        var listed = port.Items.Cast<SerialPortChoice>().Select(c => c.Value).ToList();
        Assert.Equal(PlatformServices.System.GetPortChoices().Select(c => c.Value).Append("Voyager 1400g").Append("None"), listed);

        Drive.Field<CheckBox>(window, "useReader1").IsChecked = true;
        port.SelectedItem = port.Items.Cast<SerialPortChoice>().First(c => c.Value == "Voyager 1400g");
        // The button is looked up on the Reader tab because the Dock tab also has an "Update"
        // button.
        Drive.Click(Drive.Button(reader, "Update"));
        // Update changes the saved-port label straight away, but only the Save click below is
        // checked to change the settings.
        Assert.Equal("COM Port currently saved: Voyager 1400g", Drive.Field<TextBlock>(window, "reader1Label").Text);

        // The device list answers in a message box. With the scanner entry chosen, its text begins
        // with the scanner's full name.
        Drive.Click(reader, "Show active COM port devices");
        Assert.StartsWith("Honeywell Voyager 1400g", Drive.Answer(mark, "OK"));

        Drive.Click(window, "Save");
        Assert.True(s.useComPort);
        Assert.Equal("Voyager 1400g", s.comPortReader);
        // Restores and saves the reader settings so the file does not keep the reader on.
        s.useComPort = false; s.comPortReader = "None"; s.Save();
    }

    [AvaloniaFact]
    public void BlockedBandsAreAddedOnceListedAndDeleted()
    {
        // Emptying the table means the single row asserted below is the one this test adds.
        DatabaseQueries.ClearBlockedBandsTable();
        // With the wristband API off, bands can be added by hand. Ticking the API box later
        // disables the add button.
        Settings.Default.useWristbandAPI = false;
        var window = Open();
        var tab = Drive.Tab(window, "Blocked Bands");
        var add = Drive.Field<Button>(window, "addBlockedBand");
        var grid = Drive.Field<DataGrid>(window, "bbGrid");
        Drive.Field<TextBox>(window, "blockedBandText").Text = "1000012345";
        // The add button enables only after the entered text has been checked, so the test polls
        // with a limit of 3.
        Drive.Until(() => add.IsEnabled, 3);

        Drive.Click(add);
        Assert.True(DatabaseQueries.CheckBBForDuplicate("1000012345"));
        Assert.Equal("1000012345", Rows(grid).Single()[0]);

        int mark = Drive.Mark();
        // Re-entering the same ID enables the button again, but the click is refused by the
        // duplicate check, and the table still holds exactly one row.
        Drive.Field<TextBox>(window, "blockedBandText").Text = "1000012345";
        Drive.Until(() => add.IsEnabled, 3);
        Drive.Click(add);
        Assert.StartsWith("Duplicate Band ID Entered", Drive.Answer(mark, "OK"));
        Assert.Single(DatabaseQueries.UpdateBBTable().Rows);

        Drive.Field<CheckBox>(window, "useWristbandApi").IsChecked = true;
        Assert.False(add.IsEnabled);

        // Deletion acts on the selected item, so the selection must be one of the grid's own row
        // arrays.
        grid.SelectedItem = Rows(grid)[0];
        Drive.Click((Control)tab.Content!, "Delete selected block");
        Assert.False(DatabaseQueries.CheckBBForDuplicate("1000012345"));
        Assert.Empty(Rows(grid));
        window.Close();
    }

    /// <summary>Each send button puts the log of this hour in the upload folder and raises the flag
    /// the log uploader thread acts on.</summary>
    [AvaloniaTheory]
    [InlineData("Send active log file")]
    [InlineData("Send all logs from date")]
    [InlineData("Send log from date and time")]
    public void LogSendButtonsQueueTheLogForUpload(string caption)
    {
        // Writing a line makes sure this hour's log file exists before a send button copies it.
        log4net.LogManager.GetLogger(typeof(SettingsWindowTests)).Info("A line in this hour's log");
        // The log name uses the local hour formatted with the invariant culture, for example
        // dock_log.2024-05-01 13.log.
        string current = "dock_log." + DateTime.Now.ToString("yyyy-MM-dd HH", CultureInfo.InvariantCulture) + ".log";
        // Clearing the flag and the folder first means that the file and flag found after the
        // click come from that click alone.
        LogfileUploader.postLogData = false;
        LogfileUploader.ClearUploadFolder(AppPaths.UploadLogs);
        var window = Open();
        try
        {
            Drive.Click(TabOf(window, "Logs"), caption);

            Assert.True(File.Exists(Path.Combine(AppPaths.UploadLogs, current)));
            Assert.True(LogfileUploader.postLogData);
            // adminRequestor records who asked for the upload; the manual buttons set "Manual
            // Post".
            Assert.Equal("Manual Post", LogfileUploader.adminRequestor);
        }
        finally
        {
            window.Close();
            LogfileUploader.postLogData = false;
            LogfileUploader.ClearUploadFolder(AppPaths.UploadLogs);
        }
    }

    [AvaloniaFact]
    public void TraceLoggingAndDailyUploadButtonsSwitchAndSaveTheSettings()
    {
        var s = Settings.Default;
        // If a previous run left these on, they are switched off through the same helpers the
        // window uses, so the "on" buttons are the ones to click.
        if (s.traceLogging) LogLevels.SetTrace(false);
        if (s.dailyLogUpload) DailyLogUpload.Set(false);
        var window = Open();
        var logs = TabOf(window, "Logs");
        try
        {
            Drive.Click(logs, "Turn trace logging on");
            Assert.True(s.traceLogging);
            // Trace logging switches on for one day. The deadline must fall within 24 hours of now
            // in UTC, and the 23.9 lower bound allows six minutes for the test to run.
            Assert.InRange(s.traceLoggingUntil, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
            Assert.Contains("\"traceLogging\": true", File.ReadAllText(AppPaths.SettingsFile));
            Drive.Click(logs, "Turn trace logging off");
            Assert.False(s.traceLogging);

            Drive.Click(logs, "Turn daily log upload on");
            Assert.True(s.dailyLogUpload);
            Assert.Contains("\"dailyLogUpload\": true", File.ReadAllText(AppPaths.SettingsFile));
            // After the switch is turned on, the Logs tab must show exactly the text
            // DailyLogUpload.StatusText() returns.
            Assert.Contains(logs.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == DailyLogUpload.StatusText());
            Drive.Click(logs, "Turn daily log upload off");
            Assert.False(s.dailyLogUpload);
        }
        finally { window.Close(); }
    }

    /// <summary>Recordings decompressed by the program's decompressor thread into a CSV in the
    /// chosen folder, on a machine whose decimals take a comma: the core's own CB08 test swim, a
    /// CB08 swim whose tag byte sets the push bit, and a PB02 swim with no unwritten memory at its
    /// end. A missing file leaves the thread running for the next job.</summary>
    [AvaloniaFact]
    public void DecompressTurnsABandRecordingIntoACsv()
    {
        // The temporary folder holds the inputs and is also the output folder, so each CSV appears
        // beside its input as name.csv.
        string folder = Directory.CreateTempSubdirectory("bribero-decompress-").FullName;
        string bin = Path.Combine(folder, "AA-BB-CC-DD-EE-FF_2.bin");
        File.WriteAllBytes(bin, windowsClubProject.Properties.Resources.AA_BB_CC_DD_EE_FF_2);
        // After the first block: CB08 records that repeat every channel and carry tag byte 2 (push),
        // and PB02 records of raw x, y, z and battery (0x40 each) up to the last byte.
        byte[] push = new byte[480], pb02 = new byte[364];
        // Bytes 245 to 479 repeat the three-byte pattern: 245 gets 0xFC, 246 gets 0xFD, 247 gets
        // 0x02 and 248 starts again. That is 235 bytes, 78 full triples and one extra 0xFC at the
        // end.
        for (int k = 245; k < push.Length; k++) push[k] = new byte[] { 0xFC, 0xFD, 0x02 }[(k - 245) % 3];
        // 187 plus 177 is 364, the array length, so every byte from 187 through 363 is 0x40 and
        // the zeros stay only before 187.
        Array.Fill(pb02, (byte)0x40, 187, 177);
        File.WriteAllBytes(bin + ".push", push);
        File.WriteAllBytes(bin + ".pb02", pb02);
        // Started as the program starts it, whose wrapper only logs an exception from the thread.
        var thread = new Thread(() =>
        {
            // CurrentCulture applies per thread, so it is set inside the decompressor's own
            // thread. A comma-decimal culture tests that the CSV output does not use
            // culture-specific numbers.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Decompressor.DecompressThread(); } catch { }
        }) { IsBackground = true };
        thread.Start();
        var window = Open();
        // Fills the file, folder and type fields, waits for the button to enable, clicks it, then
        // waits for decompressInProgress to clear. It returns the CSV lines, or an empty array
        // when no CSV was written.
        string[] Decompress(string file, string type)
        {
            Drive.Field<TextBlock>(window, "selectedBinFile").Text = file;
            Drive.Field<TextBlock>(window, "selectedOutputFolder").Text = folder;
            Drive.Field<ComboBox>(window, "compressionType").SelectedItem = type;
            var button = Drive.Field<Button>(window, "decompress");
            Drive.Until(() => button.IsEnabled);
            Drive.Click(button);
            Drive.Until(() => !Decompressor.decompressInProgress);
            return File.Exists(file + ".csv") ? File.ReadAllLines(file + ".csv") : [];
        }
        try
        {
            // A missing input writes no CSV. The next call still producing output shows the thread
            // survived and took the next job.
            Assert.Empty(Decompress(Path.Combine(folder, "missing.bin"), "CB08"));
            string[] lines = Decompress(bin, "CB08");
            Assert.True(lines.Length > 1);
            // Every line, header included, must split into exactly 16 comma-separated fields. A
            // decimal comma inside a value would add a field.
            Assert.All(lines, l => Assert.Equal(16, l.Split(',').Length));
            // Index 1 is the first record after the header. Its last four columns come from the
            // tag byte's bits, with the push bit set.
            Assert.EndsWith(",0,1,0,0", Decompress(bin + ".push", "CB08")[1]);
            Assert.Equal(new[] { "x,y,z,batt", "64,64,64,7.23" }, Decompress(bin + ".pb02", "PB02").Take(2));
        }
        finally
        {
            window.Close();
            // Setting DecompressReset lets the decompressor thread finish so that Join returns.
            // Resetting the event afterwards leaves it clear for any later start.
            Decompressor.DecompressReset.Set(); thread.Join(); Decompressor.DecompressReset.Reset();
        }
    }

    [AvaloniaFact]
    public void TestToolsCreateShowFindAndDeleteSessionRows()
    {
        var window = Open();
        var tools = TabOf(window, "Test Tools");
        // Counts rows in the session table whose band_id is the test band, so rows left by other
        // tests do not count.
        int CountRows() => DatabaseQueries.GetSessionDataTable().Rows.Cast<System.Data.DataRow>().Count(r => (string)r["band_id"] == "1000012305");
        // Fills the band serial and user ID, waits until Create Session enables, then clicks it.
        void Create()
        {
            Drive.Field<TextBox>(window, "bandSerialBox").Text = "1000012305";
            Drive.Field<TextBox>(window, "userIdBox").Text = "U-77";
            Drive.Until(() => Drive.Button(tools, "Create Session").IsEnabled, 3);
            Drive.Click(tools, "Create Session");
        }
        // Enters the band ID in the delete field and waits until Delete Row enables. Both
        // Duplicate Search and Delete Row act on this field.
        void Key() { Drive.Field<TextBox>(window, "deleteRowText").Text = "1000012305"; Drive.Until(() => Drive.Button(tools, "Delete Row").IsEnabled, 3); }
        try
        {
            Create();
            Assert.Equal(1, CountRows());
            // Creating a session also adds exactly one active-band row for the band, and that row
            // carries the user ID entered.
            var row = DatabaseQueries.UpdateActiveBandTable().Rows.Cast<System.Data.DataRow>().Single(r => (string)r["band_id"] == "1000012305");
            Assert.Equal("U-77", row["user_id"]);

            int mark = Drive.Mark();
            Drive.Click(tools, "Show database");
            // Show database opens a new window. Skipping the windows counted at Mark picks out the
            // one opened by this click.
            var database = HeadlessApp.Opened.Skip(mark).OfType<DatabaseWindow>().Single();
            var grid = database.GetLogicalDescendants().OfType<DataGrid>().Single();
            Assert.Contains(Rows(grid), r => r.Contains("1000012305") && r.Contains("U-77"));
            database.Close();

            Key();
            // With the ID keyed in, Duplicate Search removes that band's session rows, so the
            // count falls from 1 to 0.
            Drive.Click(tools, "Duplicate Search");
            Assert.Equal(0, CountRows());

            // The session is created again so that Delete Row has a row to remove.
            Create();
            Key();
            Drive.Click(tools, "Delete Row");
            Assert.Equal(0, CountRows());
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void TestToolsLogTheTablesEmptyBlockedBandsAndTheDataFoldersAndImportNeedsAPool()
    {
        DatabaseQueries.BlockBand("1000099999", false);
        // One file goes into each of the posted, download and upload folders, so Clear Folder
        // Contents is checked in all three.
        string[] files = { Path.Combine(AppPaths.Posted, "old.bin"), Path.Combine(AppPaths.Download, "part.bin"), Path.Combine(AppPaths.Upload, "queued.bin") };
        foreach (string f in files) File.WriteAllText(f, "x");
        // An empty pool ID makes the MK3 import stop with its message instead of importing.
        Settings.Default.pool_ID = "";
        var window = Open();
        var tools = TabOf(window, "Test Tools");
        try
        {
            Drive.Click(tools, "Database To Log");
            string log = Path.Combine(AppPaths.Logs, "dock_log." + DateTime.Now.ToString("yyyy-MM-dd HH", CultureInfo.InvariantCulture) + ".log");
            // The logger keeps this hour's file open for writing, so it has to be opened with
            // FileShare.ReadWrite to read it.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Matches("blocked_bands data, [0-9]+, 1000099999, ", reader.ReadToEnd());

            Drive.Click(tools, "Delete blocked_bands");
            Assert.Empty(DatabaseQueries.UpdateBBTable().Rows);

            Drive.Click(tools, "Clear Folder Contents");
            // File.Exists is the predicate here: the check fails if any of the three files still
            // exists.
            Assert.DoesNotContain(files, File.Exists);

            int mark = Drive.Mark();
            Drive.Click(tools, "Import Bands Out (MK3)");
            Assert.Equal("This docking station has no pool ID yet.", Drive.Answer(mark, "OK"));
        }
        finally { window.Close(); }
    }

    /// <summary>MK4 band commands on the band picked in the peer list: the command goes into the
    /// HID command buffer with the band's address, for the dock thread to send.</summary>
    [AvaloniaTheory]
    [InlineData("MK4 Highlight", nameof(HIDCommands.HIGHLIGHT_BAND_COMMAND))]
    [InlineData("MK4 Boot", nameof(HIDCommands.BOOT_BAND_COMMAND))]
    [InlineData("MK4 Pressure Test", nameof(HIDCommands.PRESSURE_TEST_BAND_COMMAND))]
    [InlineData("MK4 Set ID", nameof(HIDCommands.SET_BAND_ID_COMMAND))]
    [InlineData("PB Stop", nameof(HIDCommands.GOTO_DOWNLOAD_MODE_COMMAND))]
    [InlineData("PB Off", nameof(HIDCommands.GOTO_SHIPPING_MODE_COMMAND))]
    public void Mk4BandCommandsGoToTheDockForTheChosenBand(string caption, string command)
    {
        // The dock is attached and no command is pending, so HIDCommandSet can only be set by this
        // click.
        MainForm.HIDAttachedState = true; MainForm.HIDCommandSet = false;
        // Drive.Bands fills the peer list with two bands. Drive.Band(9, 0x09) is built again
        // below, and it must give the same address for the comparison to hold.
        Drive.Bands(Drive.Band(4, 0x04), Drive.Band(9, 0x09));
        var window = Open();
        try
        {
            var peers = Drive.Field<ListBox>(window, "peerList");
            Assert.Equal(2, peers.ItemCount);
            // The second band is chosen rather than the first, so the test shows that the
            // selection, not a default, decides the address.
            peers.SelectedIndex = 1;

            Drive.Click(TabOf(window, "Test Tools"), caption);

            Assert.True(MainForm.HIDCommandSet);
            // Byte 8 of the message holds the command code. The constant is read by reflection
            // from its name, and both values are boxed, so Equal compares them by value.
            Assert.Equal(typeof(HIDCommands).GetField(command)!.GetValue(null), MainForm.HIDCommandMessage[8]);
            // Bytes 1 to 6 of the message hold the chosen band's six-byte address.
            Assert.Equal(Drive.Band(9, 0x09).peerAddress, MainForm.HIDCommandMessage.Skip(1).Take(6));
        }
        finally { window.Close(); Drive.Bands(); MainForm.HIDAttachedState = MainForm.HIDCommandSet = false; }
    }

    /// <summary>Dock-level, MK3 and mode buttons each raise the request the dock threads act on.</summary>
    [AvaloniaTheory]
    [InlineData("Dock DFU")]
    [InlineData("Dock Reset")]
    [InlineData("Dock Scan Reset")]
    [InlineData("MK4 Disconnect")]
    [InlineData("Idle")]
    [InlineData("Activate")]
    [InlineData("Data Ready")]
    [InlineData("Download")]
    [InlineData("Set Serial")]
    [InlineData("PB Test Mode (OFF)")]
    [InlineData("Band Test (OFF)")]
    public void DockAndMk3TestButtonsRaiseTheirRequests(string caption)
    {
        var s = Settings.Default;
        MainForm.HIDAttachedState = true;
        // Clears every flag any of these buttons could raise, so only the clicked button's request
        // is true afterwards.
        MainForm.HIDDockDFU = MainForm.HIDDockReset = MainForm.HIDDockScanReset = MainForm.PBModeOn = false;
        ComPort.dockReset = ComPort.dockScanReset = ComPort.mk4PeerDisconnect = ComPort.sendUserData = false;
        ComPort.idleBand = ComPort.activateBand = ComPort.dataReadyBand = ComPort.downloadBandID = 0;
        ParseBandStatus.personalBandTest = false; s.bandTest = false;
        var window = Open();
        var tools = TabOf(window, "Test Tools");
        // The MK3 buttons read band 6 from this box, and Download also reads P2 = 3.
        Drive.Field<TextBox>(window, "bandDockID").Text = "6";
        Drive.Field<TextBox>(window, "p2").Text = "3";
        // Maps each caption to the state it must leave behind. The default branch is "Band Test
        // (OFF)", which must set bandTest and save it to the settings file.
        Func<bool> raised = caption switch
        {
            "Dock DFU" => () => MainForm.HIDDockDFU,
            "Dock Reset" => () => MainForm.HIDDockReset && ComPort.dockReset,
            "Dock Scan Reset" => () => MainForm.HIDDockScanReset && ComPort.dockScanReset,
            "MK4 Disconnect" => () => ComPort.mk4PeerDisconnect,
            "Idle" => () => ComPort.idleBand == 6,
            "Activate" => () => ComPort.activateBand == 6,
            "Data Ready" => () => ComPort.dataReadyBand == 6,
            "Download" => () => ComPort.downloadBandID == 6 && ComPort.P2 == 3,
            "Set Serial" => () => ComPort.sendUserData && ComPort.activateBand == 6
                                  && System.Text.Encoding.ASCII.GetString(ComPort.laneDisplayInfo, 1, 8) == "S>&10000",
            "PB Test Mode (OFF)" => () => ParseBandStatus.personalBandTest && MainForm.PBModeOn,
            _ => () => s.bandTest && File.ReadAllText(AppPaths.SettingsFile).Contains("\"bandTest\": true"),
        };
        try
        {
            // The click handlers run on the UI thread before Click returns, so the check needs no
            // polling.
            Drive.Click(tools, caption);
            Assert.True(raised());
        }
        finally
        {
            window.Close();
            MainForm.HIDAttachedState = MainForm.HIDDockDFU = MainForm.HIDDockReset = MainForm.HIDDockScanReset = MainForm.PBModeOn = false;
            ComPort.dockReset = ComPort.dockScanReset = ComPort.mk4PeerDisconnect = ComPort.sendUserData = false;
            ParseBandStatus.personalBandTest = false;
            // Band test is switched off through BandTest.Set, the same path the button uses to
            // turn it on.
            if (s.bandTest) BandTest.Set(false);
        }
    }

    /// <summary>The tab shows the app's test code image.</summary>
    [AvaloniaFact]
    public void TestQrTabShowsTheTestCode()
    {
        var window = Open();
        var tab = TabOf(window, "Test QR Code");
        // The tab's only TextBlock contains the code's digits.
        Assert.Contains("123456789", tab.GetLogicalDescendants().OfType<TextBlock>().Single().Text);
        // Assert.Same passes only if Images.Get returns the same instance for a name on each call.
        Assert.Same(Images.Get("QR_Code_Test_124567891.png"), tab.GetLogicalDescendants().OfType<Image>().Single().Source);
        window.Close();
    }
}
