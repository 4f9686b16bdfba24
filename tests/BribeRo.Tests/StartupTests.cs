/*
 * The start path as the program takes it, Startup.Initialize then MainForm.StartServices, on a
 * data root of the test's own, ended by Application.Exit. The core is loaded afresh in a load
 * context of its own: its statics (the data root fixed on first use, Settings.Default, the
 * services-started flag, the threads' stop events) are then the test's alone, and the stop events
 * that Exit leaves set do not stop other tests' threads.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public class StartupTests
{
    // The core and log4net load from the test's folder into this context; everything else is shared.
    sealed class FreshCore : AssemblyLoadContext
    {
        protected override Assembly? Load(AssemblyName name) => name.Name is "windowsClubProject" or "log4net"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Fact]
    public void FirstStartMakesTheDataFoldersLogFileSettingsAndSessionTables()
    {
        Assembly core = new FreshCore().LoadFromAssemblyName(new AssemblyName("windowsClubProject"));
        Type T(string name) => core.GetType("windowsClubProject." + name)!;
        object? Call(string type, string method, params object[] args) => T(type).GetMethod(method, args.Select(a => a.GetType()).ToArray())!.Invoke(null, args);

        string root = Directory.CreateTempSubdirectory("bribero-start-").FullName;
        // Bare-bones: the start path without the service threads that call the web API
        File.WriteAllText(Path.Combine(root, "settings.json"), """{ "bareBones": true }""");
        string? before = Environment.GetEnvironmentVariable("MELVIZA_DATA_DIR");
        Environment.SetEnvironmentVariable("MELVIZA_DATA_DIR", root);
        try
        {
            Call("Startup", "Initialize");
            Call("MainForm", "StartServices");

            foreach (string folder in new[] { "Download", "Upload", "Posted", "Unmatched", "Logs/UploadLogs" })
                Assert.True(Directory.Exists(Path.Combine(root, folder)), folder);
            string log = Assert.Single(Directory.GetFiles(Path.Combine(root, "Logs"), "dock_log.*.log"));
            Assert.Matches(@"dock_log\.\d{4}-\d\d-\d\d \d\d\.log$", log);
            Assert.Contains("Starting, data folder " + root, File.ReadAllText(log));
            object settings = T("Properties.Settings").GetProperty("Default")!.GetValue(null)!;
            Assert.Equal(true, settings.GetType().GetProperty("bareBones")!.GetValue(settings));
            // No registration yet: the main window opens the Setup window
            Assert.Equal(true, T("MainForm").GetProperty("NeedsRegistration")!.GetValue(null));

            using var db = new SqliteConnection("Data Source=" + Path.Combine(root, "Database2.db"));
            db.Open();
            using var query = db.CreateCommand();
            query.CommandText = "SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name)";
            Assert.Equal("blocked_bands,session_data", query.ExecuteScalar());
        }
        finally
        {
            Call("Application", "Exit");
            Call("MainForm", "WaitForDataThreads", TimeSpan.FromSeconds(10));
            Environment.SetEnvironmentVariable("MELVIZA_DATA_DIR", before);
        }
    }
}
