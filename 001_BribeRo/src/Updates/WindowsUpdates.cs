/*
 * Holds the names, paths and parsing rules that the application and the updater service share.
 * These include the feed location, the registry keys for the switch-off policy and the test feed,
 * the file names under the common application data folder, and the JSON shapes of the channel file
 * and status file. Channel text is reduced to pilot or stable, and versions are padded so that
 * short and long forms compare equal. A feed entry is rejected unless it has a valid version, a
 * path inside the feed and a 64-character hash. Reading the status file gives null on any failure,
 * so a missing or half-written file counts as no status.
 */
using System.Text.Json;

namespace BribeRo.Updates;

public static class WindowsUpdates
{
    public const string FeedUrl = "https://static.melviza.example/club-windows/";

    public const string Publisher = "222 SPORTS LIMITED";

    // The service and its programme.
    public const string ServiceName = "MelvizaUpdater";
    public const string UpdaterExe = "BribeRo.Updater.exe";

    // Where the school turns updates off.
    public const string PolicyKey = @"SOFTWARE\Policies\222 Sports\Club MELVIZA";
    public const string PolicyValue = "AutoUpdate";

    // Where a test feed can be written.
    public const string TestFeedKey = @"SOFTWARE\222 Sports Limited\MELVIZA Updater";

    // Where the installer records the product.
    public const string ProductKey = @"SOFTWARE\222 Sports Limited\MELVIZA Docking Station";

    public const string Pilot = "pilot";
    public const string Stable = "stable";
    public const string ChannelFileName = "update-channel.txt";
    public const string RequestFileName = "update-requested";

    // Held by the application while it is downloading from a band.
    public const string BusyFileName = "band-downloading";
    public const string StatusFileName = "status.json";

    // Shared by the application and the updater; this is the one place the
    // files are named.
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melviza");

    public static string UpdaterFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);

    public static string StatusFile =>
        Path.Combine(UpdaterFolder, StatusFileName);

    /// <summary>
    /// Anything other than "pilot" after trimming and lower-casing falls back to stable, including
    /// null and empty text; for example " Pilot\n" gives pilot and "beta" gives stable.
    /// </summary>
    public static string ParseChannel(string? text) =>
        (text ?? "").Trim().ToLowerInvariant() == Pilot ? Pilot : Stable;

    public static Version? ParseVersion(string? text)
    {
        if (!Version.TryParse((text ?? "").Trim(), out var raw))
            return null;
        return new Version(raw.Major, raw.Minor, Math.Max(raw.Build, 0), Math.Max(raw.Revision, 0));
    }

    /// <summary>
    /// An offer that won't parse is never newer, and an installed value that won't parse is always
    /// older. For example, offered "1.4" against installed "1.3.9" gives true, against "1.4.0"
    /// gives false, and against null gives true.
    /// </summary>
    public static bool IsNewer(string? offered, string? installed)
    {
        var a = ParseVersion(offered);
        if (a == null) return false;
        var b = ParseVersion(installed);
        return b == null || a > b;
    }

    public static readonly TimeSpan BusyFresh = TimeSpan.FromMinutes(3);

    // Where the feed names what it offers, and the hash of the file itself.
    public static ChannelFile ParseChannelFile(string json)
    {
        // Case-insensitive matching lets "Version" or "VERSION" in the feed bind as well as the
        // lowercase names given by the attributes.
        var file = JsonSerializer.Deserialize<ChannelFile>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        if (file == null || ParseVersion(file.Version) == null)
            throw new InvalidDataException("no valid version");
        if (string.IsNullOrWhiteSpace(file.File) || file.File.Contains("..") ||
            file.File.Contains("://") || file.File.StartsWith("/"))
            throw new InvalidDataException("the file must be a path inside the feed");
        // Only the length is checked: 64 characters is the size of a SHA-256 digest written in
        // hex.
        if (file.Sha256 == null || file.Sha256.Length != 64)
            throw new InvalidDataException("no SHA-256");
        return file;
    }
}

/// <summary>
/// Every property is nullable because ParseChannelFile does the validation after deserialising.
/// </summary>
public sealed class ChannelFile
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string? Version { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("file")]
    public string? File { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}

// What the updater has to say to the application, as a small file.
public sealed class UpdaterStatus
{
    [System.Text.Json.Serialization.JsonPropertyName("checked")]
    public DateTime? Checked { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("installed")]
    public string? Installed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("available")]
    public string? Available { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("state")]
    public string? State { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string? Message { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("installing")]
    public string? Installing { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("installingFrom")]
    public string? InstallingFrom { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("restartSessions")]
    public List<int>? RestartSessions { get; set; }

    /// <summary>
    /// Null covers an absent file, an unreadable file and invalid JSON alike, so callers can't tell
    /// them apart. Default options are used here, so the property names must match the lowercase
    /// attribute names exactly.
    /// </summary>
    public static UpdaterStatus? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdaterStatus>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }
}
