/*
 * Builds a fixed 1024x696 screen in code on one canvas and scales it to the window, then keeps it
 * in step with the core. Core events arrive on any thread and are posted to the UI thread through
 * OnUi. Four timers drive the screen: one puts back the idle status after a message has been shown
 * for its time, one redraws the bays every second from the shared band list, one runs the clock,
 * and one takes the screen back in kiosk mode on Linux. The kioskApplied flag and the two
 * minimised flags are shared by the window-mode, activation, browser and focus code. Closing is
 * always cancelled at first, and the app then exits only after the user confirms or CloseForExit
 * has been called.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using windowsClubProject.Platform;

namespace BribeRo.App.Views;

// The main screen, a fixed 1024x696 panel of pictures with text over them, drawn in code at that
// size and fitted to the window.
//
// In kiosk mode the window runs without decorations and full screen.
public sealed class MainWindow : Window
{
	/// <summary>
	/// The design size: every position passed to Add is in this space, and the Viewbox scales the
	/// whole canvas to the real window.
	/// </summary>
	private const double DesignWidth = 1024, DesignHeight = 696;
	/// <summary>
	/// Opened through OpenLink and also formatted into the fallback message when the browser can't
	/// be used.
	/// </summary>
	private const string StoreUrl = "https://www.melviza.example/operator-login.xhtml";

	private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MainWindow));

	/// <summary>
	/// The only child of the Viewbox, and every control is placed on it at absolute design
	/// coordinates.
	/// </summary>
	private readonly Canvas canvas = new() { Width = DesignWidth, Height = DesignHeight, Background = Brushes.Black };
	/// <summary>
	/// Four pixels taller than the panel and not stretched, so the picture is drawn at its own
	/// pixel size.
	/// </summary>
	private readonly Image background = new() { Width = DesignWidth, Height = 700, Stretch = Stretch.None };
	private readonly TextBlock userInfoLabel;
	private readonly TextBlock messageBarLabel;
	private readonly Image messageBox = new() { Width = 984, Height = 55, Stretch = Stretch.Fill };
	/// <summary>
	/// Hidden at first; DrawBands sets its visibility, mode and value from each computed frame.
	/// </summary>
	private readonly ProgressBar progressBar = new() { Width = 100, Height = 10, MinWidth = 0, MinHeight = 10, Minimum = 0, Maximum = 100, IsVisible = false };
	private readonly TextBlock lengthLabel;
	private readonly TextBlock dateTimeLabel;
	private readonly TextBlock configSettingLabel;
	private readonly Image operatorImage = new() { Width = 96, Height = 96, Stretch = Stretch.Fill };
	private readonly Fixed3DFrame operatorFrame = new() { Width = 100, Height = 100 };
	private readonly Image helpPicture = new() { Width = 984, Height = 233, IsVisible = false, Stretch = Stretch.Uniform };
	/// <summary>
	/// Their sources are picked by index from image strips through Images.From, so a status change
	/// is just a new index.
	/// </summary>
	private readonly Image dockState = new(), dockPower = new(), dockStateSlave = new(), slaveDockPower = new();
	private readonly Image internetState = new(), cardReaderState = new();
	private readonly Button lengthButton, settingsButton, helpButton, infoButton, historyButton, internetButton, dockPowerButton, updateNoticeButton, signInButton;
	/// <summary>
	/// These three arrays run in parallel: index 0 to 19 holds bays 1 to 20, and the click handler
	/// is given index + 1.
	/// </summary>
	private readonly Border[] bayLabels = new Border[20];
	private readonly Image[] bayImages = new Image[20];
	private readonly TextBlock[] bayTexts = new TextBlock[20];
	/// <summary>
	/// RestartGuiTimer changes this interval, so a message stays for its chosen time before
	/// OnGuiTimer replaces it with the idle status.
	/// </summary>
	private readonly DispatcherTimer guiTimer = new() { Interval = TimeSpan.FromMilliseconds(5000) };
	/// <summary>
	/// Redraws all bays once a second from the shared band list, in addition to any redraw the core
	/// asks for.
	/// </summary>
	private readonly DispatcherTimer bandDrawTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	private readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	/// <summary>
	/// Started only in kiosk mode on Linux. It is stopped by Activated, or by ReclaimFocus once
	/// kiosk mode is off or the window is active again.
	/// </summary>
	private readonly DispatcherTimer focusTimer = new() { Interval = TimeSpan.FromSeconds(3) };
	/// <summary>
	/// closingForExit lets a close through without asking. closeConfirmed is set after the user has
	/// agreed, so a later close also goes through.
	/// </summary>
	private bool closingForExit, closeConfirmed;
	/// <summary>
	/// Kept so that a second click on settings brings the open window forward instead of opening
	/// another one.
	/// </summary>
	private SettingsWindow? settingsWindow;
	private PinWindow? pinWindow;
	/// <summary>
	/// Record why the kiosk window was minimised, so ReclaimFocus can take the screen back as soon
	/// as that reason has ended.
	/// </summary>
	private bool minimisedForBrowser, minimisedForSignIn;

	public MainWindow()
	{
		Title = "ClubMELVIZA";
		Icon = Images.Icon();
		Width = DesignWidth;
		Height = DesignHeight;
		// Stays fixed-size until ApplyWindowMode sets it from kiosk mode or the maximise setting.
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = Brushes.Black;

		// Each family lists fallback names, so the first font installed on the platform is the one
		// used.
		var digitalFont = new FontFamily("Microsoft Sans Serif, Ubuntu, DejaVu Sans, sans-serif");
		var consoleFont = new FontFamily("Consolas, Ubuntu Mono, DejaVu Sans Mono, monospace");
		var silver = new SolidColorBrush(Color.FromRgb(240, 240, 240));

		// Added first so that it is drawn beneath everything added after it.
		Add(background, 0, 0);

		userInfoLabel = new TextBlock { Width = 900, FontFamily = consoleFont, FontSize = 27, Foreground = silver, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
		// With DownOnly, long text shrinks to fit 900x220 but short text is never enlarged.
		var userInfoBox = new Border { Width = 900, Height = 220, Child = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = userInfoLabel } };
		Add(userInfoBox, 61, 105);

		Add(messageBox, 15, 343);
		messageBarLabel = new TextBlock { FontFamily = consoleFont, FontSize = 16, Foreground = silver, TextAlignment = TextAlignment.Center };
		var messageBarBox = new Border { Width = 808, Height = 55, Child = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = messageBarLabel } };
		Add(messageBarBox, 103, 343);
		Add(progressBar, 103, 406);

		lengthLabel = new TextBlock { FontFamily = digitalFont, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Brushes.White };
		Add(lengthLabel, 542, 25);
		dateTimeLabel = new TextBlock { FontFamily = digitalFont, FontSize = 11, Foreground = silver };
		Add(dateTimeLabel, 816, 678);
		configSettingLabel = new TextBlock { FontFamily = digitalFont, FontSize = 11, Foreground = silver };
		Add(configSettingLabel, 20, 678);

		// The buttons sit 46 units apart along the top row at y 16, sharing that row with the
		// status icons.
		lengthButton = IconButton(Images.Get("mk3_change_pool_size.png"), 312, windowsClubProject.ResxFiles.GlobalStrings.lengthButtonToolTip, OnLengthClick);
		settingsButton = IconButton(Images.Get("mk3_settings_button.png"), 358, windowsClubProject.ResxFiles.GlobalStrings.setttingsButtonToolTip, OnSettingsClick);
		helpButton = IconButton(Images.Get("mk3_help_button.png"), 404, windowsClubProject.ResxFiles.GlobalStrings.helpButtonToolTip, OnHelpClick);
		infoButton = IconButton(Images.Get("mk3_info_button.png"), 450, windowsClubProject.ResxFiles.GlobalStrings.infoButtonToolTip, OnInfoClick);
		historyButton = IconButton(Images.Get("mk3_history.png"), 496, windowsClubProject.ResxFiles.GlobalStrings.wristbandToolTipText, OnHistoryClick);
		// Drawn in code rather than from a bitmap, and kept hidden until UpdateNoticeState finds a
		// newer version.
		updateNoticeButton = IconButton(null, 687, "", OnUpdateNoticeClick, content: UpdateNoticeIcon()); updateNoticeButton.IsVisible = false;
		// The returned task is discarded; SignInAsync shows its own result.
		signInButton = IconButton(null, 641, "This docking station needs signing in. Click to sign in with an operator account.", () => _ = SignInAsync(), content: SignInIcon()); signInButton.IsVisible = false;

		// The slave icons are hidden by UpdateGui unless the slave station is enabled.
		AddStatus(dockStateSlave, 733, "Slave Docking Station USB connection status");
		AddStatus(slaveDockPower, 779, "Slave Docking Station power status");
		AddStatus(cardReaderState, 826, windowsClubProject.ResxFiles.GlobalStrings.cardReaderToolTip);
		// The button wraps the internetState image itself, so setting that image's source later
		// changes what the button shows.
		internetButton = IconButton(null, 872, windowsClubProject.ResxFiles.GlobalStrings.internetStatusToolTip, OnInternetClick, internetState);
		AddStatus(dockState, 918, windowsClubProject.ResxFiles.GlobalStrings.usbStatusToolTip);
		// Reuses the dockPower image in the same way; clicking it calls ResetDocks.
		dockPowerButton = IconButton(null, 964, windowsClubProject.ResxFiles.GlobalStrings.dockPowerToolTip, windowsClubProject.MainForm.ResetDocks, dockPower);

		// The 20 bays, five a row in four rows starting at 88,423.
		int[] bayX = { 88, 270, 452, 634, 816 };
		// Example: i = 7 goes to column 7 % 5 = 2 (x 452) and row 7 / 5 = 1 (y 477), and it is bay
		// 8.
		int[] bayY = { 423, 477, 532, 586 };
		for (int i = 0; i < 20; i++)
		{
			// A copy of the loop variable, so that each click handler keeps its own index.
			int index = i;
			// Shows frame 0 of the band strip until the first DrawBands.
			bayImages[i] = new Image { Width = 128, Height = 34, Stretch = Stretch.Fill, Source = Images.From(Images.Band, 0) };
			bayTexts[i] = new TextBlock { FontFamily = digitalFont, FontSize = 11, Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			var bay = new Grid { Width = 128, Height = 34 };
			bay.Children.Add(bayImages[i]);
			bay.Children.Add(bayTexts[i]);
			bayLabels[i] = new Border { Child = bay, Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)), Cursor = new Cursor(StandardCursorType.Hand) };
			// The 1-based bay number is passed; OnBandClick maps it to a wristband through the
			// last drawn frame.
			bayLabels[i].PointerPressed += (_, _) => OnBandClick((short)(index + 1));
			Add(bayLabels[i], bayX[i % 5], bayY[i / 5]);
		}

		// The operator's logo, which opens the pool's page when the help web page is enabled.
		ToolTip.SetTip(operatorImage, windowsClubProject.ResxFiles.GlobalStrings.operatorImageToolTip);
		operatorImage.PointerPressed += (_, _) => Ui.Safe(() =>
		{
			// The setting is read at click time, so a change in settings takes effect without
			// rebuilding the screen.
			if (windowsClubProject.Properties.Settings.Default.helpWebpage)
				OpenLink(windowsClubProject.Properties.Settings.Default.poolHomePage, "the pool's page");
		});
		operatorFrame.Child = operatorImage;
		Add(operatorFrame, 890, 552);

		Add(helpPicture, 20, 99);

		// The STORE tab down the right hand edge.
		var storeTab = new Border { Width = 26, Height = 92, Background = new SolidColorBrush(Color.FromRgb(95, 95, 95)), CornerRadius = new CornerRadius(4, 0, 0, 4), Cursor = new Cursor(StandardCursorType.Hand) };
		// Unlike a render transform, LayoutTransformControl rotates during layout, so the text is
		// measured at its turned size inside the 26x92 tab.
		storeTab.Child = new LayoutTransformControl { LayoutTransform = new RotateTransform(90), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = windowsClubProject.ResxFiles.GlobalStrings.storeTabText, FontFamily = digitalFont, FontSize = 14, Foreground = Brushes.White } };
		ToolTip.SetTip(storeTab, windowsClubProject.ResxFiles.GlobalStrings.storeTabToolTip);
		storeTab.PointerPressed += (_, _) => Ui.Safe(OnStoreClick);
		// 998 plus the width of 26 puts the tab flush with the 1024 right edge.
		Add(storeTab, 998, 168);

		// Fit the whole 1024x696 panel into whatever window it gets.
		Content = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };

		// Key strokes are caught on the way down, handled ones included.
		AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, true);
		// With tunnelling and handledEventsToo, these handlers see every key before any child
		// control, even when a child has already marked the event handled.
		AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, true);

		guiTimer.Tick += (_, _) => OnGuiTimer();
		bandDrawTimer.Tick += (_, _) => DrawBands();
		// Local time, formatted with the current culture.
		clockTimer.Tick += (_, _) => dateTimeLabel.Text = DateTime.Now.ToString();

		// Hooked before the window opens. Values reported before that are picked up in OnOpened
		// from the core's Last properties.
		HookCoreEvents();
		Opened += OnOpened;

		// While in kiosk mode on Linux, check a few seconds after every time the window loses
		// the focus whether to take it back.
		focusTimer.Tick += (_, _) => ReclaimFocus();
		// Losing the focus in kiosk mode on Linux starts the three-second timer that runs
		// ReclaimFocus.
		Deactivated += (_, _) =>
		{
			if (kioskApplied && OperatingSystem.IsLinux())
				focusTimer.Start();
		};
		Activated += (_, _) =>
		{
			focusTimer.Stop();
			// With MinValue, the ten-minute browsing check in ReclaimFocus is false at once.
			PlatformServices.BrowserOpenedAt = DateTime.MinValue;
			minimisedForBrowser = false;
			// If the window comes back in any other state, kiosk mode puts it back to full screen.
			if (kioskApplied && WindowState != WindowState.FullScreen)
				WindowState = WindowState.FullScreen;
		};

		// The event may come from any thread, so the handler is posted to the UI thread.
		PlatformServices.BrowserOpened += (alreadyRunning) => Avalonia.Threading.Dispatcher.UIThread.Post(() => MakeRoomForBrowser(alreadyRunning));
	}

	// In kiosk mode on Linux the window holds the whole screen, so it is minimised to let the
	// web browser show.
	private void MakeRoomForBrowser(bool alreadyRunning)
	{
		// Acts only in kiosk mode on Linux, and only when the event reports that the browser was
		// already running.
		if (!kioskApplied || !OperatingSystem.IsLinux())
			return;
		if (!alreadyRunning)
			return;
		// Not while another of this application's windows is open, since minimising would
		// hide that window too.
		if ((Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
			?.Windows.Any(w => !ReferenceEquals(w, this) && w.IsVisible) == true)
			return;
		minimisedForBrowser = true;
		// Records whether a sign-in is in progress, so the screen is taken back once it ends.
		minimisedForSignIn = windowsClubProject.Platform.DockAuth.SigningIn;
		log.Info("Kiosk mode: minimised so the web browser shows");
		WindowState = WindowState.Minimized;
		// Take the screen back later on.
		focusTimer.Start();
	}

	/// <summary>
	/// Places a control at design coordinates on the canvas.
	/// </summary>
	private void Add(Control control, double x, double y)
	{
		Canvas.SetLeft(control, x);
		Canvas.SetTop(control, y);
		canvas.Children.Add(control);
	}

	/// <summary>
	/// A 40x40 image with a tooltip on the top row; it has no click action.
	/// </summary>
	private void AddStatus(Image image, double x, string tip)
	{
		image.Width = 40; image.Height = 40;
		ToolTip.SetTip(image, tip);
		Add(image, x, 16);
	}

	/// <summary>
	/// When content is given, bitmap and image are ignored. A passed image is sized and used as it
	/// is, so later changes to its source show in the button.
	/// </summary>
	private Button IconButton(Bitmap? bitmap, double x, string tip, Action onClick, Image? image = null, Control? content = null)
	{
		if (content is null)
		{
			image ??= new Image { Source = bitmap };
			image.Width = 40; image.Height = 40;
			image.Stretch = Stretch.Fill;
		}
		var button = new Button
		{
			Content = content ?? image,
			Width = 40, Height = 40,
			Padding = new Thickness(0),
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Focusable = false,
			Cursor = new Cursor(StandardCursorType.Hand)
		};
		ToolTip.SetTip(button, tip);
		// Every click runs through Ui.Safe, like the core event handlers.
		button.Click += (_, _) => Ui.Safe(onClick);
		Add(button, x, 16);
		return button;
	}

	// The core raises its events from whatever thread ran them; these push them onto the
	// UI thread.
	private void HookCoreEvents()
	{
		// ms is how long the text stays before the idle status replaces it.
		windowsClubProject.MainForm.InfoLabelRequested += (text, ms) => OnUi(() => ShowInfo(text, ms));
		windowsClubProject.Platform.DockAuth.Changed += () => OnUi(SignInState);
		windowsClubProject.MainForm.MessageBarRequested += text => OnUi(() => messageBarLabel.Text = text);
		windowsClubProject.MainForm.LogoImageRequested += path => OnUi(() => LoadLogo(path));
		windowsClubProject.MainForm.GuiRefreshRequested += () => OnUi(UpdateGui);
		windowsClubProject.MainForm.DockImageChanged += i => OnUi(() =>
		{
			dockState.Source = Images.From(Images.DockStatus, i);
			// When the dock image index is 2, the idle refresh is put back to five seconds from
			// now.
			if (i == 2) RestartGuiTimer(5000);
		});
		windowsClubProject.MainForm.PowerImageChanged += i => OnUi(() => dockPower.Source = Images.From(Images.Power, i));
		windowsClubProject.MainForm.SlaveDockImageChanged += i => OnUi(() => dockStateSlave.Source = Images.From(Images.DockStatus, i));
		windowsClubProject.MainForm.SlavePowerImageChanged += i => OnUi(() => slaveDockPower.Source = Images.From(Images.Power, i));
		windowsClubProject.MainForm.InternetImageChanged += i => OnUi(() => internetState.Source = Images.From(Images.Internet, i));
		windowsClubProject.MainForm.ReaderImageChanged += i => OnUi(() => cardReaderState.Source = Images.From(Images.Reader, i));
		windowsClubProject.MainForm.BandsUpdateRequested += bands => OnUi(() => DrawBands(bands));
	}

	/// <summary>
	/// Posted rather than invoked, so the raising thread never waits for the UI thread.
	/// </summary>
	private static void OnUi(Action action) =>
		Avalonia.Threading.Dispatcher.UIThread.Post(() => Ui.Safe(action));

	/// <summary>
	/// Sets the status icons from the last values the core reported before this window existed,
	/// then starts the services, applies the settings and only then starts the timers.
	/// </summary>
	private async void OnOpened(object? sender, EventArgs e)
	{
		dockState.Source = Images.From(Images.DockStatus, windowsClubProject.MainForm.LastDockImage);
		dockPower.Source = Images.From(Images.Power, windowsClubProject.MainForm.LastPowerImage);
		dockStateSlave.Source = Images.From(Images.DockStatus, windowsClubProject.MainForm.LastSlaveDockImage);
		slaveDockPower.Source = Images.From(Images.Power, windowsClubProject.MainForm.LastSlavePowerImage);
		// Defaults until the core reports a state: internet image 0 and reader image 1.
		internetState.Source = Images.From(Images.Internet, 0);
		cardReaderState.Source = Images.From(Images.Reader, 1);

		windowsClubProject.MainForm.StartServices();
		UpdateGui();

		// UpdateGui has just drawn the bays and may have shown the bar; it stays hidden until the
		// next DrawBands.
		progressBar.IsVisible = false;
		clockTimer.Start();
		guiTimer.Start();
		bandDrawTimer.Start();
		Focus();
		if (OperatingSystem.IsWindows())
			BringToFrontAfterStart();

		// Modal over this window, and opened after the timers have started, so the main screen
		// keeps updating behind it.
		if (windowsClubProject.MainForm.NeedsRegistration)
			await new SetupWindow().ShowDialog(this);
	}

	// Checks the window twice after it opens, after two and then eight more seconds, and
	// restores it and brings it to the front if it is minimised or not active.
	private void BringToFrontAfterStart()
	{
		// Counts the ticks: the first tick changes the interval to eight seconds, and the second
		// stops the timer.
		int check = 0;
		var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
		timer.Tick += (_, _) => Ui.Safe(() =>
		{
			// Stopping at the start of the second tick still lets the rest of that tick run.
			if (++check == 1) timer.Interval = TimeSpan.FromSeconds(8); else timer.Stop();
			// Without a native handle, this check is skipped, but it still counts as one of the
			// two checks.
			nint handle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
			if (handle == nint.Zero)
				return;
			// Counted as minimised if either Avalonia or the native window state says so.
			bool minimised = WindowState == WindowState.Minimized || windowsClubProject.Platform.WindowsForeground.IsMinimised(handle);
			string detail = windowsClubProject.Platform.WindowsForeground.Describe(handle) + (IsActive ? ", active" : ", not active");
			if (IsActive && !minimised)
			{
				// A window that is already fine is logged only on the first check.
				if (check == 1)
					log.Info($"Start-up: {detail}");
				return;
			}
			// Leave it be while another of this application's windows is open.
			if ((Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
				?.Windows.Any(w => !ReferenceEquals(w, this) && w.IsVisible) == true)
			{
				log.Info($"Start-up: {detail}; left alone, another of our windows is open");
				return;
			}
			// Restores to full screen in kiosk mode, otherwise maximised or normal according to
			// the maximiseMain setting.
			if (minimised)
				WindowState = kioskApplied ? WindowState.FullScreen
					: windowsClubProject.Properties.Settings.Default.maximiseMain ? WindowState.Maximized : WindowState.Normal;
			Activate();
			bool fronted = windowsClubProject.Platform.WindowsForeground.BringToFront(handle);
			log.Info($"Start-up: {detail}; {(minimised ? "restored, " : "")}{(fronted ? "brought to the front" : "put on top, but Windows kept the focus elsewhere")}");
		});
		timer.Start();
	}

	// While the window is meant to fill the screen, put it back when another window has
	// taken the focus.
	private void ReclaimFocus()
	{
		// A web browser opened in the last ten minutes is left alone.
		bool browsing = DateTime.UtcNow - PlatformServices.BrowserOpenedAt < TimeSpan.FromMinutes(10);
		// This is the only place the timer stops itself: kiosk mode is off, or the window already
		// has the focus.
		if (!kioskApplied || IsActive)
		{
			focusTimer.Stop();
			return;
		}
		// Once the browser that was minimised for has closed, or the sign-in it was minimised
		// for is over, the screen is taken back.
		if (minimisedForBrowser && browsing && !PlatformServices.BrowserRunning())
			browsing = false;
		// Likewise, the grace ends once the sign-in that caused the minimise is over.
		if (minimisedForSignIn && !windowsClubProject.Platform.DockAuth.SigningIn)
			browsing = false;
		// The screen is never taken while a sign-in is in progress.
		if (browsing || windowsClubProject.Platform.DockAuth.SigningIn)
			return;
		// Leave the screen to any other of this application's windows that is still open.
		if ((Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
			?.Windows.Any(w => !ReferenceEquals(w, this) && w.IsVisible) == true)
			return;
		windowsClubProject.LogLevels.InfoEvery(log, "kiosk focus", TimeSpan.FromMinutes(10), "Kiosk mode: taking focus back from another window");
		if (WindowState != WindowState.FullScreen)
			WindowState = WindowState.FullScreen;
		// Both flags are cleared, so the next minimise records its own reason afresh.
		minimisedForBrowser = minimisedForSignIn = false;
		Activate();
		Focus();
	}

	/// <summary>
	/// True only while kiosk settings are in force; read by the focus, activation and start-up
	/// code.
	/// </summary>
	private bool kioskApplied;

	/// <summary>
	/// Called on every UpdateGui, so entering kiosk mode returns early when it is already applied,
	/// and leaving it undoes the decorations and full screen once.
	/// </summary>
	private void ApplyWindowMode(windowsClubProject.Properties.Settings s)
	{
		// Kiosk mode (or the --kiosk option): no window decorations, full screen.
		if (Program.Kiosk || (s.kioskMode && !OperatingSystem.IsWindows()))
		{
			if (kioskApplied)
				return;
			CanResize = true;
			SystemDecorations = SystemDecorations.None;
			WindowState = WindowState.FullScreen;
			kioskApplied = true;
			// On Linux the focus timer keeps the window in front while it is full screen.
			if (OperatingSystem.IsLinux())
				focusTimer.Start();
			return;
		}
		if (kioskApplied)
		{
			focusTimer.Stop();
			SystemDecorations = SystemDecorations.Full;
			WindowState = WindowState.Normal;
			kioskApplied = false;
		}
		// maximiseMain both maximises the window and allows resizing; when it is off, only
		// resizing is turned off here.
		if (s.maximiseMain)
			WindowState = WindowState.Maximized;
		CanResize = s.maximiseMain;
	}

	/// <summary>
	/// Rereads all settings and applies them again. It runs when the window opens and whenever the
	/// core asks for a refresh.
	/// </summary>
	private void UpdateGui()
	{
		var s = windowsClubProject.Properties.Settings.Default;
		operatorImage.Cursor = s.helpWebpage ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
		background.Source = Images.Get(s.orangeMode ? "windows_background_orange.png" : "main_background.png");
		ApplyWindowMode(s);
		CanMinimize = s.minimiseMain;
		// Reset to image 0 on every refresh until the core reports the internet state again.
		internetState.Source = Images.From(Images.Internet, 0);

		dockStateSlave.IsVisible = s.enableSlave;
		slaveDockPower.IsVisible = s.enableSlave;
		// The reader icon is shown if either serial port is in use.
		cardReaderState.IsVisible = s.useComPort || s.useComPortTwo;
		configSettingLabel.Text = windowsClubProject.MainForm.GetConfigLabelText();
		lengthLabel.Text = windowsClubProject.MainForm.GetLengthLabelText();
		windowsClubProject.MainForm.ApplyGuiSettings();
		lengthButton.IsVisible = windowsClubProject.GuiSetup.PoolLengthShowLogic();

		messageBox.IsVisible = s.messageAreaEnabled;
		messageBox.Source = Images.Get(s.orangeMode ? "mk3_background_message_area_white_orange.png" : "mk3_background_message_area_white.png");
		userInfoLabel.Text = windowsClubProject.MainForm.GetStartupInfoText();

		bool twentyBands = s.twentyBandMode;
		// In twenty-band mode the logo would overlap bay 15, which spans x 816 to 944 and y 532 to
		// 566, since the frame starts at 890,552. So the logo is hidden and bays 11 to 20 are
		// shown.
		operatorFrame.IsVisible = !twentyBands;
		for (int i = 10; i < 20; i++)
			bayLabels[i].IsVisible = twentyBands;

		if (!twentyBands)
		{
			// Show the stored operator logo, then refresh it in the background.
			LoadLogo(System.IO.Path.Combine(windowsClubProject.AppPaths.Root, "operator_logo.png"));
			System.Threading.Tasks.Task.Run(windowsClubProject.CommonFunctions.updateLogoImage);
		}
		DrawBands();
	}

	/// <summary>
	/// Falls back to the default logo when the file is missing or fails to load.
	/// </summary>
	private void LoadLogo(string path)
	{
		try
		{
			if (System.IO.File.Exists(path))
			{
				// Reading all the bytes first means the file is not kept open by the bitmap.
				using var stream = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path));
				operatorImage.Source = new Bitmap(stream);
				return;
			}
		}
		catch (Exception ex)
		{
			log.Info("Unable to load operator logo " + ex);
		}
		operatorImage.Source = Images.Get("melviza_logo_default.jpg");
	}

	/// <summary>
	/// Any exception from OpenWebLink is passed up to the caller's catch, after the message has
	/// already been shown.
	/// </summary>
	private void OpenLink(string url, string what)
	{
		ShowInfo("Opening " + what + " in the web browser..." + Environment.NewLine + "Please wait", 10000);
		PlatformServices.OpenWebLink(url);
	}

	// Shows a message in silver for the given time.
	private void ShowInfo(string text, int ms)
	{
		// Always silver, overriding the red or white that the idle status set.
		userInfoLabel.Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240));
		userInfoLabel.Text = text;
		RestartGuiTimer(ms);
	}

	private void RestartGuiTimer(int ms)
	{
		guiTimer.Stop();
		// Never under 100 ms; for example, ms = 0 gives 100 ms.
		guiTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(ms, 100));
		guiTimer.Start();
	}

	// The "! in orange" Club MELVIZA update notice button, clicking it installs
	// the update now.
	private static Control UpdateNoticeIcon()
	{
		var orange = new SolidColorBrush(Color.FromRgb(242, 162, 0));
		return new Canvas
		{
			Width = 40, Height = 40,
			Children =
			{
				new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(6), Background = orange },
				new Path { Data = Geometry.Parse("M20,7 L34,32 L6,32 Z"), Fill = Brushes.White, Stroke = Brushes.White, StrokeThickness = 3, StrokeJoin = PenLineJoin.Round },
				new TextBlock { Text = "!", Width = 40, TextAlignment = TextAlignment.Center, FontSize = 19, FontWeight = FontWeight.Bold, Foreground = orange, [Canvas.TopProperty] = 10.0 }
			}
		};
	}

	private void OnUpdateNoticeClick()
	{
		// Stays for two minutes, unless something else replaces it first.
		ShowInfo("Installing update " + windowsClubProject.Platform.UpdateNotice.NewerVersion + "\nPlease wait", 120000);
		// Set with an atomic exchange before the update check runs.
		Interlocked.Exchange(ref windowsClubProject.Platform.UpdateNotice.Installing, 1);
		windowsClubProject.CommonFunctions.checkForUpdates();
	}

	private void UpdateNoticeState()
	{
		string? version = windowsClubProject.Platform.UpdateNotice.NewerVersion;
		// Visible exactly when a newer version is known, and the tooltip is rebuilt on every GUI
		// tick.
		updateNoticeButton.IsVisible = version != null;
		if (version != null)
			ToolTip.SetTip(updateNoticeButton, "Club MELVIZA " + version + " is available (this PC has " + windowsClubProject.Properties.Settings.Default.productVersion + "). It installs overnight, or click here to install it now.");
	}

	// The "sign in" button, an orange icon with a padlock drawn in it.
	private static Control SignInIcon()
	{
		var orange = new SolidColorBrush(Color.FromRgb(242, 162, 0));
		return new Canvas
		{
			Width = 40, Height = 40,
			Children =
			{
				new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(6), Background = orange },
				new Path { Data = Geometry.Parse("M13,19 L13,14 A7,7 0 0 1 27,14 L27,19"), Stroke = Brushes.White, StrokeThickness = 3.5 },
				new Path { Data = Geometry.Parse("M9,19 L31,19 L31,33 L9,33 Z"), Fill = Brushes.White, Stroke = Brushes.White, StrokeThickness = 2, StrokeJoin = PenLineJoin.Round },
				new Avalonia.Controls.Shapes.Ellipse { Width = 5, Height = 5, Fill = orange, [Canvas.LeftProperty] = 17.5, [Canvas.TopProperty] = 23.5 }
			}
		};
	}

	private async Task SignInAsync()
	{
		ShowInfo("Sign in with an operator account in the web browser that has opened, and allow this docking station.", 600000);
		// The continuation returns to the UI thread, so the controls can be updated after the
		// await.
		var result = await windowsClubProject.Platform.DockAuth.SignInAsync();
		ShowInfo(result.Message, 15000);
		SignInState();
	}

	/// <summary>
	/// Hidden while a sign-in is running, so a second sign-in can't be started from the button.
	/// </summary>
	private void SignInState() =>
		signInButton.IsVisible = windowsClubProject.Platform.DockAuth.SignInNeeded && !windowsClubProject.Platform.DockAuth.SigningIn;

	/// <summary>
	/// Runs five seconds after the last message or refresh, and always schedules the next tick five
	/// seconds on.
	/// </summary>
	private void OnGuiTimer()
	{
		UpdateNoticeState();
		SignInState();
		var status = windowsClubProject.MainForm.ComposeIdleStatus(out bool warning, out bool bandsChanged);
		// The colour is set even when status is null, which leaves the old text in the new colour.
		userInfoLabel.Foreground = warning ? Brushes.Red : Brushes.White;
		if (status != null) userInfoLabel.Text = status;
		if (bandsChanged) DrawBands();
		lengthLabel.Text = windowsClubProject.MainForm.GetLengthLabelText();
		RestartGuiTimer(5000);
	}

	/// <summary>
	/// Uses the core's shared band list.
	/// </summary>
	private void DrawBands() => DrawBands(windowsClubProject.ParseBandStatus.publicBSD);

	/// <summary>
	/// The frame last drawn; BandAt uses it to map a clicked bay to its wristband.
	/// </summary>
	private windowsClubProject.BandTileFrame? lastFrame;

	private void DrawBands(System.Collections.Generic.List<windowsClubProject.BandData>? bands)
	{
		var frame = windowsClubProject.MainForm.ComputeBandTiles(bands);
		lastFrame = frame;
		for (int i = 0; i < 20; i++)
		{
			// Bays beyond the computed tiles are blanked. For example, with 10 tiles, bays 11 to
			// 20 show frame 0 and no text.
			var tile = i < frame.Tiles.Length ? frame.Tiles[i] : new windowsClubProject.BandTile { ImageIndex = 0, Text = "" };
			bayImages[i].Source = Images.From(Images.Band, tile.ImageIndex);
			bayTexts[i].Text = tile.Text;
		}
		progressBar.IsVisible = frame.ShowProgress;
		progressBar.IsIndeterminate = frame.ProgressIndeterminate;
		progressBar.Value = frame.ProgressPercent;
	}

	// The wristband on a bay, taken from the last drawn tiles.
	private short BandAt(short bay)
	{
		var tiles = lastFrame?.Tiles;
		return tiles is null || bay < 1 || bay > tiles.Length ? bay : (short)tiles[bay - 1].Band;
	}

	private async void OnBandClick(short labelNumber)
	{
		// Reacting to a click must never crash.
		try
		{
			short band = BandAt(labelNumber);
			// A band of 0 means the tile holds no wristband, so nothing happens.
			if (band == 0) return;
			string? swimData = null;
			// swimData is filled in by the core through out, alongside the text that is returned.
			string? clicked = windowsClubProject.MainForm.BandClicked(band, out swimData);
			if (clicked != null) userInfoLabel.Text = clicked;
			// The text stays for 15 seconds in band test mode, otherwise for 5.
			RestartGuiTimer(windowsClubProject.Platform.BandTest.On ? 15000 : 5000);
			// The swim data goes to the clipboard, where there is one.
			if (Clipboard != null && !string.IsNullOrEmpty(swimData))
				await Clipboard.SetTextAsync(swimData);
		}
		catch (Exception ex)
		{
			log.Info("Band click error " + ex);
		}
	}

	private void OnLengthClick()
	{
		string message = windowsClubProject.MainForm.CyclePoolLength();
		// Reread after the cycle, so the label matches the new length.
		lengthLabel.Text = windowsClubProject.MainForm.GetLengthLabelText();
		ShowInfo(message, 5000);
	}

	private void OnInfoClick() => ShowInfo(windowsClubProject.MainForm.GetInfoText(), 5000);

	private void OnInternetClick()
	{
		ShowInfo("Testing the connection to MELVIZA...", 15000);
		// The connection test runs on the thread pool, and its text is posted back and shown for
		// 20 seconds.
		Task.Run(() =>
		{
			string text = windowsClubProject.MainForm.GetInternetStatusText();
			OnUi(() => ShowInfo(text, 20000));
		});
	}

	private void OnHelpClick()
	{
		if (windowsClubProject.Properties.Settings.Default.helpWebpage)
		{
			try
			{
				OpenLink("https://www.swimhelp.example/en/help", "the help page");
			}
			catch (Exception ex)
			{
				log.Info("Error with help page " + ex);
				// When the browser can't be opened, the message and the local help picture are
				// shown instead.
				Dialogs.ShowMessage(this, "Unable to automatically open the help page. Please visit http://www.swimhelp.example/en/help to view our Software Help Page.", "MELVIZA Docking Station");
				ShowHelpPicture();
			}
		}
		else
		{
			ShowHelpPicture();
		}
	}

	private void OnStoreClick()
	{
		if (windowsClubProject.Properties.Settings.Default.helpWebpage)
		{
			try
			{
				OpenLink(StoreUrl, "the MELVIZA store");
			}
			catch (Exception ex)
			{
				log.Info("Error opening the store page " + ex);
				Dialogs.ShowMessage(this, string.Format(windowsClubProject.ResxFiles.GlobalStrings.storeVisitText, StoreUrl), "MELVIZA Docking Station");
			}
		}
		else
		{
			Dialogs.ShowMessage(this, string.Format(windowsClubProject.ResxFiles.GlobalStrings.storeVisitText, StoreUrl), "MELVIZA Docking Station");
		}
	}

	private async void ShowHelpPicture()
	{
		helpPicture.Source = Images.Get("main_help_picture.png");
		helpPicture.IsVisible = true;
		// Hidden again after five seconds.
		await Task.Delay(5000);
		helpPicture.IsVisible = false;
	}

	// The pin box comes up first when a settings pin is required; an open pin box or settings
	// page is brought to the front instead of opening another.
	private void OnSettingsClick()
	{
		// Matches only a pin window that exists and is still visible.
		if (pinWindow is { IsVisible: true })
		{
			pinWindow.Activate();
			return;
		}
		if (settingsWindow is { IsVisible: true })
		{
			settingsWindow.Activate();
			return;
		}
		if (!windowsClubProject.MainForm.SettingsPinRequired)
		{
			OpenSettings();
			return;
		}
		// OpenSettings is handed to the pin window, which decides when to call it.
		pinWindow = new PinWindow(OpenSettings);
		pinWindow.Show(this);
	}

	private void OpenSettings()
	{
		settingsWindow = new SettingsWindow();
		// While this window is full screen or maximised, the settings page opens maximised.
		if (WindowState is WindowState.FullScreen or WindowState.Maximized)
		{
			// A local copy, so the handler acts on this settings window even if the field is later
			// replaced.
			var window = settingsWindow;
			window.Opened += (_, _) => window.WindowState = WindowState.Maximized;
		}
		settingsWindow.Show(this);
	}

	private void OnHistoryClick() => new HistoryWindow().Show(this);

	// Typed characters go to the core one by one, unless a text box has the focus.
	private void OnTextInput(object? sender, TextInputEventArgs e)
	{
		// While a text box has the focus, typing goes to the box and not to the core.
		if (FocusManager?.GetFocusedElement() is TextBox) return;
		if (string.IsNullOrEmpty(e.Text)) return;
		string text = e.Text;
		// Each character is passed separately, so multi-character input arrives as single keys.
		for (int i = 0; i < text.Length; i++)
			windowsClubProject.MainForm.KeyboardChar(text[i]);
		e.Handled = true;
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter || e.Key == Key.Return)
		{
			windowsClubProject.MainForm.KeyboardEnter();
			e.Handled = true;
			return;
		}
		// The space key is swallowed.
		if (e.Key == Key.Space)
			e.Handled = true;
	}

	// Closing while swims are still transferring asks for confirmation.
	// The close is posted: an exit raised inside another window's event (a dialog's Closed) would
	// otherwise close this window while that one is still listed as open, and the app stays running.
	public void CloseForExit() { closingForExit = true; Dispatcher.UIThread.Post(Close); }

	/// <summary>
	/// The close is cancelled before the first await, because the cancel flag is read when this
	/// method first returns. The exit is then driven by Application.Exit.
	/// </summary>
	protected override async void OnClosing(WindowClosingEventArgs e)
	{
		base.OnClosing(e);
		// Passes straight through for a programmatic exit, or once the user has confirmed.
		if (closingForExit || closeConfirmed)
			return;
		log.Info("Form Closing Event");
		e.Cancel = true;
		// The confirmation is asked only when transfers are pending; otherwise the app exits at
		// once.
		if (windowsClubProject.MainForm.HasPendingTransfers)
		{
			log.Info("Tasks to finish exit pop up");
			if (!await Dialogs.Confirm(this, "There are swims currently downloading and/or uploading to the server. Are you sure you want to Exit?", "MELVIZA Docking Station"))
			{
				log.Info("Closing Form Cancelled by user");
				return;
			}
			log.Info("Closing Application Accepted by user");
		}
		// Set before Exit, so any further close of this window goes through without asking again.
		closeConfirmed = true;
		windowsClubProject.Application.Exit();
	}
}
