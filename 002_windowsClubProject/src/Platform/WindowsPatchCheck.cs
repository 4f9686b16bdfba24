/*
 * Gathers maintenance facts about the local Windows machine into a PatchCheck.Report, adding a
 * named value for each fact and a flag when a check fails or passes its limit. Run works through
 * the checks in a fixed order: OS name and build, a Windows Update search with install history,
 * reboot markers, uptime, .NET Framework level, the web server service key, antivirus signature
 * age, the remote-support tool version and system disk use. Registry and file reads go through
 * helpers that turn missing keys or exceptions into null, empty or DateTime.MinValue, so one
 * failed probe gives "unknown" or no flag instead of stopping the report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace windowsClubProject.Platform;

public static class WindowsPatchCheck
{
    /// <summary>
    /// Both age limits use strict greater-than, so an install exactly 40 days old is not yet stale.
    /// </summary>
    public const int LastInstallMaxAgeDays = 40;
    public const int DefenderMaxAgeDays = 7;
    /// <summary>
    /// Caps how long Run blocks on the Windows Update search before reporting "timed out".
    /// </summary>
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromMinutes(10);

    public static PatchCheck.Report Run()
    {
        PatchCheck.Report r = new PatchCheck.Report();
        DateTime now = DateTime.Now;

        string build = ReadString(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") ?? "";
        r.Add("os", OsName(
            ReadString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"),
            ReadString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"),
            build));
        object ubr = ReadValue(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        // UBR is appended after a dot when present: build "22631" with UBR 4317 gives
        // "22631.4317".
        r.Add("build", build + (ubr == null ? "" : "." + ubr));

        var wu = SearchUpdates();
        if (wu.Error != null)
        {
            r.Add("pending", "unknown");
            r.Flag("WU-CHECK-FAILED");
            r.Add("wuerror", wu.Error);
        }
        else
        {
            r.Add("pending", wu.Pending.ToString());
            r.Add("security", wu.Security.ToString());
            if (wu.Pending > 0) r.Flag("PENDING-UPDATES");
            if (wu.Security > 0) r.Flag("SECURITY-UPDATES");
        }
        // A failed search also returns DateTime.MinValue, so the date shows "unknown" and the
        // guard below keeps it from being flagged stale.
        r.Add("lastinstall", wu.LastInstall == DateTime.MinValue
            ? "unknown" : wu.LastInstall.ToString("yyyy-MM-dd"));
        if (wu.LastInstall != DateTime.MinValue
            && now - wu.LastInstall > TimeSpan.FromDays(LastInstallMaxAgeDays))
            r.Flag("UPDATES-STALE");

        bool reboot = RebootPending();
        r.Add("reboot", reboot ? "YES" : "no");
        if (reboot) r.Flag("REBOOT-NEEDED");

        // Integer division truncates to whole days: 200,000,000 ms becomes 200,000 s, then 3,333
        // min, then 55 h, then "2d".
        r.Add("uptime", (Environment.TickCount64 / 1000 / 60 / 60 / 24) + "d");

        object release = ReadValue(
            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
        string clr = FileVersion(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows),
            @"Microsoft.NET\Framework64\v4.0.30319\clr.dll"));
        // The registry DWORD arrives boxed as int; a missing or differently typed value becomes 0
        // and so "none", and the clr.dll version is appended after a slash only when that file was
        // found.
        r.Add("dotnetfx", NetFrameworkName((release as int?) ?? 0)
            + (clr.Length > 0 ? "/" + clr : ""));

        if (KeyExists(@"SYSTEM\CurrentControlSet\Services\W3SVC"))
            r.Flag("IIS-INSTALLED");

        DateTime sigs = DefenderSignatures();
        r.Add("defender", PatchCheck.Age(sigs, now));
        // An unreadable signature date stays MinValue, so it is never flagged.
        if (sigs != DateTime.MinValue
            && now - sigs > TimeSpan.FromDays(DefenderMaxAgeDays))
            r.Flag("DEFENDER-OLD");

        PatchCheck.AddTeamViewer(r, ReadString(
            @"SOFTWARE\TeamViewer", "Version")
            ?? ReadString(@"SOFTWARE\WOW6432Node\TeamViewer", "Version"));
        PatchCheck.AddDisk(r, "disk", Path.GetPathRoot(Environment.SystemDirectory)
            ?? @"C:\", 90);

        return r;
    }

    // Windows 11 keeps the "Windows 10" product name on every release;
    // 22000 is the first Windows 11 build.
    public static string OsName(string productName, string displayVersion,
        string build)
    {
        // Example: "Windows 10 Pro", "23H2", "22631" gives "Windows 11 Pro 23H2", because
        // Substring(10) keeps what follows "Windows 10"; a non-numeric build skips the rename.
        string name = productName is { Length: > 0 } ? productName : "Windows";
        if (int.TryParse(build, out int b) && b >= 22000
            && name.StartsWith("Windows 10", StringComparison.Ordinal))
            name = "Windows 11" + name.Substring(10);
        return displayVersion is { Length: > 0 }
            ? name + " " + displayVersion : name;
    }

    public static string NetFrameworkName(int release)
    {
        // Thresholds are tested from highest down, so the first match is the newest level reached;
        // positive values below the last threshold report as older, zero or less as none.
        if (release >= 533320) return "4.8.1";
        if (release >= 528040) return "4.8";
        if (release >= 461808) return "4.7.2";
        if (release >= 461308) return "4.7.1";
        if (release >= 460798) return "4.7";
        if (release >= 394802) return "4.6.2";
        return release > 0 ? "older-than-4.6.2" : "none";
    }

    private static (int Pending, int Security, DateTime LastInstall, string? Error)
        SearchUpdates()
    {
        // The COM search runs on a thread-pool task so the caller can stop waiting after
        // SearchTimeout.
        Task<(int, int, DateTime, string?)> search = Task.Run(() =>
        {
            int pending = 0, security = 0;
            DateTime last = DateTime.MinValue;
            Type? t = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (t == null)
                return (0, 0, last, "no Windows Update Agent");
            dynamic session = Activator.CreateInstance(t)!;
            session.ClientApplicationID = "MELVIZA patch check";
            dynamic searcher = session.CreateUpdateSearcher();
            int total = searcher.GetTotalHistoryCount();
            if (total > 0)
            {
                // At most the first 100 history entries are read, and the latest successful
                // installation date among them wins whatever their order.
                foreach (dynamic entry in
                    searcher.QueryHistory(0, Math.Min(total, 100)))
                {
                    if ((int)entry.ResultCode != 2) continue; // succeeded
                    if ((int)entry.Operation != 1) continue;  // installation
                    // The date is marked UTC and converted to local time so Run can compare it
                    // with DateTime.Now.
                    DateTime utc = DateTime.SpecifyKind(
                        (DateTime)entry.Date, DateTimeKind.Utc);
                    DateTime local = utc.ToLocalTime();
                    if (local > last) last = local;
                }
            }
            dynamic result = searcher.Search(
                "IsInstalled=0 and IsHidden=0 and Type='Software'");
            foreach (dynamic update in result.Updates)
            {
                pending++;
                // Either an MSRC severity or the "Security Updates" category marks an update; sec
                // is a bool, so each update adds at most one.
                bool sec = !string.IsNullOrEmpty(
                    (string)update.MsrcSeverity);
                if (!sec)
                    foreach (dynamic cat in update.Categories)
                        if ((string)cat.Name == "Security Updates") sec = true;
                if (sec) security++;
            }
            return (pending, security, last, null);
        });
        try
        {
            if (!search.Wait(SearchTimeout))
                return (0, 0, DateTime.MinValue, "timed out");
            return search.Result;
        }
        catch (Exception err)
        {
            // Wait and Result wrap task failures in AggregateException, so the inner exception is
            // unwrapped; a COM error is reported as its HResult in eight hex digits, anything else
            // by its type name, and any history already read is dropped.
            Exception cause = err is AggregateException { InnerException: Exception inner }
                ? inner : err;
            string detail = cause is System.Runtime.InteropServices.COMException cex
                ? "0x" + cex.HResult.ToString("X8") : cause.GetType().Name;
            return (0, 0, DateTime.MinValue, detail);
        }
    }

    private static bool RebootPending()
    {
        return KeyExists(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
            || KeyExists(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
    }

    private static bool KeyExists(string key)
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(key);
            return k != null;
        }
        catch { return false; }
    }

    private static DateTime DefenderSignatures()
    {
        try
        {
            object? v = ReadValue(
                @"SOFTWARE\Microsoft\Windows Defender\Signature Updates",
                "SignaturesLastUpdated");
            // Only an eight-byte value is read, as a UTC FILETIME converted to local time; other
            // shapes, or a value FromFileTimeUtc rejects, yield MinValue.
            if (v is byte[] b && b.Length == 8)
            {
                return DateTime.FromFileTimeUtc(BitConverter.ToInt64(b, 0)).ToLocalTime();
            }
        }
        catch { }
        return DateTime.MinValue;
    }

    private static string FileVersion(string path)
    {
        try
        {
            if (!File.Exists(path)) return "";
            FileVersionInfo f = FileVersionInfo.GetVersionInfo(path);
            return f.FileMajorPart + "." + f.FileMinorPart + "."
                 + f.FileBuildPart + "." + f.FilePrivatePart;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Reads are all under HKEY_LOCAL_MACHINE; a missing key, missing value or exception gives
    /// null, and the key is disposed before returning.
    /// </summary>
    private static object? ReadValue(string key, string name)
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(key);
            return k?.GetValue(name);
        }
        catch { return null; }
    }

    private static string? ReadString(string key, string name)
    {
        return ReadValue(key, name)?.ToString();
    }
}
