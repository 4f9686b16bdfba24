/*
 * Builds Avalonia form controls in code: labels, text boxes, check boxes, combos and buttons,
 * composed into rows, columns, labelled fields, bordered groups and padded scroll areas. Button
 * handlers go through one shared logger, so an exception becomes a log entry instead of reaching
 * the dispatcher. Fixed3DFrame is a decorator that paints a grey face with a two-pixel sunken
 * bevel and pads its child inside it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using log4net;

namespace BribeRo.App.Views;

// Small helpers to build form layouts (labelled rows etc.).
public static class Ui
{
    /// <summary>
    /// The default NaN width lets the block size to its content. Field passes a fixed width so
    /// labels on stacked rows line up.
    /// </summary>
    public static TextBlock Label(string text, double width = double.NaN) => new TextBlock
    {
        Text = text, Width = width, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// A null value shows as an empty box rather than failing.
    /// </summary>
    public static TextBox Text(string value, double width = 220) => new TextBox { Text = value ?? "", Width = width };

    public static CheckBox Check(string text, bool value) => new CheckBox { Content = text, IsChecked = value };

    // Button that wraps its handler in a guard so an exception in <c>onClick</c> is
    // logged rather than propagated to the dispatcher.
    public static Button Button(string text, Action onClick, double width = double.NaN)
    {
        var b = new Button { Content = text, Width = width, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Safe only catches exceptions thrown before onClick returns, so work that awaits belongs
        // in ButtonAsync.
        b.Click += (_, _) => Safe(onClick);
        return b;
    }

    // Async button: the handler may throw after an internal await, in which case
    // the async-void Click handler alone would let the continuation escape onto
    // the dispatcher. Awaiting inside try/catch surfaces the same failure here.
    public static Button ButtonAsync(string text, Func<Task> onClick, double width = double.NaN)
    {
        var b = new Button { Content = text, Width = width, HorizontalContentAlignment = HorizontalAlignment.Center };
        b.Click += async (_, _) =>
        {
            // Logs the whole exception text at Info level, in the same format as Safe.
            try { await onClick(); }
            catch (Exception e) { Log.Info("UI action failed " + e); }
        };
        return b;
    }

    // Runs an action, logging any exception instead of propagating it.
    public static void Safe(System.Action action)
    {
        try { action(); } catch (Exception e) { Log.Info("UI action failed " + e); }
    }

    /// <summary>
    /// Static fields are initialised when the type is first used, so this logger exists before any
    /// click can reach Safe.
    /// </summary>
    static readonly ILog Log = LogManager.GetLogger(typeof(Ui));

    public static ComboBox Combo(IEnumerable<string> items, string selected, double width = 160)
    {
        var c = new ComboBox { Width = width };
        foreach (var i in items) { c.Items.Add(i); }
        c.SelectedItem = selected;
        // If selected is not among the items, it is appended and selected so the current value
        // still shows. For example, items {"A","B"} with "C" gives A, B, C with C chosen. A null
        // or empty selected value leaves nothing selected.
        if (c.SelectedItem == null && selected != null && selected.Length > 0) { c.Items.Add(selected); c.SelectedItem = selected; }
        return c;
    }

    /// <summary>
    /// Returns "" when nothing is selected, so callers never receive null.
    /// </summary>
    public static string ComboText(ComboBox c) => c.SelectedItem?.ToString() ?? "";

    public static StackPanel Row(params Control[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 2) };
        foreach (var c in children) { p.Children.Add(c); }
        return p;
    }

    public static StackPanel Column(params Control[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        foreach (var c in children) { p.Children.Add(c); }
        return p;
    }

    /// <summary>
    /// The fixed label width of 170 aligns the controls of consecutive Field rows into one column.
    /// </summary>
    public static StackPanel Field(string label, Control control, double labelWidth = 170)
        => Row(Label(label, labelWidth), control);

    public static Avalonia.Controls.Control Group(string header, Control content)
    {
        var group = new Border { BorderBrush = Brushes.Silver, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(4), Padding = new Avalonia.Thickness(10, 6, 10, 10), Margin = new Avalonia.Thickness(0, 4) };
        group.Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = header, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                content,
            },
        };
        return group;
    }

    // Wraps a control in a padded scroll viewer.
    public static ScrollViewer Scroll(Control content)
    {
        // The inner Border adds 12 pixels around the content. Only horizontal scrolling is set
        // here; the vertical setting keeps the ScrollViewer default.
        return new ScrollViewer
        {
            Content = new Border { Padding = new Avalonia.Thickness(12), Child = content },
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
    }

}

// Sunken 3D frame drawn with the classic system control colours.
public sealed class Fixed3DFrame : Avalonia.Controls.Decorator
{
    /// <summary>
    /// Pen colours for the bevel: mid grey, dark grey, light grey and white, with a light grey face
    /// brush.
    /// </summary>
    private static readonly IPen ControlDark = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xA0, 0xA0, 0xA0), 1), 1);
    private static readonly IPen ControlDarkDark = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x69, 0x69, 0x69), 1), 1);
    private static readonly IPen ControlLight = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xE3, 0xE3, 0xE3), 1), 1);
    private static readonly IPen ControlLightLight = new Pen(Brushes.White, 1);
    private static readonly IBrush Control = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0xF0, 0xF0, 0xF0), 1.0);

    /// <summary>
    /// The two-pixel padding matches the two bevel rings drawn in Render, so the child never covers
    /// them.
    /// </summary>
    public Fixed3DFrame() { Padding = new Avalonia.Thickness(2); }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        // The face is filled first so the bevel lines are drawn on top of it.
        context.FillRectangle(Control, new Avalonia.Rect(0, 0, width, height));
        // The outer ring is mid grey on the top and left and white on the bottom and right.
        // Half-pixel coordinates centre each 1-pixel pen on a pixel so lines stay sharp. For a
        // width of 100, the right edge is drawn at x = 99.5, which fills pixel column 99.
        context.DrawLine(ControlDark, new Avalonia.Point(0, 0.5), new Avalonia.Point(width - 1, 0.5));
        context.DrawLine(ControlDark, new Avalonia.Point(0.5, 0), new Avalonia.Point(0.5, height - 1));
        context.DrawLine(ControlLightLight, new Avalonia.Point(0, height - 0.5), new Avalonia.Point(width, height - 0.5));
        context.DrawLine(ControlLightLight, new Avalonia.Point(width - 0.5, 0), new Avalonia.Point(width - 0.5, height));
        // The inner ring is one pixel in, dark grey on the top and left and light grey on the
        // bottom and right. Being darker above and lighter below makes the frame look sunken.
        context.DrawLine(ControlDarkDark, new Avalonia.Point(1, 1.5), new Avalonia.Point(width - 2, 1.5));
        context.DrawLine(ControlDarkDark, new Avalonia.Point(1.5, 1), new Avalonia.Point(1.5, height - 2));
        context.DrawLine(ControlLight, new Avalonia.Point(1, height - 1.5), new Avalonia.Point(width - 1, height - 1.5));
        context.DrawLine(ControlLight, new Avalonia.Point(width - 1.5, 1), new Avalonia.Point(width - 1.5, height - 1));
    }
}
