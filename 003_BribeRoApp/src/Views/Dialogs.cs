/*
 * Builds message and yes/no windows in code and returns a task that completes when the window
 * closes. ShowMessage and Confirm both go through Show, which records the chosen button in a
 * captured flag. ConfirmAndCloseApp uses Confirm to ask before exiting the application, and words
 * the question by whether transfers are pending.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using log4net;
using windowsClubProject;

namespace BribeRo.App.Views;

/// <summary>Message and Yes/No dialogs.</summary>
public static class Dialogs
{
    /// <summary>Informational message with an OK button.</summary>
    public static Task ShowMessage(Window? owner, string text, string title = "MELVIZA Docking Station")
        => Show(owner, text, title, false);

    /// <summary>Question with Yes/No that resolves to whether Yes was chosen.</summary>
    public static Task<bool> Confirm(Window? owner, string text, string title = "MELVIZA Docking Station")
        => Show(owner, text, title, true);

    /// <summary>
    /// Asks whether to close Club MELVIZA while swims are pending, and closes the application if confirmed.
    /// </summary>
    public static async Task ConfirmAndCloseApp(Window? owner)
    {
        // The wording depends on whether MainForm reports pending transfers; both messages ask the
        // same yes/no question.
        string message = MainForm.HasPendingTransfers
            ? "There are swims currently downloading and/or uploading to the server. Close Club MELVIZA anyway?"
            : "Close Club MELVIZA? Wristbands can't be activated or downloaded until it is started again.";
        // Choosing No or closing the dialog returns without exiting.
        if (!await Confirm(owner, message)) return;
        // owner may be null, in which case the logged title is empty.
        log4net.LogManager.GetLogger(typeof(Dialogs)).Info("Close Club MELVIZA chosen in " + owner?.Title);
        windowsClubProject.Application.Exit();
    }

    private static async Task<bool> Show(Window? owner, string text, string title, bool yesNo)
    {
        var dialog = new Window
        {
            Title = title,
            Icon = Images.Icon(),
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 700,
            CanResize = false,
            // Centre on the owner only when it is visible.
            WindowStartupLocation = owner != null && owner.IsVisible
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            // Without an owner the dialog gets its own taskbar entry.
            ShowInTaskbar = owner == null
        };
        // Stays false unless Yes or OK is clicked, so closing the window from its title bar counts
        // as No.
        bool result = false;

        // With a visible owner the dialog is shown modally over it; otherwise it is shown
        // modeless, and a TaskCompletionSource completed on Closed lets the caller await it the
        // same way.
        async Task<bool> ShowModal(Window d)
        {
            if (owner != null && owner.IsVisible)
            {
                await d.ShowDialog(owner);
                return result;
            }
            var closed = new TaskCompletionSource();
            d.Closed += (_, _) => closed.TrySetResult();
            d.Show();
            await closed.Task;
            return result;
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (yesNo)
        {
            var yes = new Button { Content = "Yes", Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            // No is the default button, so pressing Enter answers No.
            var no = new Button { Content = "No", Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
            yes.Click += (_, _) => { result = true; dialog.Close(); };
            no.Click += (_, _) => dialog.Close();
            buttons.Children.Add(yes);
            buttons.Children.Add(no);
        }
        else
        {
            var ok = new Button { Content = "OK", Width = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
            // OK also sets result, but ShowMessage returns a plain Task and ignores the value.
            ok.Click += (_, _) => { result = true; dialog.Close(); };
            buttons.Children.Add(ok);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                // Selectable so the text can be drag-selected and copied.
                new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 640 },
                buttons
            }
        };
        return await ShowModal(dialog);
    }
}
