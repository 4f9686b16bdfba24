/*
 * Asks for the settings PIN and runs the caller's onSuccess action only when the shared PIN check
 * accepts the entered text. A wrong PIN closes the dialog and reports the error over the former
 * owner, so the user must reopen the dialog to retry. The close button instead asks for
 * confirmation before shutting down the application.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GlobalStrings = windowsClubProject.ResxFiles.GlobalStrings;
namespace BribeRo.App.Views;
public sealed class PinWindow : Window
{
    public PinWindow(System.Action onSuccess)
    {
        Title = "Pin Code Required"; Icon = Images.Icon(); Width = 465; SizeToContent = SizeToContent.Height; CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var pin = new TextBox { Width = 120, PasswordChar = '*' };
        // IsDefault lets Enter trigger Ok, and IsCancel lets Escape trigger Cancel.
        var ok = new Button { Content = "Ok", Width = 70, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel", Width = 70, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var close = new Button { Content = "Close Club MELVIZA", HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += async (_, _) => await Dialogs.ConfirmAndCloseApp(this); cancel.Click += (_, _) => Close();
        // Null text is checked as an empty string. The dialog closes before onSuccess runs, so it
        // is gone before the follow-on action starts.
        ok.Click += async (_, _) => { if (windowsClubProject.MainForm.CheckSettingsPin(pin.Text ?? "")) { Close(); onSuccess(); } else { var owner=Owner as Window; Close(); await Dialogs.ShowMessage(owner, GlobalStrings.wrongPinText, "MELVIZA Docking Station"); } };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 12 }; panel.Children.Add(new TextBlock { Text="Please enter your MELVIZA pin code to make changes to the Docking Station settings", TextWrapping=Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(Ui.Row(Ui.Label("Pin Code:"),pin)); DockPanel footer = new() { LastChildFill=false }; footer.Children.Add(close); StackPanel buttons = new() { Orientation=Avalonia.Layout.Orientation.Horizontal, Spacing=8 }; buttons.Children.Add(cancel); buttons.Children.Add(ok); DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons); panel.Children.Add(footer); Content = panel;
        // Focuses the PIN box on open so the user can type without clicking first.
        Opened += (_,_) => pin.Focus();
    }
}
