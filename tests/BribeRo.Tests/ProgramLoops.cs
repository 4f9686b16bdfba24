/*
 * The program's own worker loops as a test runs them: each started on its own thread with the reset
 * event that ends it, and stopped as MainForm.CloseAllThreads stops them (the event set), joined,
 * and the event reset so the loop can be started again by a later test.
 */
namespace BribeRo.Tests;

sealed class ProgramLoops : IDisposable
{
    readonly List<(Thread Thread, ManualResetEvent Stop)> running = new();

    public void Start(ThreadStart loop, ManualResetEvent stop)
    {
        var thread = new Thread(loop) { IsBackground = true };
        running.Add((thread, stop));
        thread.Start();
    }

    public void Dispose()
    {
        foreach (var (_, stop) in running) stop.Set();
        foreach (var (thread, _) in running)
            if (!thread.Join(30000)) throw new TimeoutException("a program loop did not stop");
        foreach (var (_, stop) in running) stop.Reset();
        running.Clear();
    }

    /// <summary>After the program has exited (CloseAllThreads set every loop's event), opens every
    /// loop's event again so that later tests can start the loops afresh.</summary>
    public static void ReopenAfterExit()
    {
        foreach (var type in typeof(windowsClubProject.MainForm).Assembly.GetTypes())
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                if (field.FieldType == typeof(ManualResetEvent) && !type.ContainsGenericParameters)
                    ((ManualResetEvent?)field.GetValue(null))?.Reset();
    }
}
