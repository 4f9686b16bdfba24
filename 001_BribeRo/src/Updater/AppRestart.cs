/*
 * Reopens the application from the service as the signed-in user of each given Windows session.
 * OpenSessions finds the sessions where the app is running now. Start puts the active console
 * session first, skips sessions where the app is already running and hands the rest to
 * StartInSession. StartInSession takes the session's user token, builds that user's environment
 * and calls CreateProcessAsUser on the interactive desktop. Each outcome is reported as text, and
 * every native handle and environment block is released in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BribeRo.Updater;

// Starts the application again in the sessions that had it open, as the
// signed-in user and on their desktop.
internal static class AppRestart
{
    public const string AppExe = "BribeRo.App.exe";

    /// <summary>
    /// WTSQueryUserToken needs the SE_TCB_NAME privilege, which a service running as LocalSystem
    /// has.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token, string? applicationName, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles,
        uint creationFlags, IntPtr environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// CreateEnvironmentBlock builds a Unicode block, so this flag must accompany it in
    /// CreateProcessAsUser.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x0400;
    private const int STARTF_USESHOWWINDOW = 0x00000001;
    private const short SW_SHOWNORMAL = 0x0001;

    /// <summary>
    /// Field order and types follow the Win32 STARTUPINFOW layout, and cb must hold the marshalled
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    // The sessions that have the app open.
    public static List<int> OpenSessions() =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AppExe))
            .Select(p =>
            {
                // SessionId can throw if the process exits while being read; those cases become -1
                // and are filtered out along with session 0, where services run. Each Process is
                // disposed once read.
                try { return p.SessionId; } catch { return -1; } finally { p.Dispose(); }
            })
            .Where(s => s > 0)
            .Distinct()
            .ToList();

    public static string Start(IEnumerable<int> sessions)
    {
        var app = Path.Combine(AppContext.BaseDirectory, AppExe);
        if (!File.Exists(app))
            return "the app isn't installed";
        // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF when no console session is attached,
        // which casts to -1 and matches nothing. With console 1 and sessions [3, 1, 3], the order
        // becomes [1, 3].
        var console = (int)WTSGetActiveConsoleSessionId();
        var ordered = sessions.Distinct()
            .OrderBy(s => s == console ? 0 : 1)
            .ToList();
        var results = new List<string>();
        foreach (var session in ordered)
        {
            // Queried afresh on every pass, so an instance the user reopened in the meantime isn't
            // started a second time.
            if (OpenSessions().Contains(session))
            {
                results.Add($"session {session}: already open");
                continue;
            }
            results.Add($"session {session}: {StartInSession(app, session)}");
        }
        // An empty list of sessions ends here with no start attempted.
        return results.Count == 0 ? "it wasn't open" : string.Join("; ", results);
    }

    private static string StartInSession(string app, int session)
    {
        var token = IntPtr.Zero;
        var env = IntPtr.Zero;
        try
        {
            // This call fails both when nobody is signed in to the session and when the caller
            // lacks the privilege, and both cases are reported the same way.
            if (!WTSQueryUserToken((uint)session, out token))
                return "nobody signed in";
            // The result is ignored. If the call fails, env stays zero and the new process
            // inherits the calling process's environment.
            CreateEnvironmentBlock(out env, token, false);
            var info = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                // The signed-in user's own desktop.
                lpDesktop = "winsta0\\default",
                dwFlags = STARTF_USESHOWWINDOW,
                wShowWindow = SW_SHOWNORMAL
            };
            // CreateProcessAsUser may write into the command line, hence the StringBuilder. The
            // path is quoted so spaces don't split it.
            var command = new StringBuilder($"\"{app}\" --session-start");
            if (!CreateProcessAsUser(token, app, command, IntPtr.Zero, IntPtr.Zero,
                    false, CREATE_UNICODE_ENVIRONMENT, env,
                    Path.GetDirectoryName(app), ref info, out var pi))
                return $"couldn't start it (error {Marshal.GetLastWin32Error()})";
            // The updater doesn't wait on the new process, so both handles are closed straight
            // away; the process keeps running.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return "started";
        }
        finally
        {
            // Runs on every return, including the failure messages, so the token and environment
            // block are released whenever they were obtained.
            if (env != IntPtr.Zero)
                DestroyEnvironmentBlock(env);
            if (token != IntPtr.Zero)
                CloseHandle(token);
        }
    }
}
