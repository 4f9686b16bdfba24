/*
 * The jobs of the app's main window, PIN window, setup window and its tool windows (history,
 * scheduler), each driven through the real window or its handler on the headless platform and
 * checked in the core: a command flag raised for the dock, a setting saved, a file written, the
 * exit the core raises. Drive holds the few ways a test reaches a window's controls.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BribeRo.App.Views;
using Newtonsoft.Json.Linq;
using windowsClubProject;
using windowsClubProject.ResxFiles;
using Xunit;
using Settings = windowsClubProject.Properties.Settings;

namespace BribeRo.Tests;

/// <summary>How the tests reach a window's controls and answer its dialogs.</summary>
static class Drive
{
    /// <summary>
    /// Adds private and static members to the public instance ones, so the tests can reach a
    /// window's private control fields and handlers by name.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// The overload is chosen by the runtime types of the arguments, so every argument must be
    /// non-null. With no arguments, the empty type array matches the parameterless method, as in
    /// Call(main, "DrawBands").
    /// </summary>
    public static object? Call(object owner, string name, params object[] args) =>
        owner.GetType().GetMethod(name, Any, args.Select(a => a.GetType()).ToArray())!.Invoke(owner, args);

    /// <summary>
    /// Reads a field by name and casts it to T. The tests use it to reach a window's named
    /// controls, such as "userInfoLabel" or the "bayLabels" array.
    /// </summary>
    public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Any)!.GetValue(owner)!;

    /// <summary>
    /// Takes the first logical descendant whose Content equals the caption. The static Equals means
    /// a button with non-string content never matches. If nothing matches, First throws and the
    /// test fails.
    /// </summary>
    public static T Button<T>(Control root, string caption) where T : Button =>
        (T)root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, caption));

    public static Button Button(Control root, string caption) => Button<Button>(root, caption);

    /// <summary>
    /// Finds a tab the same way, by comparing its Header with the given text.
    /// </summary>
    public static TabItem Tab(Control root, string header) =>
        root.GetLogicalDescendants().OfType<TabItem>().First(t => Equals(t.Header, header));

    /// <summary>A user's click: only an enabled button can be clicked.</summary>
    public static void Click(Button button)
    {
        // Raising ClickEvent directly would reach the handlers even on a disabled button, so this
        // check keeps the test to what a user could actually do.
        Assert.True(button.IsEnabled, "button " + button.Content + " is disabled");
        // Raises the routed Click event that the windows' click handlers listen for.
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // Runs any dispatcher work the handler queued, so its effect is in place before the test's
        // next assertion.
        Dispatcher.UIThread.RunJobs();
    }

    public static void Click(Control root, string caption) => Click(Button(root, caption));

    /// <summary>A left mouse press on a control that has no button (bay tiles, the logo, the STORE tab).</summary>
    public static void Press(Control control)
    {
        // Takes a fresh pointer id for each press so presses do not share pointer state. It is a
        // primary mouse pointer.
        var pointer = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true);
        // Marks the left button as pressed, for handlers that check which button was used.
        var properties = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        // The control is both the root and the source. The position is the default point, the
        // timestamp is zero and no keys are held.
        control.RaiseEvent(new PointerPressedEventArgs(control, pointer, control, default, 0, properties, KeyModifiers.None));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits until the condition holds (at most the given seconds), running the UI
    /// thread's work meanwhile when called on it.</summary>
    public static void Until(Func<bool> condition, double seconds = 15, string what = "the condition")
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // Pumps the dispatcher only when an application exists and the caller is on the UI
            // thread. Under AvaloniaFact the test itself runs there, so without this pump, work
            // posted to the UI thread by background tasks would never run while the loop waits.
            if (Avalonia.Application.Current != null && Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            // The condition is checked before the time limit, so a condition that comes true on
            // the last pass still counts as met.
            if (condition()) return;
            // Fails the test once the limit has passed. With the default of 15 seconds and 50 ms
            // sleeps, that is roughly 300 polls.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting until " + what);
            // Waits briefly between polls instead of spinning.
            Thread.Sleep(50);
        }
    }

    /// <summary>The message or question window opened after the given mark, once it is up.</summary>
    public static Window Dialog(int mark)
    {
        Window? dialog = null;
        // Skips the windows opened before the mark and takes the newest visible one that holds a
        // message text. The assignment inside the lambda hands the match out to the return below.
        Until(() => (dialog = HeadlessApp.Opened.Skip(mark).LastOrDefault(w => w.IsVisible && DialogText(w) != null)) != null);
        return dialog!;
    }

    /// <summary>
    /// Returns the first SelectableTextBlock text in the window's content. It gives null when the
    /// content is not a Control or holds no such block, which is how Dialog tells message windows
    /// from others.
    /// </summary>
    public static string? DialogText(Window w) =>
        (w.Content as Control)?.GetLogicalDescendants().OfType<SelectableTextBlock>().FirstOrDefault()?.Text;

    /// <summary>Answers the dialog opened after the mark and returns its text.</summary>
    public static string Answer(int mark, string button)
    {
        Window dialog = Dialog(mark);
        // Reads the text before the button is clicked, so it can be returned even after the answer
        // acts on the dialog.
        string text = DialogText(dialog)!;
        Click(dialog, button);
        return text;
    }

    /// <summary>
    /// Counts the windows opened so far. Take it before the action that opens a dialog, so Dialog
    /// and Answer ignore message windows left open by earlier steps or tests.
    /// </summary>
    public static int Mark() => HeadlessApp.Opened.Count;

    /// <summary>Runs a job that may end the app; true when the core raised Exiting. Exit tells every
    /// worker thread's gate to close; the gates are opened again so later tests can run the threads.</summary>
    public static bool Exits(Action job)
    {
        bool exited = false;
        Action onExit = () => exited = true;
        // Subscribes before the job runs, so an exit raised during the job or during its queued
        // work is seen.
        windowsClubProject.Application.Exiting += onExit;
        // Runs the jobs the action queued, because an exit may be raised from posted work rather
        // than from the action itself.
        try { job(); Dispatcher.UIThread.RunJobs(); }
        finally
        {
            // Unsubscribes in finally, even when the job throws, so later exits cannot set this
            // call's flag.
            windowsClubProject.Application.Exiting -= onExit;
            // Reopens the worker gates that Exit closed; without this, later tests could not run
            // those threads.
            ProgramLoops.ReopenAfterExit();
        }
        return exited;
    }

    /// <summary>Sends the web calls through a manual proxy on a local port where nothing listens, so
    /// a job that asks the web gets no answer and no outside host is reached; the proxy settings
    /// are put back when disposed.</summary>
    public static IDisposable Offline()
    {
        var s = Settings.Default;
        // Saves all six proxy values as one tuple so Undo can put them back in a single
        // assignment.
        var saved = (s.manualProxy, s.proxyServer, MainForm.proxyHost, MainForm.proxyPort, MainForm.proxyUsername, MainForm.proxyPassword);
        // Binding port 0 lets the operating system pick a free local port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        string port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString();
        // Stops listening at once, so the port is known but nothing answers on it.
        listener.Stop();
        (s.manualProxy, s.proxyServer, MainForm.proxyHost, MainForm.proxyPort, MainForm.proxyUsername, MainForm.proxyPassword) = (true, false, "127.0.0.1", port, "", "");
        // Restores the saved tuple when disposed. The tests hold the result with "using var", so
        // the restore runs at the end of the test even if an assertion fails.
        return new Undo(() =>
            (s.manualProxy, s.proxyServer, MainForm.proxyHost, MainForm.proxyPort, MainForm.proxyUsername, MainForm.proxyPassword) = saved);
    }

    /// <summary>
    /// Turns an action into an IDisposable so it can be used in a using declaration.
    /// </summary>
    sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>Upload/ as finished uploads leave it, whatever other tests left there: its swims in
    /// Posted/ and none counted as waiting.</summary>
    public static void UploadsFinished()
    {
        // Moves every file from Upload to Posted, overwriting a same-named file already there so
        // the move does not throw.
        foreach (string swim in Directory.GetFiles(AppPaths.Upload))
            File.Move(swim, Path.Combine(AppPaths.Posted, Path.GetFileName(swim)), true);
        // Sets the waiting count to zero to match the now empty folder. The PIN close test then
        // sees no pending transfers.
        Uploader.filesToUploadCount = 0;
    }

    /// <summary>Puts bands on the dock as the status parser leaves them: its own list and the copy the screen reads.</summary>
    public static void Bands(params BandData[] bands)
    {
        // Sets the parser's private static list by reflection. Each of the three targets gets its
        // own new list, so a change to one does not show in the others.
        typeof(ParseBandStatus).GetField("BSD", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new List<BandData>(bands));
        ParseBandStatus.publicBSD = new List<BandData>(bands);
        // Passes the list to the settings editor's display as well. Calling Bands() with no
        // arguments clears all three, which the finally blocks rely on.
        settingsEditor.UpdateBandDisplay(new List<BandData>(bands));
    }

    /// <summary>
    /// The first five address bytes are fixed and the last varies, so bands built here differ by
    /// address. The serial is 120 plus the id, so band 7 has serial 127, which the tile-click test
    /// expects on the clipboard. The battery is 10 above the threshold.
    /// </summary>
    public static BandData Band(short id, byte lastPeerByte) => new BandData
    {
        peerAddress = new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, lastPeerByte },
        bandID = id, serial = 120 + id, mode = 1, battery = Settings.Default.batteryThreshold + 10, power = 5
    };
}

/// <summary>
/// xUnit runs the classes in the "core" collection one at a time. They all change shared statics
/// such as Settings.Default and MainForm's flags.
/// </summary>
[Collection("core")]
public class MainWindowJobsTests
{
    [AvaloniaFact]
    public void BandTileClickShowsTheBandHighlightsItAndCopiesItsSerial()
    {
        var s = Settings.Default;
        // MK3 dock, ten-band layout and no band info label, which is the setup under which bay 0
        // shows band 7's id.
        s.dockLegacyMode = "MK3"; s.twentyBandMode = false; s.bandInfoLabel = false;
        // No HID dock attached and no bay highlighted, so the highlight seen later comes from the
        // press.
        MainForm.HIDAttachedState = false; ComPort.highlightBand = 0;
        BandData band = Drive.Band(7, 1);
        Drive.Bands(band);
        var main = new MainWindow();
        try
        {
            // Draws the bay tiles from the band list set by Drive.Bands.
            Drive.Call(main, "DrawBands");
            Assert.Equal("7", Drive.Field<TextBlock[]>(main, "bayTexts")[0].Text);

            // Presses the first bay's border, the same way a left click reaches it.
            Drive.Press(Drive.Field<Border[]>(main, "bayLabels")[0]);

            // The pressed bay, index 0 in the arrays, is recorded as highlight 1.
            Assert.Equal(1, ComPort.highlightBand);
            Assert.Equal(string.Format(GlobalStrings.DockedAndReadyText, 7, CommonFunctions.GetBatteryPercentage(band.battery)),
                Drive.Field<TextBlock>(main, "userInfoLabel").Text);
            // The clipboard is written asynchronously, so the test polls until it reads "127",
            // band 7's serial.
            Drive.Until(() => Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(main.Clipboard!).Result == band.serial.ToString());
        }
        finally { Drive.Bands(); ComPort.highlightBand = 0; s.dockLegacyMode = "MK4"; }
    }

    [AvaloniaFact]
    public void PoolLengthButtonMovesToTheNextLengthAndOverridesTheSchedule()
    {
        var s = Settings.Default;
        // Lengths of 25 and 50 are enabled and the third is disabled and zero, so from 25 the next
        // length can only be 50.
        s.poolLength1 = 25; s.poolLength2 = 50; s.poolLength3 = 0;
        s.poolLength1Enabled = s.poolLength2Enabled = true; s.poolLength3Enabled = false;
        // Metres, so the label shows "50" without a conversion.
        s.currentLength = 25; s.convertToYards = false;
        Scheduler.overrideSchedule = false;
        var main = new MainWindow();

        Drive.Click(Drive.Field<Button>(main, "lengthButton"));

        Assert.Equal(50, s.currentLength);
        // A manual length change is flagged as overriding the schedule.
        Assert.True(Scheduler.overrideSchedule);
        Assert.Contains("50", Drive.Field<TextBlock>(main, "lengthLabel").Text);
        Assert.StartsWith(GlobalStrings.PoolSizeUpdatedText, Drive.Field<TextBlock>(main, "userInfoLabel").Text);
        // Puts the shared state back for the later tests in the collection.
        s.currentLength = 25; Scheduler.overrideSchedule = false;
    }

    [AvaloniaFact]
    public void InfoButtonShowsVersionAndMachineAndAsksForAHealthPost()
    {
        // Cleared first, so the assertion below shows that the click itself raised the flag.
        ApiHealthPost.sendNewHealthPost = false;
        var main = new MainWindow();

        Drive.Click(Drive.Field<Button>(main, "infoButton"));

        string text = Drive.Field<TextBlock>(main, "userInfoLabel").Text!;
        Assert.Contains("Version " + Settings.Default.productVersion, text);
        Assert.Contains(Environment.MachineName, text);
        Assert.True(ApiHealthPost.sendNewHealthPost);
    }

    [AvaloniaFact]
    public void InternetButtonReportsEachServiceHost()
    {
        // The health checks go through a local port where nothing listens, so each host check
        // fails without reaching the web.
        using var offline = Drive.Offline();
        var main = new MainWindow();
        var label = Drive.Field<TextBlock>(main, "userInfoLabel");

        Drive.Click(Drive.Field<Button>(main, "internetButton"));
        // The label first shows the testing message; the results replace it once the checks end.
        Assert.StartsWith("Testing the connection", label.Text);

        // Allows up to 40 seconds, because every host check must fail before the report is
        // written.
        Drive.Until(() => label.Text!.Contains("api.melviza.com: "), 40);
        Assert.Contains("api.melviza.com: " + GlobalStrings.FailedText, label.Text);
        Assert.Contains("dock.melviza.com: " + GlobalStrings.FailedText, label.Text);
        // The report also carries the machine's MAC address.
        Assert.Contains(ApiHealthPost.GetMacAddress(), label.Text);
    }

    [AvaloniaFact]
    public void DockPowerButtonAsksTheAttachedDocksToReset()
    {
        // Only the first dock is attached, so only its reset flag should be raised.
        MainForm.HIDAttachedState = true; MainForm.HIDAttachedStateSlave = false;
        // All reset flags start cleared, so each true value below comes from the click.
        MainForm.HIDDockReset = MainForm.HIDDockResetSlave = ComPort.dockReset = false;
        var main = new MainWindow();
        try
        {
            Drive.Click(Drive.Field<Button>(main, "dockPowerButton"));

            Assert.True(MainForm.HIDDockReset);
            Assert.False(MainForm.HIDDockResetSlave);
            Assert.True(ComPort.dockReset);
        }
        finally { MainForm.HIDAttachedState = MainForm.HIDDockReset = ComPort.dockReset = false; }
    }

    /// <summary>The help button, the STORE tab and the operator logo open their pages in the
    /// desktop's browser, and the Logs tab opens the data folder, each through the desktop's own
    /// opener found on the PATH (here a script in the test's folder that notes what it was given).</summary>
    [AvaloniaTheory]
    [InlineData("help", "x-www-browser https://www.swimhelp.example/en/help")]
    [InlineData("store", "x-www-browser https://www.melviza.example/operator-login.xhtml")]
    [InlineData("logo", "x-www-browser https://pool.example/home")]
    [InlineData("data folder", "xdg-open {root}")]
    public void LinksAndTheDataFolderOpenOnTheDesktop(string control, string expected)
    {
        var s = Settings.Default;
        // With the web help page on, help opens the browser instead of showing the help card. The
        // pool home page gives the logo an address.
        s.helpWebpage = true; s.poolHomePage = "https://pool.example/home";
        string bin = Directory.CreateTempSubdirectory("bribero-opener-").FullName;
        string noted = Path.Combine(bin, "opened.txt");
        // Writes a script for each opener that appends its own name and first argument as one line
        // to opened.txt.
        foreach (string opener in new[] { "x-www-browser", "xdg-open" })
        {
            string script = Path.Combine(bin, opener);
            File.WriteAllText(script, "#!/bin/sh\necho \"$(basename \"$0\") $1\" >> '" + noted + "'\n");
            // Sets the owner's execute bit so the scripts can be run when found on the PATH.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        string? path = Environment.GetEnvironmentVariable("PATH");
        // Puts the scripts' folder first, so they are found before the system's own openers.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var main = new MainWindow();
            if (control == "help") Drive.Click(Drive.Field<Button>(main, "helpButton"));
            if (control == "logo") Drive.Press(Drive.Field<Image>(main, "operatorImage"));
            if (control == "store")
                Drive.Press(Drive.Field<Canvas>(main, "canvas").Children.OfType<Border>().First(b => Equals(ToolTip.GetTip(b), GlobalStrings.storeTabToolTip)));
            if (control == "data folder")
            {
                var settings = new SettingsWindow();
                // The settings window's data folder button is captioned with the root path plus a
                // separator.
                Drive.Click(settings, AppPaths.Root + Path.DirectorySeparatorChar);
                settings.Close();
            }

            // The opener runs as a separate process, so the test waits until a whole line, ending
            // in a newline, is written.
            Drive.Until(() => File.Exists(noted) && File.ReadAllText(noted).Contains('\n'));
            // Trim drops the trailing newline. For the data folder, {root} becomes the real root
            // path.
            Assert.Equal(expected.Replace("{root}", AppPaths.Root), File.ReadAllText(noted).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); s.helpWebpage = false; }
    }

    [AvaloniaFact]
    public void WithoutTheWebHelpPageHelpShowsTheCardAndStoreTheAddress()
    {
        // With the web help page off, help shows the picture card and the STORE tab shows its
        // address in a message.
        Settings.Default.helpWebpage = false;
        var main = new MainWindow();
        int mark = Drive.Mark();

        Drive.Click(Drive.Field<Button>(main, "helpButton"));
        Assert.True(Drive.Field<Image>(main, "helpPicture").IsVisible);

        Drive.Press(Drive.Field<Canvas>(main, "canvas").Children.OfType<Border>().First(b => Equals(ToolTip.GetTip(b), GlobalStrings.storeTabToolTip)));
        Assert.Equal(string.Format(GlobalStrings.storeVisitText, "https://www.melviza.example/operator-login.xhtml"), Drive.Answer(mark, "OK"));
    }

    [AvaloniaFact]
    public void HistoryListsRecentActivationsAndTheActiveWristbandsFileAndRefreshes()
    {
        Settings.Default.dockLegacyMode = "MK4";
        // The list is of the rows not posted yet; other tests' rows (an MK3 band id, which the
        // MK4 list cannot read, among them) are posted first.
        WebApiJobsTests.EarlierSwipesPosted();
        // Writes an unposted swipe for band 12 with user "U-HISTORY".
        DatabaseQueries.WriteSwipeToDatabase("Band Activated OK", 0, 12, "AA-BB-CC-DD-EE-12", 3, "U-HISTORY", true, "2026/01/02 03:04:05", 2);
        // One active wristband: card "222S4071" at dock number 5.
        File.WriteAllText(Path.Combine(AppPaths.Root, "active_wristbands.json"),
            "[{\"userCardId\":\"222S4071\",\"bandDockNumber\":5,\"swipeDateUtc\":\"2026-01-02T03:04:05Z\"}]");
        var history = new HistoryWindow();
        history.Show();

        var rows = (List<string[]>)Drive.Field<DataGrid>(history, "grid").ItemsSource!;
        // A row from the database shows its band id marked "(Recent)".
        Assert.Contains(rows, r => r[0] == "12 (Recent)" && r[1] == "U-HISTORY");
        // The wristband file's row shows dock 5, and the card id 222S4071 appears as 4071.
        Assert.Contains(rows, r => r[0] == "5" && r[1] == "4071");
        Assert.StartsWith("This data was last updated at", Drive.Field<TextBlock>(history, "lastUpdated").Text);

        // Set here so the assertion below shows that Refresh clears it.
        ApiActiveWristband.activeWristbandAPIDataReady = true;
        Drive.Click(history, "Refresh");
        Assert.False(ApiActiveWristband.activeWristbandAPIDataReady);

        string? shown = null;
        // Records the text the window asks the main window to show, so the Close handler's request
        // can be checked.
        Action<string, int> onInfo = (text, _) => shown = text;
        MainForm.InfoLabelRequested += onInfo;
        Drive.Click(history, "Close");
        MainForm.InfoLabelRequested -= onInfo;
        Assert.Equal(GlobalStrings.PleaseSwipeCardText, shown);
        Assert.False(history.IsVisible);
    }

    /// <summary>Closing while swims are still being moved asks first: No keeps the app, Yes ends it.</summary>
    [AvaloniaFact]
    public void ClosingWithPendingTransfersAsksBeforeTheAppEnds()
    {
        // One waiting file makes closing ask first.
        Uploader.filesToUploadCount = 1;
        var main = new MainWindow();
        try
        {
            // No is answered first, so the same window is still open for the Yes pass.
            foreach (string answer in new[] { "No", "Yes" })
            {
                int mark = Drive.Mark();
                // Builds the event arguments through reflection, including the non-public
                // constructor, with the reason WindowClosing and the programmatic flag false.
                var closing = (WindowClosingEventArgs)Activator.CreateInstance(typeof(WindowClosingEventArgs),
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new object[] { WindowCloseReason.WindowClosing, false }, null)!;
                bool exited = Drive.Exits(() =>
                {
                    // Calls the protected OnClosing, which the window's close handling overrides.
                    typeof(Window).GetMethod("OnClosing", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(main, new object[] { closing });
                    // The close is cancelled before the question is answered; the answer alone
                    // decides whether the app ends.
                    Assert.True(closing.Cancel);
                    Assert.StartsWith("There are swims currently downloading", Drive.Answer(mark, answer));
                });
                // The app ends only for Yes.
                Assert.Equal(answer == "Yes", exited);
            }
        }
        finally { Uploader.filesToUploadCount = 0; }
    }
}

[Collection("core")]
public class PinAndSetupWindowTests
{
    /// <summary>The PIN rule: with no dock on a COM port, the pool ID written twice.</summary>
    [AvaloniaTheory]
    [InlineData("43214321", true)]
    [InlineData("4321", false)]
    public void PinOpensSettingsOnlyWhenTheRuleAcceptsIt(string pin, bool opens)
    {
        // Pool ID 4321 with no COM port dock, so only "43214321" passes the PIN rule.
        Settings.Default.pool_ID = "4321"; ComPort.portOpen = false;
        bool opened = false;
        // The callback records whether the PIN opened settings.
        var window = new PinWindow(() => opened = true);
        window.Show();
        int mark = Drive.Mark();
        // The PIN window has a single text box, and the PIN is typed into it.
        window.GetLogicalDescendants().OfType<TextBox>().Single().Text = pin;

        Drive.Click(window, "Ok");

        Assert.Equal(opens, opened);
        // The window closes whether or not the PIN is accepted.
        Assert.False(window.IsVisible);
        // A wrong PIN shows the wrong-PIN message, which is answered here.
        if (!opens) Assert.Equal(GlobalStrings.wrongPinText, Drive.Answer(mark, "OK"));
    }

    [AvaloniaFact]
    public void PinWindowCloseClubMelvizaEndsTheAppAfterYes()
    {
        // Clears any waiting uploads so closing asks only the plain close question, not the
        // pending-transfer one.
        Drive.UploadsFinished();
        Assert.False(MainForm.HasPendingTransfers);
        var window = new PinWindow(() => { });
        window.Show();
        int mark = Drive.Mark();

        bool exited = Drive.Exits(() =>
        {
            Drive.Click(window, "Close Club MELVIZA");
            Assert.StartsWith("Close Club MELVIZA?", Drive.Answer(mark, "Yes"));
        });

        Assert.True(exited);
        // Closes the PIN window afterwards, since the test clicked through it by hand.
        window.Close();
    }

    static SetupWindow OpenSetup()
    {
        var s = Settings.Default;
        // Pool ID and token "0" stand for an unregistered app. MK4 is the starting dock version.
        s.pool_ID = "0"; s.access_Token = "0"; s.dockLegacyMode = "MK4";
        var setup = new SetupWindow();
        setup.Show();
        return setup;
    }

    static void CloseSetup(SetupWindow setup)
    {
        // Marks the window registered before closing it, so the close does not end the app the way
        // an unregistered close does.
        typeof(SetupWindow).GetField("registered", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(setup, true);
        setup.Close();
    }

    /// <summary>The web API refuses the licence key (or gives no answer): the app stays locked.</summary>
    [AvaloniaFact]
    public void RegistrationThatIsRefusedLeavesTheAppLocked()
    {
        // Dock attached, with an address, and a passed internet test with no result pending;
        // Register is enabled only with these in place.
        MainForm.HIDAttachedState = true;
        DockStatus.dockPeerAddress = new byte[] { 1, 2, 3, 4, 5, 6 };
        InternetTest.internetResult = true; InternetTest.waitingForResult = false;
        // The licence check goes to a port where nothing listens, so it gets no answer.
        using var offline = Drive.Offline();
        var setup = OpenSetup();
        try
        {
            int mark = Drive.Mark();
            Drive.Field<TextBox>(setup, "licenceKeyBox").Text = "ABC123";
            var register = Drive.Field<Button>(setup, "saveButton");
            // Waits up to 3 seconds for the window's timer to enable Register.
            Drive.Until(() => register.IsEnabled, 3);

            Drive.Click(register);
            // The timer's next tick must not enable Register while the first registration runs.
            Drive.Dialog(mark); Thread.Sleep(1500); Dispatcher.UIThread.RunJobs();
            // Register stays disabled while the first registration is still running.
            Assert.False(register.IsEnabled);

            Assert.StartsWith("Unable to validate licence key", Drive.Answer(mark, "OK"));
            // The refusal leaves the app needing registration, with the pool ID and the saved
            // token still "0" and the setup window still open.
            Assert.True(MainForm.NeedsRegistration);
            Assert.Equal("0", Settings.Default.pool_ID);
            Assert.Contains("\"access_Token\": \"0\"", File.ReadAllText(AppPaths.SettingsFile));
            Assert.True(setup.IsVisible);
        }
        finally
        {
            // Marks setup registered and closes it, then resets the shared dock and internet
            // state.
            CloseSetup(setup);
            MainForm.HIDAttachedState = false; InternetTest.internetResult = false;
            DockStatus.dockPeerAddress = new byte[6];
        }
    }

    [AvaloniaFact]
    public void SetupSavesTheVersionAtOnceAndTheProxyOnUpdate()
    {
        using var offline = Drive.Offline();
        var setup = OpenSetup();
        try
        {
            // Choosing the MK3 version is saved at once, both in the settings and in the settings
            // file.
            Drive.Field<RadioButton>(setup, "mk3").IsChecked = true;
            Assert.Equal("MK3", Settings.Default.dockLegacyMode);
            Assert.Contains("\"dockLegacyMode\": \"MK3\"", File.ReadAllText(AppPaths.SettingsFile));

            // The proxy fields take effect only when Update is clicked.
            Drive.Field<RadioButton>(setup, "manualProxy").IsChecked = true;
            Drive.Field<TextBox>(setup, "proxyHost").Text = "127.0.0.1";
            Drive.Field<TextBox>(setup, "proxyPort").Text = "3128";
            Drive.Click(setup, "Update");

            Assert.True(Settings.Default.manualProxy);
            Assert.Equal(("127.0.0.1", "3128"), (MainForm.proxyHost, MainForm.proxyPort));
            // Update also starts a new internet test.
            Assert.True(InternetTest.waitingForResult);
            Assert.Contains("\"manualProxy\": true", File.ReadAllText(AppPaths.SettingsFile));
        }
        finally
        {
            CloseSetup(setup);
            Settings.Default.dockLegacyMode = "MK4";
            InternetTest.waitingForResult = false;
        }
    }

    [AvaloniaTheory]
    [InlineData("Cancel")]
    [InlineData("window close")]
    public void LeavingSetupUnregisteredEndsTheApp(string how)
    {
        var setup = OpenSetup();
        bool exited = Drive.Exits(() =>
        {
            // Cancel and a plain window close are each checked as a way of leaving setup.
            if (how == "Cancel") Drive.Click(setup, "Cancel"); else setup.Close();
        });
        Assert.True(exited);
        Assert.True(MainForm.NeedsRegistration);
        // Hides the window without raising a second exit.
        CloseSetup(setup);
    }
}

[Collection("core")]
public class SchedulerWindowTests
{
    [AvaloniaFact]
    public void ScheduleSavedForTodayIsFollowedByTheSchedulerThread()
    {
        var s = Settings.Default;
        // Deletes the saved week so the window opens without sessions.
        string file = Path.Combine(AppPaths.Root, "week_schedule.json");
        File.Delete(file);
        s.poolLength1 = 25; s.currentLength = 25;
        var window = new SchedulerWindow();
        window.Show();
        // Today's full day name, such as "Monday"; its tab header is the first three letters,
        // "Mon".
        string today = DateTime.Now.DayOfWeek.ToString();

        // Clear empties every day, so only the session added here remains.
        Drive.Click(window, "Clear");
        var tab = Drive.Tab(window, today[..3]);
        Drive.Click(Drive.Button((Control)tab.Content!, "Add session"));
        // The new session is the tab grid's only row, and its pool size is set directly on it.
        var row = ((IEnumerable<SessionRow>)tab.GetLogicalDescendants().OfType<DataGrid>().Single().ItemsSource!).Single();
        row.Size = "50";
        window.GetLogicalDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Enable Scheduler")).IsChecked = true;
        // Set here so the assertion below shows that Save clears the override.
        Scheduler.overrideSchedule = true;
        Drive.Click(window, "Save");

        Assert.False(window.IsVisible);
        Assert.True(s.enableScheduler);
        Assert.False(Scheduler.overrideSchedule);
        var saved = JObject.Parse(File.ReadAllText(file));
        // The saved JSON holds each day's sessions under the full day name; today's first session
        // carries the pool size "50".
        Assert.Equal("50", (string?)saved[today]![0]!["Pool Size"]);
        // Tomorrow stays empty because Clear removed every day's sessions.
        Assert.Empty(saved[DateTime.Now.AddDays(1).DayOfWeek.ToString()]!);

        // A background thread does not keep the test process alive if it fails to stop.
        var thread = new Thread(Scheduler.SchedulerThread) { IsBackground = true };
        thread.Start();
        // The scheduler thread applies today's session, changing the current length from 25 to 50.
        try { Drive.Until(() => s.currentLength == 50, 10); }
        finally
        {
            // Signals the reset event to stop the thread, waits for it, then resets the event so a
            // later scheduler thread starts unsignalled.
            Scheduler.SchedulerReset.Set(); thread.Join(); Scheduler.SchedulerReset.Reset();
            // Turns the scheduler off, restores the length and saves, so later tests start from
            // the usual settings.
            s.enableScheduler = false; s.currentLength = 25; s.Save();
        }
    }
}

