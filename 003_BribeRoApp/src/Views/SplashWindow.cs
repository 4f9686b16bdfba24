/*
 * Shows a borderless, always-on-top, centred window with no taskbar entry, sized exactly to the
 * splash bitmap.
 */
using Avalonia.Controls;
namespace BribeRo.App.Views;
public sealed class SplashWindow : Window
{
    public SplashWindow()
    {
        var bitmap = Images.Get("melviza_splashscreen.png");
        Title = "MELVIZA";
        Icon = Images.Icon();
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        // The image is sized to the bitmap's pixel dimensions, so SizeToContent fits the window to
        // it.
        Content = new Avalonia.Controls.Image { Source = bitmap, Width = bitmap.PixelSize.Width, Height = bitmap.PixelSize.Height };
    }
}
