/*
 * The one data root of the test process: before any test runs (the core fixes its data root on
 * first use), MELVIZA_DATA_DIR names a fresh temporary folder, which is removed when the process
 * ends.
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
}
