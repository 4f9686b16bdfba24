/*
 * Holds the update-channel settings, file names and parsing rules that the settings form and the
 * updater service share. The paths are built from the machine-wide application data folder. The
 * dock's data folder holds the band-downloading marker, and the updater's own folder holds the
 * status file. Version strings are brought to four parts before any comparison, so IsNewer and
 * ParseChannelFile agree on what counts as a valid version. UpdaterStatus.Read turns a missing or
 * unreadable status file into null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRo.Updates;

/// <summary>
/// the update choices the Software tab on the settings form edits, and the pure
/// rules behind them, next to WindowsUpdateState and UpdaterStatus they belong with
///
/// The updater keeps what it needs on disk:
///     update-channel.txt , "stable" or "pilot"
///     update-requested   , someone asked for a check now
///     status.json        , what the updater found on its last look
/// </summary>
public static class WindowsUpdates
{
    /// <summary>the production feed</summary>
    public const string FeedUrl = "https://updates.example/club-windows/";

    /// <summary>the Authenticode subject every download is held to</summary>
    public const string Publisher = "MELRITO LIMITED";

    public const string ServiceName = "MelvizaUpdater";
    public const string UpdaterExe = "BribeRo.Updater.exe";

    /// <summary>the policy, written where a group policy object would write it</summary>
    public const string PolicyKey = @"SOFTWARE\Policies\melriTo\Club MELVIZA";
    public const string PolicyValue = "AutoUpdate";

    public const string TestFeedKey = @"SOFTWARE\melriTo Limited\MELVIZA Updater";

    public const string ProductKey = @"SOFTWARE\melriTo Limited\MELVIZA Docking Station";

    /// <summary>
    /// Only these two values are used; ParseChannel maps every other text to Stable, so an empty or
    /// damaged channel file means the stable channel.
    /// </summary>
    public const string Pilot = "pilot";
    public const string Stable = "stable";
    public const string ChannelFileName = "update-channel.txt";
    public const string RequestFileName = "update-requested";

    /// <summary>band-downloading in the data folder</summary>
    public const string BusyFileName = "band-downloading";
    public const string StatusFileName = "status.json";

    /// <summary>how long the band-downloading file is believed</summary>
    public static readonly TimeSpan BusyFresh = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Both folders sit under the machine-wide application data folder, one for the dock and one
    /// for the updater; StatusFile lives in the updater's folder, not the dock's.
    /// </summary>
    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melviza");
    public static string UpdaterFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName);
    public static string StatusFile => Path.Combine(UpdaterFolder, StatusFileName);

    /// <summary>anything that is not pilot is stable</summary>
    public static string ParseChannel(string text) =>
        (text ?? "").Trim().ToLowerInvariant() == Pilot ? Pilot : Stable;

    /// <summary>accepts "9.4.24.18" as well as a plain "9.4.24" - missing parts become 0</summary>
    public static Version ParseVersion(string text) =>
        Version.TryParse((text ?? "").Trim(), out Version v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;

    /// <summary>whether a feed's version is newer than what the dock runs</summary>
    public static bool IsNewer(string offered, string installed)
    {
        Version o = ParseVersion(offered);
        if (o == null) return false;
        Version i = ParseVersion(installed);
        // An installed version that cannot be read, null included, makes any valid offer count as
        // newer: offered 9.4.25 against an empty installed string gives true.
        return i == null || o > i;
    }

    /// <summary>reads a feed's channel file, rejecting one without a version, a path inside the feed or a SHA-256</summary>
    public static ChannelFile ParseChannelFile(string json)
    {
        // Property names match case-insensitively. Malformed JSON throws JsonException from the
        // serializer rather than InvalidDataException, so callers can see either type. A literal
        // JSON null gives a null object, which the next check rejects.
        ChannelFile cf = JsonSerializer.Deserialize<ChannelFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (cf == null || ParseVersion(cf.Version) == null) throw new InvalidDataException("no valid version");
        // The file must be a relative path inside the feed. Any '..', any '://' or a leading slash
        // is rejected, so 'club/setup.exe' passes while '/setup.exe' and '../x' fail.
        if (string.IsNullOrWhiteSpace(cf.File) || cf.File.Contains("..") || cf.File.Contains("://") || cf.File.StartsWith("/"))
            throw new InvalidDataException("the file must be a path inside the feed");
        // Only the length is checked: 64 characters, the hex length of a SHA-256 digest.
        if (cf.Sha256 == null || cf.Sha256.Length != 64) throw new InvalidDataException("no SHA-256");
        return cf;
    }
}

/// <summary>the channel file in each feed - the version offered, its file and its hash</summary>
public sealed class ChannelFile
{
    [JsonPropertyName("version")] public string Version { get; set; }
    [JsonPropertyName("file")] public string File { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; }
}

/// <summary>what the updater last found, read from its status file - null when
/// the file is missing or unreadable</summary>
public sealed class UpdaterStatus
{
    [JsonPropertyName("checked")] public DateTime? Checked { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; }
    [JsonPropertyName("installed")] public string Installed { get; set; }
    [JsonPropertyName("available")] public string Available { get; set; }
    [JsonPropertyName("state")] public string State { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; }
    [JsonPropertyName("installing")] public string Installing { get; set; }
    [JsonPropertyName("installingFrom")] public string InstallingFrom { get; set; }
    [JsonPropertyName("restartSessions")] public List<int> RestartSessions { get; set; }

    public static UpdaterStatus Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Deserialized with default options, so property names must match the JsonPropertyName
            // spellings in exact case, unlike ParseChannelFile.
            return JsonSerializer.Deserialize<UpdaterStatus>(File.ReadAllText(path));
        }
        catch
        {
            // Any failure, including a partly written file or bad JSON, gives null just as a
            // missing file does, so callers cannot tell these cases apart.
            return null;
        }
    }
}
