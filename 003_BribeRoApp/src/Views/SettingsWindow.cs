/*
 * Builds a tabbed settings window whose controls start from the shared settings object `s` and
 * from static dock, reader and proxy state when the window is constructed. Each tab builder
 * creates its controls, stores them in fields, wires their enable rules and returns a laid-out
 * column. The Save button later reads those same fields back into the settings. When the window
 * opens it fills the peer list and blocked-band grid, labels the readers and starts a one-second
 * timer that refreshes the dock readouts until the window closes. Dock and band test buttons act
 * by setting static request flags or calling command helpers rather than talking to hardware here.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using windowsClubProject;

namespace BribeRo.App.Views
{
    /// <summary>Tabbed settings, diagnostics and test tools.</summary>
    public sealed partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared default settings instance: every tab reads its starting values from it, and Save
        /// writes back into the same object before persisting it.
        /// </summary>
        private readonly windowsClubProject.Properties.Settings s = windowsClubProject.Properties.Settings.Default;
        /// <summary>
        /// Drives TimerTick once a second. It is started only from the Opened handler, after every
        /// tab has created the controls TimerTick touches, and it is stopped on Closed.
        /// </summary>
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Editable controls are assigned by the tab builders, not here; null! only silences
        /// nullability warnings, so any member reading them must run after the constructor has
        /// built the tabs.
        /// </summary>
        private TextBox poolID = null!, accessToken = null!, poolName = null!, size1 = null!, size2 = null!, size3 = null!,
                        prefix1 = null!, prefix2 = null!, prefix3 = null!, postfix = null!, cardMax = null!, cardMin = null!,
                        regex = null!, logoUrl = null!, homePage = null!, expiry = null!, xApiKey = null!, supportEmail = null!, supportPhone = null!;
        private CheckBox messageBoxEnable = null!, nonMelvizaCards = null!, stripPrefix = null!, stripPostfix = null!, removeZeros = null!;
        private CheckBox helpWebpage = null!, showMinimise = null!, twentyBand = null!, newUser = null!, enableSlave = null!, yards = null!, gyro = null!, mi = null!, maximise = null!, kiosk = null!;
        private ComboBox dockMode = null!, paymentType = null!, uiLanguage = null!;

        private TextBox dutySetting = null!, dutySettingSlave = null!, setDockSerial = null!;
        private CheckBox showBandInfo = null!, activateFilter = null!, bareBones = null!;
        private ComboBox downloadChannel = null!, commsChannel = null!, dockNumber = null!;
        /// <summary>
        /// These display controls are readonly, so C# only lets them be assigned in the
        /// constructor; the tab builders then only place them in layouts.
        /// </summary>
        private readonly TextBlock dockData, dockDataSlave, hidError;

        private RadioButton noProxy = null!, autoProxy = null!, manualProxy = null!;
        private TextBox proxyHost = null!, proxyPort = null!, proxyUser = null!, proxyPassword = null!;

        private CheckBox useReader1 = null!, useReader2 = null!;
        private ComboBox reader1Port = null!, reader2Port = null!;
        private readonly TextBlock reader1Label, reader1Status, reader2Label, reader2Status;
        /// <summary>
        /// Reader ports last saved or picked with an Update button; the reader labels show them,
        /// and Save falls back to them when a port combo has no selection.
        /// </summary>
        private string readerPort, readerPortTwo;

        private readonly DataGrid bbGrid;
        private TextBox blockedBandText = null!;
        private CheckBox inWarranty = null!, useWristbandApi = null!;
        private Button addBlockedBand = null!;

        private NumericUpDown logDay = null!, logDayWithTime = null!, logHour = null!;

        private readonly TextBlock selectedBinFile, selectedOutputFolder;
        private ComboBox compressionType = null!;
        private Button decompress = null!;

        private TextBox bandDockID = null!, p1 = null!, p2 = null!, bandSerial = null!, bandDockIDNew = null!, p2Count = null!, setBandID = null!, setBandUsage = null!;
        private TextBox deleteRowText = null!, bandSerialBox = null!, userIdBox = null!;
        private DatePicker sessionDate = null!;
        private TimePicker sessionTime = null!;
        private readonly ListBox peerList;
        private Button pbTestMode = null!;
        private readonly TextBlock pbModeLabel;

        /// <summary>
        /// Creates the readonly display controls first, because the tab builders place them into
        /// layouts. It then builds every tab eagerly, so all field controls exist before Opened,
        /// the timer or Save can use them.
        /// </summary>
        public SettingsWindow()
        {
            // The comma-separated list lets each system use its first installed monospace face,
            // keeping the padded readout columns written by TimerTick aligned.
            dockData = new TextBlock { FontFamily = new FontFamily("Consolas, Ubuntu Mono, DejaVu Sans Mono, monospace") };
            dockDataSlave = new TextBlock { FontFamily = new FontFamily("Consolas, Ubuntu Mono, DejaVu Sans Mono, monospace") };
            hidError = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
            reader1Label = new TextBlock(); reader1Status = new TextBlock();
            reader2Label = new TextBlock(); reader2Status = new TextBlock();
            bbGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, Height = 380 };
            selectedBinFile = new TextBlock { Text = "No file selected" };
            selectedOutputFolder = new TextBlock { Text = "No folder selected" };
            peerList = new ListBox { Height = 160, Width = 330, FontFamily = new FontFamily("monospace"), FontSize = 13 };
            pbModeLabel = new TextBlock { Text = "PB Mode = Off" };

            Title = "Settings Editor";
            Icon = Images.Icon();
            Width = 900; Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Starting values for the reader port fallbacks; the reader Update buttons replace
            // them.
            readerPort = s.comPortReader;
            readerPortTwo = s.comPortReaderTwo;

            var tabs = new TabControl();
            // Every tab is built here, in this order, during construction. DockTab must run before
            // TestToolsTab, which lays out the bareBones checkbox that DockTab creates.
            tabs.Items.Add(new TabItem { Header = "Pool Settings", Content = Ui.Scroll(PoolTab()) });
            tabs.Items.Add(new TabItem { Header = "Dock Settings", Content = Ui.Scroll(DockTab()) });
            tabs.Items.Add(new TabItem { Header = "Network Settings", Content = Ui.Scroll(NetworkTab()) });
            tabs.Items.Add(new TabItem { Header = "Reader Settings", Content = Ui.Scroll(ReaderTab()) });
            tabs.Items.Add(new TabItem { Header = "Blocked Bands", Content = Ui.Scroll(BlockedBandsTab()) });
            tabs.Items.Add(new TabItem { Header = "Logs", Content = Ui.Scroll(LogsTab()) });
            tabs.Items.Add(new TabItem { Header = "Data Tools", Content = Ui.Scroll(DataToolsTab()) });
            tabs.Items.Add(new TabItem { Header = "Band Firmware", Content = Ui.Scroll(new BandFirmwareTab(this).Content) });
            tabs.Items.Add(new TabItem { Header = "Test Tools", Content = Ui.Scroll(TestToolsTab()) });
            tabs.Items.Add(new TabItem { Header = "Test QR Code", Content = Ui.Scroll(Ui.Column(
                new TextBlock { Text = "This is a test QR code with the ID 123456789. Scan it at the docking station's reader to activate a wristband when testing, without a member's card.", TextWrapping = TextWrapping.Wrap, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left },
                new Image { Source = Images.Get("QR_Code_Test_124567891.png"), Width = 220, Height = 220, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left })) });

            // Save catches its own exceptions and reports them in a dialog, so its Task is not
            // awaited here; it closes the window only when every value was stored.
            var save = Ui.Button("Save", () => Save(), 90);
            var cancel = Ui.Button("Cancel", Close, 90);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10),
                Children = { cancel, save }
            };
            var root = new DockPanel();
            // The button bar is docked to the bottom before the tabs are added, so the tabs, added
            // last, fill the rest of the DockPanel.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(tabs);
            Content = root;

            timer.Tick += (_, _) => Ui.Safe(TimerTick);
            // On open, the peer list, blocked-band grid and reader labels are filled once.
            // TimerTick then runs straight away so the dock readouts aren't blank for the first
            // second, and only after that does the timer take over.
            Opened += (_, _) => { FillPeerList(); UpdateBlockedBandsGrid(); ReaderLabelsUpdate(); TimerTick(); timer.Start(); };
            // Stopping here keeps the timer from updating controls of a closed window.
            Closed += (_, _) => timer.Stop();
        }

        // ---- tabs ----

        private Control PoolTab()
        {
            // Each control starts from the stored setting. Numbers and the expiry date are turned
            // into text here and parsed back in Save, so they must stay in the formats Save
            // expects, with the expiry as yyyy-MM-dd.
            poolID = Ui.Text(s.pool_ID, 220); accessToken = Ui.Text(s.access_Token, 360); poolName = Ui.Text(s.poolName, 360);
            size1 = Ui.Text(s.poolLength1.ToString(), 70); size2 = Ui.Text(s.poolLength2.ToString(), 70); size3 = Ui.Text(s.poolLength3.ToString(), 70);
            prefix1 = Ui.Text(s.card_Prefix, 60); prefix2 = Ui.Text(s.card_Prefix_2, 60); prefix3 = Ui.Text(s.card_Prefix_3, 60);
            postfix = Ui.Text(s.card_Postfix, 60); cardMax = Ui.Text(s.card_Max_Length, 60); cardMin = Ui.Text(s.card_Min_Length, 60);
            regex = Ui.Text(s.cardRegex, 360); logoUrl = Ui.Text(s.operatorLogoURL, 520); homePage = Ui.Text(s.poolHomePage, 520);
            expiry = Ui.Text(s.serviceExpiryDate.ToString("yyyy-MM-dd"), 120); xApiKey = Ui.Text(s.xAPIKey, 420);
            supportEmail = Ui.Text(s.supportEmail, 260); supportPhone = Ui.Text(s.supportPhoneNo, 260);

            messageBoxEnable = Ui.Check("Enable Message Box", s.messageAreaEnabled);
            nonMelvizaCards = Ui.Check("Allow non-MELVIZA Cards", s.allowNonMelvizaCards);
            stripPrefix = Ui.Check("Strip Prefix", s.strip_Prefix);
            stripPostfix = Ui.Check("Strip Postfix", s.strip_Postfix);
            removeZeros = Ui.Check("Remove Zeros", s.remove_Zeros);
            helpWebpage = Ui.Check("Use Website Help Page", s.helpWebpage);
            ToolTip.SetTip(helpWebpage, "On: the help button, Store tab and pool logo open the web browser. Off: no browser; help shows the help card, the Store tab shows where to order, the pool logo does nothing.");
            showMinimise = Ui.Check("Show Minimise Button", s.minimiseMain);
            ToolTip.SetTip(showMinimise, "Windows only. Ubuntu always shows its own minimise button: use Full Screen (Kiosk) instead.");
            twentyBand = Ui.Check("20 Band Mode", s.twentyBandMode);
            newUser = Ui.Check("New User Prompt", s.newUserReminder);
            enableSlave = Ui.Check("Enable Slave", s.enableSlave);
            yards = Ui.Check("Convert m to yd", s.convertToYards);
            gyro = Ui.Check("Enable Gyro", s.enableGyro);
            mi = Ui.Check("Enable MI", s.enableMI);
            maximise = Ui.Check("Maximise", s.maximiseMain);
            // Kiosk mode is offered only on non-Windows systems. On Windows the box is forced
            // unticked and disabled, and Save leaves the stored kioskMode untouched because it
            // writes it only while the box is enabled.
            bool ubuntu = !OperatingSystem.IsWindows();
            kiosk = Ui.Check("Full Screen (Kiosk)", ubuntu && s.kioskMode);
            kiosk.IsEnabled = ubuntu;
            // A disabled control shows no tooltip by default; without this, the Windows
            // explanation would never appear.
            ToolTip.SetShowOnDisabled(kiosk, true);
            ToolTip.SetTip(kiosk, ubuntu
                ? "Full screen with no title bar, so the app can't be minimised, moved or closed with the mouse. For dedicated pool PCs."
                : "Ubuntu only. On Windows, use 42Gears SureLock for a locked-down screen.");

            // The legacy type is stored as the chosen text itself, MK3 or MK4.
            dockMode = Ui.Combo(new[] { "MK3", "MK4" }, s.dockLegacyMode, 100);
            // The combo lists display names, while the setting holds a code. NameOf maps the saved
            // code to its name here, and Save maps the chosen name back to a code.
            uiLanguage = Ui.Combo(windowsClubProject.Platform.UiLanguage.Choices.Select(c => c.Name), windowsClubProject.Platform.UiLanguage.NameOf(s.uiLanguage), 260);
            ToolTip.SetTip(uiLanguage, "The language of the app's text. Automatic follows the PC (on Ubuntu, its locale). "
                                       + "The swipe messages change straight away; the rest after the app restarts.");
            paymentType = Ui.Combo(new[] { "purchase_order", "direct_debit", "recurring_invoice" }, s.paymentType, 180);
            expiry.IsEnabled = s.paymentType != "direct_debit"; // the expiry date only applies to account payment types
            // Keeps the direct-debit rule live as the payment type changes; Save still parses the
            // expiry text whether or not the box is enabled.
            paymentType.SelectionChanged += (_, _) => { expiry.IsEnabled = Ui.ComboText(paymentType) != "direct_debit"; };

            // Field rows share a 170-wide label column, so the inputs line up down the tab.
            return Ui.Column(
                Ui.Field("Pool ID", poolID, 170),
                Ui.Field("Access Token", Hidden(accessToken), 170),
                Ui.Field("Docking Station Sign-in", DockSignIn(), 170),
                Ui.Field("Pool Name", poolName, 170),
                Ui.Field("Legacy Type", dockMode, 170),
                Ui.Field("Language", uiLanguage, 170),
                Ui.Row(Ui.Label("Pool Size", 170), Ui.Label("Size 1 (m)", double.NaN), size1, Ui.Label("Size 2 (m)", double.NaN), size2, Ui.Label("Size 3 (m)", double.NaN), size3),
                Ui.Row(Ui.Label("", 170), yards, Ui.Label("1 m =  1.0936132983 yd", double.NaN)),
                Ui.Row(Ui.Label("Prefix", 170), prefix1, prefix2, prefix3, stripPrefix),
                Ui.Row(Ui.Label("Postfix", 170), postfix, stripPostfix, removeZeros),
                Ui.Row(Ui.Label("Card ID Max Length", 170), cardMax, Ui.Label("NOTE: Leave blank if not implemented", double.NaN)),
                Ui.Row(Ui.Label("Card ID Min Length", 170), cardMin, Ui.Label("NOTE: Leave blank if not implemented", double.NaN)),
                Ui.Field("Regex", regex, 170),
                Ui.Row(Ui.Label("Operator Logo URL", 170), logoUrl, Ui.Button("Refresh Logo", () => Task.Run(() => CommonFunctions.updateLogoImage(true)), double.NaN)),
                Ui.Field("Pool Home Page URL", homePage, 170),
                Ui.Row(Ui.Label("Payment Type", 170), paymentType, Ui.Label("Expiry Date yyyy-MM-dd", double.NaN), expiry),
                Ui.Field("x-api-key", Hidden(xApiKey), 170),
                Ui.Field("Support Email", supportEmail, 170),
                Ui.Field("Support Phone Number", supportPhone, 170),
                Ui.Row(messageBoxEnable, nonMelvizaCards, helpWebpage),
                Ui.Row(showMinimise, maximise, kiosk, twentyBand, newUser),
                Ui.Row(enableSlave, gyro, mi),
                Ui.Row(Ui.ButtonAsync("Update Pool Settings", UpdatePoolSettingsFromServer, double.NaN),
                       Ui.Button("Scheduler", () => new SchedulerWindow().Show(this), double.NaN),
                       Ui.ButtonAsync("Close Club MELVIZA", () => Dialogs.ConfirmAndCloseApp(this), double.NaN)));
        }

        /// <summary>
        /// Returns a sign-in button beside a status line that reads the dock token state before and
        /// after each attempt.
        /// </summary>
        private Control DockSignIn()
        {
            // Wrapped and width-capped, so long result messages don't widen the row.
            var status = new TextBlock { Text = windowsClubProject.Platform.DockAuth.StatusText(), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
            // Declared before it is assigned, so the click handler can refer to its own button to
            // disable it and change its caption.
            Button signIn = null!;
            signIn = Ui.ButtonAsync(windowsClubProject.Platform.DockAuth.HasToken ? "Sign in again" : "Sign in", async () =>
            {
                // The button stays disabled for the whole await, so a second click can't start
                // another browser sign-in in parallel; it is re-enabled after the result is shown.
                signIn.IsEnabled = false;
                status.Text = windowsClubProject.Platform.DockAuth.StatusText();
                windowsClubProject.Platform.DockAuth.SignInResult result = await windowsClubProject.Platform.DockAuth.SignInAsync();
                status.Text = result.Message + " " + windowsClubProject.Platform.DockAuth.StatusText();
                // The caption follows whether a token now exists, so a failed first attempt keeps
                // "Sign in".
                signIn.Content = windowsClubProject.Platform.DockAuth.HasToken ? "Sign in again" : "Sign in";
                signIn.IsEnabled = true;
            }, double.NaN);
            ToolTip.SetTip(signIn, "Opens the web browser for an operator to log in and allow this docking station. It then gets a token of its own instead of the pool's access token.");
            return Ui.Row(signIn, status);
        }

        /// <summary>Password box with a Show button: typing is hidden by default, but can be checked before saving.</summary>
        private static Control Hidden(TextBox box)
        {
            // Masks the typed text; RevealPassword below lifts the mask without clearing
            // PasswordChar, so Hide restores it.
            box.PasswordChar = '•';
            // Not focusable, so clicking Show doesn't take keyboard focus away from the box.
            var show = new Button { Content = "Show", Width = 64, HorizontalContentAlignment = HorizontalAlignment.Center, Focusable = false };
            show.Click += (_, _) =>
            {
                box.RevealPassword = !box.RevealPassword;
                show.Content = box.RevealPassword ? "Hide" : "Show";
            };
            return Ui.Row(box, show);
        }

        /// <summary>
        /// Builds the dock readouts, the master, slave and legacy control groups and the MK3/MK4
        /// settings; the readout blocks are filled only by TimerTick.
        /// </summary>
        private Control DockTab()
        {
            dutySetting = Ui.Text(s.dutySetting.ToString(), 60);
            dutySettingSlave = Ui.Text("70", 60);
            setDockSerial = Ui.Text("", 100);
            ToolTip.SetTip(setDockSerial, "For MK3 Slave enter ID as number rather than hex");
            showBandInfo = Ui.Check("Show Band Info", s.bandInfoLabel);
            activateFilter = Ui.Check("Activate Dock Number Filter", s.activateFilter);
            // bareBones is created here but laid out in TestToolsTab's MK3 group; Save reads it
            // from there like any other field.
            bareBones = Ui.Check("Run only basic system", s.bareBones);
            // One shared list feeds both MK3 channel combos; Save converts the chosen text to a
            // short.
            var duties = new[] { "10", "20", "30", "40", "50", "60", "70" };
            downloadChannel = Ui.Combo(duties, s.dockLegacyDownloadChannel.ToString(), 80);
            commsChannel = Ui.Combo(duties, s.dockLegacyCommsChannel.ToString(), 80);
            // The chosen dock number is saved as text and also picks the PWM target in UpdatePwm.
            dockNumber = Ui.Combo(new[] { "1", "2", "3" }, s.dockNumber, 80);
            // A change to the download channel takes effect at once, before Save. For example,
            // choosing "30" while the dock reports a different channel sets
            // requestedDownloadChannel to 3 (30 / 10).
            downloadChannel.SelectionChanged += (_, _) => Ui.Safe(() =>
            {
                short channel = Convert.ToInt16(Ui.ComboText(downloadChannel));
                if (channel != ComPort.dockDownloadChannel)
                {
                    log.Debug("Need to update download channel");
                    ComPort.requestedDownloadChannel = Convert.ToInt16(channel / 10);
                }
            });

            var master = Ui.Group("Master Dock Control", Ui.Column(
                Ui.Row(Ui.Button("Bays On", BaysOn, double.NaN), Ui.Button("Bays Off", BaysOff, double.NaN)),
                Ui.Row(Ui.Label("Duty", double.NaN), dutySetting, Ui.Button("Update", UpdatePwm, double.NaN))));
            // Slave bay commands are flagged only when a slave dock is attached; unlike BaysOn and
            // BaysOff there is no non-HID path.
            var slave = Ui.Group("Slave Dock Control", Ui.Column(
                Ui.Row(Ui.Button("Bays On", () => { if (MainForm.HIDAttachedStateSlave) MainForm.HIDBaysOnSlave = true; }, double.NaN), Ui.Button("Bays Off", () => { if (MainForm.HIDAttachedStateSlave) MainForm.HIDBaysOffSlave = true; }, double.NaN)),
                Ui.Row(Ui.Label("Duty", double.NaN), dutySettingSlave)));
            var legacy = Ui.Group("Legacy Dock Controls", Ui.Column(
                Ui.Row(setDockSerial, Ui.Button("Set ID", SetSerial, double.NaN)),
                showBandInfo));
            var mk3 = Ui.Group("MK3 Dock Settings", Ui.Column(Ui.Label("Also set by the pool config (updateconfig)", double.NaN),
                Ui.Field("DWN Channel", downloadChannel, 120), Ui.Field("COMM Channel", commsChannel, 120)));
            var mk4 = Ui.Group("MK4 Dock Settings", Ui.Column(Ui.Field("Master Dock Number", dockNumber, 150), activateFilter));

            return Ui.Column(Ui.Row(Ui.Group("Master dock", dockData), Ui.Group("Slave dock", dockDataSlave)),
                hidError, Ui.Row(master, slave, legacy), Ui.Row(mk3, mk4));
        }

        /// <summary>
        /// Proxy values come from MainForm statics rather than from s, and Save writes them back to
        /// the same statics.
        /// </summary>
        private Control NetworkTab()
        {
            // The shared GroupName makes the three options mutually exclusive.
            noProxy = new RadioButton { Content = "No Proxy", GroupName = "proxy" };
            autoProxy = new RadioButton { Content = "Auto-Detect", GroupName = "proxy" };
            manualProxy = new RadioButton { Content = "Manual Proxy", GroupName = "proxy" };
            proxyHost = Ui.Text(MainForm.proxyHost, 220);
            proxyPort = Ui.Text(MainForm.proxyPort, 90);
            proxyUser = Ui.Text(MainForm.proxyUsername, 220);
            proxyPassword = Ui.Text(MainForm.proxyPassword, 220);
            proxyPassword.PasswordChar = '*';
            // If both stored flags are set, auto-detect wins over manual; with neither set, no
            // proxy is chosen.
            if (s.proxyServer) autoProxy.IsChecked = true;
            else if (s.manualProxy) manualProxy.IsChecked = true;
            else noProxy.IsChecked = true;
            // Watching only the manual option is enough, because any switch to or from manual
            // changes its IsChecked.
            manualProxy.IsCheckedChanged += (_, _) => UpdateProxyState();
            // Applies the rule once for the initial selection.
            UpdateProxyState();

            return Ui.Group("Proxy Settings", Ui.Column(noProxy, autoProxy, manualProxy,
                Ui.Field("Proxy IP", proxyHost, 100), Ui.Field("Port", proxyPort, 100),
                Ui.Field("Username", proxyUser, 100), Ui.Field("Password", proxyPassword, 100)));
        }

        /// <summary>The proxy address and login fields are only editable for a manual proxy.</summary>
        private void UpdateProxyState()
        {
            // IsChecked is nullable, so an unset state counts as not manual and disables all four
            // fields.
            proxyHost.IsEnabled = proxyPort.IsEnabled = proxyUser.IsEnabled = proxyPassword.IsEnabled = manualProxy.IsChecked ?? false;
        }

        /// <summary>
        /// Each reader gets a port combo, an Update button and two status labels. Only reader one's
        /// list also carries the fixed search entry.
        /// </summary>
        private Control ReaderTab()
        {
            useReader1 = Ui.Check("Use a COM Port Reader", s.useComPort);
            useReader2 = Ui.Check("Use a second COM Port Reader", s.useComPortTwo);
            reader1Port = new ComboBox { Width = 280 };
            reader2Port = new ComboBox { Width = 280 };
            FillPortCombo(reader1Port, s.comPortReader, includeVoyagerSearch: true);
            FillPortCombo(reader2Port, s.comPortReaderTwo, includeVoyagerSearch: false);
            // Update relists the ports while keeping the current pick selected, remembers that
            // pick as the reader port and refreshes the labels. The setting itself is written only
            // by Save.
            var update1 = Ui.Button("Update", () => { string v = PortValue(reader1Port); FillPortCombo(reader1Port, v, true); readerPort = v; ReaderLabelsUpdate(); }, double.NaN);
            var update2 = Ui.Button("Update", () => { string v = PortValue(reader2Port); FillPortCombo(reader2Port, v, false); readerPortTwo = v; ReaderLabelsUpdate(); }, double.NaN);
            // These local functions tie the port combo and its Update button to the reader
            // checkbox; both run once below to set the initial state.
            void Enable1() { reader1Port.IsEnabled = update1.IsEnabled = useReader1.IsChecked ?? false; }
            void Enable2() { reader2Port.IsEnabled = update2.IsEnabled = useReader2.IsChecked ?? false; }
            useReader1.IsCheckedChanged += (_, _) => Enable1();
            useReader2.IsCheckedChanged += (_, _) => Enable2();
            Enable1(); Enable2();

            var steps = Ui.Column(new TextBlock { Text = "Steps to setup / fix card reader", FontWeight = FontWeight.SemiBold },
                Ui.Label("1 - Tick 'Use a COM Port Reader' checkbox", double.NaN),
                Ui.Label("2 - Disconnect the readers USB and wait 1 minute", double.NaN),
                Ui.Label("3 - Click 'Update' button", double.NaN),
                Ui.Label("4 - Make a note of open COM ports in drop down list", double.NaN),
                Ui.Label("5 - Connect the reader USB and wait 1 minute", double.NaN),
                Ui.Label("6 - Click 'Update' button", double.NaN),
                Ui.Label("7 - Select the new COM port that was not visible in step 4" + (OperatingSystem.IsWindows() ? "" : " (listed by name, e.g. Honeywell 1400g (ttyACM0))"), double.NaN),
                Ui.Label("8 - Click 'Save' below", double.NaN));
            // A fixed width keeps the numbered steps in one column beside the reader image group.
            steps.Width = 470;
            return Ui.Column(
                Ui.Row(Ui.Group("Setup Reader One", Ui.Column(useReader1, Ui.Label("Select a new Reader COM Port:", double.NaN), Ui.Row(reader1Port, update1), reader1Label, reader1Status)),
                       Ui.Group("Setup Reader Two", Ui.Column(useReader2, Ui.Label("Select a new Reader COM Port:", double.NaN), Ui.Row(reader2Port, update2), reader2Label, reader2Status))),
                Ui.Row(steps, Ui.Group("Honeywell 1400G - Convert to COM Port", new Image { Source = Images.Get("honeywell_rs232_usb_serial_image.png"), MaxWidth = 300 })),
                Ui.ButtonAsync("Show active COM port devices", ShowPortInfo, double.NaN));
        }
    }
}
