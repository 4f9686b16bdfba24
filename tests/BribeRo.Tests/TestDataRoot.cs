/*
 * The one data root of the test process: before any test runs (the core fixes its data root on
 * first use), MELVIZA_DATA_DIR names a fresh temporary folder, which is removed when the process
 * ends. StartCore readies the core there once, as Program.Main does (Startup.Initialize), with
 * the tables MainForm.StartServices makes, for whichever test needs it first.
 */
using System.Runtime.CompilerServices;

namespace BribeRo.Tests;

static class TestDataRoot
{
    [ModuleInitializer]
    internal static void Init()
    {
        string root = Directory.CreateTempSubdirectory("bribero-tests-").FullName;
        Environment.SetEnvironmentVariable("MELVIZA_DATA_DIR", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }

    static readonly Lazy<bool> core = new(() =>
    {
        windowsClubProject.Startup.Initialize();
        windowsClubProject.DatabaseQueries.CreateSessionDataTable();
        windowsClubProject.DatabaseQueries.CreateBlockedBandsDataTable();
        return true;
    });

    internal static void StartCore() => _ = core.Value;
}
