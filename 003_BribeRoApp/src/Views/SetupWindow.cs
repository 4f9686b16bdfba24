/*
 * Builds the first-run setup dialog, which takes a six-character licence key, a hardware version
 * and a proxy choice, and then registers the key with the web API. A one-second timer keeps
 * showing the shared internet-test result and the dock's identity. On each tick it also re-checks
 * whether Register may be enabled. A version change is saved at once, but proxy values reach
 * settings and the shared static fields only on Update or Register. Closing the window without a
 * successful registration exits the whole application.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using windowsClubProject.Properties;
using windowsClubProject;
using GlobalStrings = windowsClubProject.ResxFiles.GlobalStrings;
using PlatformServices = windowsClubProject.Platform.PlatformServices;

namespace BribeRo.App.Views;

public sealed class SetupWindow : Window
{
    private readonly TextBox licenceKeyBox = new() { Width = 420 };
    private readonly RadioButton mk3 = new() { Content = "MK3", GroupName = "version" };
    private readonly RadioButton mk4 = new() { Content = "MK4", GroupName = "version" };
    private readonly RadioButton noProxy = new() { Content = "No Proxy", GroupName = "proxy" };
    private readonly RadioButton autoProxy = new() { Content = "Auto-Detect", GroupName = "proxy" };
    private readonly RadioButton manualProxy = new() { Content = "Manual Proxy", GroupName = "proxy" };
    private readonly TextBox proxyHost = Ui.Text("", 240), proxyPort = Ui.Text("", 90), proxyUser = Ui.Text("", 240), proxyPassword = Ui.Text("", 240);
    private readonly TextBlock apiStatus = new(), dockStatus = new();
    private readonly Button saveButton = new() { Content = "Register", Width = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set only when registration returns 201, so the Closing handler lets the window's own Close
    /// after success through instead of exiting the application.
    /// </summary>
    private bool registered;

    public SetupWindow()
    {
        Title = "Setup MELVIZA"; Icon = Images.Icon(); Width = 823; SizeToContent = SizeToContent.Height; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        proxyPassword.PasswordChar = '*';
        Settings s = Settings.Default;
        // Any stored value other than "MK3", including an empty one, selects MK4.
        if (s.dockLegacyMode == "MK3") mk3.IsChecked = true; else mk4.IsChecked = true;
        // The handlers are attached after the initial selection, so loading the stored value does
        // not re-save settings or rewrite the pool settings JSON.
        mk3.IsCheckedChanged += (_, _) => VersionChanged();
        mk4.IsCheckedChanged += (_, _) => VersionChanged();
        // A manual proxy takes precedence over auto-detect, and when both flags are false the
        // window falls back to no proxy.
        if (s.manualProxy) { manualProxy.IsChecked = true; proxyHost.Text = MainForm.proxyHost; proxyPort.Text = MainForm.proxyPort; proxyUser.Text = MainForm.proxyUsername; proxyPassword.Text = MainForm.proxyPassword; }
        else if (s.proxyServer) autoProxy.IsChecked = true; else noProxy.IsChecked = true;
        // The direct call makes the proxy fields' enabled state match the restored selection
        // before any change event fires.
        manualProxy.IsCheckedChanged += (_, _) => UpdateProxyFields(); UpdateProxyFields();
        // Editing the key re-checks the Register button at once instead of waiting for the next
        // timer tick.
        licenceKeyBox.TextChanged += (_, _) => CheckRequirementsMet();
        // Cancel exits the application rather than just closing this window.
        Button update = Ui.Button("Update", UpdateClicked, 100), cancel = Ui.Button("Cancel", () => Application.Exit(), 100);
        saveButton.Click += async (_, _) => await SaveClicked(); saveButton.IsEnabled = false;
        Button version = Ui.Button("Version: " + s.productVersion, CommonFunctions.checkForUpdates);
        Avalonia.Controls.Image help = new() { Source = Images.Get("mk3_help_button.png"), Width = 54, Height = 54, Cursor = new Cursor(StandardCursorType.Hand) };
        version.Background = Avalonia.Media.Brushes.Transparent;
        help.PointerPressed += (_, _) => Ui.Safe(() => PlatformServices.OpenWebLink("https://www.help-portal.example/index.php/help"));
        StackPanel root = new() { Margin = new Avalonia.Thickness(36,20), Spacing=14 };
        root.Children.Add(new TextBlock { Text = GlobalStrings.registerPoolText, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        root.Children.Add(Ui.Field("Licence Key", licenceKeyBox, 120));
        StackPanel middle = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 30 };
        middle.Children.Add(Ui.Column(Ui.Group("System Version", Ui.Column(mk3, mk4)), Ui.Field("Web API connection test:", apiStatus, 180), Ui.Field("Docking Station Serial:", dockStatus, 180)));
        middle.Children.Add(Ui.Group("Proxy", Ui.Column(noProxy, autoProxy, manualProxy, Ui.Field("Proxy IP", proxyHost,80), Ui.Field("Port", proxyPort,80), Ui.Field("Username", proxyUser,80), Ui.Field("Password", proxyPassword,80))));
        root.Children.Add(middle);
        DockPanel footer = new() { LastChildFill = false }; footer.Children.Add(Ui.Row(help, Ui.Column(version, new TextBlock { Text = "Support Phone: " + s.supportPhoneNo }, new TextBlock { Text = "Support Email: " + s.supportEmail }))); root.Children.Add(footer);
        StackPanel buttons = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 20, HorizontalAlignment = HorizontalAlignment.Right }; buttons.Children.Add(update); buttons.Children.Add(cancel); buttons.Children.Add(saveButton); root.Children.Add(buttons);
        // DisplayInternetTest runs before CheckRequirementsMet on each tick because the check
        // reads the apiStatus text that the display step writes.
        // The exit closes the main window, which closes this window too: that close goes through.
        Content = root; timer.Tick += (_, _) => { DisplayInternetTest(); CheckRequirementsMet(); }; Opened += (_, _) =>{ DisplayInternetTest(); timer.Start(); }; Closing += (_, e) => { if (!registered && e.CloseReason != WindowCloseReason.OwnerWindowClosing){ e.Cancel = true; Application.Exit(); } };
    }
    /// <summary>
    /// A switch raises IsCheckedChanged on both radio buttons, so this runs twice, and each run
    /// saves whichever button is checked at that moment.
    /// </summary>
    private void VersionChanged() { var s=Settings.Default; if(mk3.IsChecked==true) s.dockLegacyMode="MK3"; else if(mk4.IsChecked==true) s.dockLegacyMode="MK4"; s.Save(); CommonFunctions.updatePoolSettingsJson(); }
    private void UpdateProxyFields() { bool y = manualProxy.IsChecked==true; proxyHost.IsEnabled=proxyPort.IsEnabled=proxyUser.IsEnabled=proxyPassword.IsEnabled=y; }
    /// <summary>
    /// A result of "True" is shown as "Passed", and any other text is shown unchanged. MK3 shows
    /// the serial only when it is positive, and otherwise the failed text. MK4 shows the first six
    /// bytes of the peer address as hyphenated hex, such as "0A-1B-2C-3D-4E-5F".
    /// </summary>
    private void DisplayInternetTest() { var s=Settings.Default; string api=InternetTest.internetResult.ToString(); if (InternetTest.waitingForResult) api="Waiting"; else if(api=="True") api="Passed"; string d=GlobalStrings.FailedText; if(mk3.IsChecked==true && DockStatus.serial>0) d=DockStatus.serial.ToString(); if(mk4.IsChecked==true) d=BitConverter.ToString(DockStatus.dockPeerAddress,0,6); apiStatus.Text=api; dockStatus.Text=d; }
    /// <summary>
    /// Register is enabled only when the key has exactly 6 characters, the API shows "Passed", and
    /// either MK3 has a serial from 1 to 999 or MK4 has a peer address that is not all zero. For
    /// example, a serial of 1000 keeps the button disabled.
    /// </summary>
    private void CheckRequirementsMet() { saveButton.IsEnabled=false; if ((licenceKeyBox.Text?.Length??0)==6 && apiStatus.Text=="Passed") if((mk3.IsChecked==true&&DockStatus.serial>0&&DockStatus.serial<1000) || (mk4.IsChecked==true&&BitConverter.ToString(DockStatus.dockPeerAddress,0,6)!="00-00-00-00-00-00")) saveButton.IsEnabled=true; }
    /// <summary>
    /// Values are only copied here, so the callers must save settings afterwards.
    /// </summary>
    private void UpdateProxySettings() { Settings s=Settings.Default; s.proxyServer=autoProxy.IsChecked==true; s.manualProxy=manualProxy.IsChecked==true; MainForm.proxyHost=proxyHost.Text??""; MainForm.proxyPort=proxyPort.Text??""; MainForm.proxyUsername=proxyUser.Text??""; MainForm.proxyPassword=proxyPassword.Text??""; }
    /// <summary>
    /// Setting waitingForResult makes the next tick show "Waiting", which keeps Register disabled
    /// until a fresh result arrives.
    /// </summary>
    private void UpdateClicked() { UpdateProxySettings(); Settings.Default.Save(); apiStatus.Text=""; saveButton.IsEnabled=false; InternetTest.waitingForResult=true; }
    private async System.Threading.Tasks.Task SaveClicked()
    {
        // Returns without any message when the port for the chosen version is not ready. MK4 also
        // accepts an attached HID device.
        bool legacyReady = mk3.IsChecked==true && ComPort.portOpen; bool modernReady = mk4.IsChecked==true && (ComPort.portOpen || MainForm.HIDAttachedState); if (!legacyReady&&!modernReady) return;
        UpdateProxySettings(); MainForm.RequestUpdateGui(); timer.Stop(); saveButton.IsEnabled=false; int result = await ApiRegister.ApiRegisterAsync(licenceKeyBox.Text??"", Settings.Default.productVersion + "@vendor.example");
        // registered is set before Close so that Closing does not exit the app. The owner is
        // captured first because the confirmation is shown over it after this window has closed.
        if (result==201){ registered=true; Settings.Default.dockAuthOnly=true; Settings.Default.Save(); Window parent=(Owner as Window)!; Close(); await Dialogs.ShowMessage(parent, "Licence key registered and pool settings updated." + System.Environment.NewLine+System.Environment.NewLine+"Next, an operator signs this docking station in: click the padlock icon at the top of the screen and log in with an operator account in the web browser.", "MELVIZA Docking Station"); MainForm.RequestUpdateGui(); }
        else { Settings.Default.pool_ID="0"; Settings.Default.access_Token="0"; await Dialogs.ShowMessage(this, "Unable to validate licence key. Please check and try again. Error Code "+result, "MELVIZA Docking Station"); licenceKeyBox.Text=""; }
        // Runs on both paths, so it persists either dockAuthOnly or the pool ID and token reset to
        // "0". Register stays disabled until here, so one registration runs at a time.
        Settings.Default.Save(); CommonFunctions.updatePoolSettingsJson(); timer.Start();
    }
}
