/*
 * Loads status images from the app's embedded Assets/Images folder and keeps each decoded bitmap
 * for reuse. Views pass one of the name arrays plus a status index to From, which replaces a bad
 * index with 0 and calls Get, the only path that loads and caches. The window icon is opened
 * separately and is not cached.
 */
using System.Collections.Generic;

namespace BribeRo.App.Views;

// Cached image assets used by the views.
public static class Images
{
    /// <summary>
    /// Keyed by file name and shared by every caller; Get locks on this dictionary, so each name is
    /// decoded into at most one bitmap.
    /// </summary>
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap> cache = new();

    /// <summary>
    /// Each array is an ordered table: the position is the status index callers pass to From, so
    /// reordering entries changes which image a status shows.
    /// </summary>
    public static readonly string[] Band =
    {
        "mk3_band_missing.png", "mk3_band_docked.png", "mk3_band_green.png",
        "mk3_band_docked_downloading.png", "mk3_band_amber.png", "mk3_band_red.png",
        "mk3_band_docked_blocked.png", "mk3_band_docked_charging.png", "mk3_band_error.png",
    };
    public static readonly string[] DockStatus = { "mk3_dock_status_red.png", "mk3_dock_status_amber.png", "mk3_dock_status_green.png" };
    public static readonly string[] Power = { "mk3_power_status_amber.png", "mk3_power_status_green.png", "mk3_power_status_red.png" };
    public static readonly string[] Internet = { "mk3_internet_status_red.png", "mk3_internet_status_amber.png", "mk3_internet_status_green.png" };
    public static readonly string[] Reader = { "card_logo_red.png", "card_icon_green.png" };

    public static Avalonia.Media.Imaging.Bitmap Get(string name)
    {
        lock (cache)
        {
            // Loading happens inside the lock, so two threads asking for the same new name do not
            // both decode it.
            if (!cache.TryGetValue(name, out var bitmap))
            {
                var uri = new System.Uri("avares://BribeRo.App/Assets/Images/" + name);
                using var stream = Avalonia.Platform.AssetLoader.Open(uri);
                bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                cache[name] = bitmap;
            }
            return bitmap;
        }
    }

    /// <summary>
    /// An out-of-range index falls back to element 0; for example, From(Power, 5) returns the amber
    /// power image.
    /// </summary>
    public static Avalonia.Media.Imaging.Bitmap From(string[] list, int index)
        => Get(list[index >= 0 && index < list.Length ? index : 0]);

    public static Avalonia.Controls.WindowIcon Icon()
    {
        var uri = new System.Uri("avares://BribeRo.App/Assets/Images/favicon.ico");
        using var stream = Avalonia.Platform.AssetLoader.Open(uri);
        return new Avalonia.Controls.WindowIcon(stream);
    }
}
