/*
 * Chooses the run mode from the arguments and refuses to run anywhere but Windows. The shared-PC
 * flags print their changes and exit. --check and --install run one check in the console, with
 * progress written to Console.WriteLine. Otherwise the service manager takes over, running
 * UpdateRunner.Run on a background thread until stop or shutdown cancels the token.
 */
using System.ServiceProcess;
using BribeRo.Updates;

namespace BribeRo.Updater;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("The MELVIZA Updater runs on Windows only.");
            return 1;
        }

        // Run by an administrator to set up a shared PC, and to undo it.
        if (args.Contains("--setup-shared-pc"))
        {
            var changes = SharedPcSetup.Apply();
            foreach (var change in changes) Console.WriteLine(change);
            if (changes.Count == 0) Console.WriteLine("shared PC set-up: already done");
            // Exit code 1 when any reported line contains "could not", otherwise 0.
            return changes.Exists(l => l.Contains("could not")) ? 1 : 0;
        }
        if (args.Contains("--remove-shared-pc"))
        {
            foreach (var change in SharedPcSetup.Remove()) Console.WriteLine(change);
            return 0;
        }

        // Check against the feed from the command line, printing what happens.
        if (args.Contains("--check") || args.Contains("--install"))
        {
            var runner = new UpdateRunner(Console.WriteLine);
            runner.Startup();
            // Startup runs before Check. The first argument is true only when --install is among
            // the arguments.
            runner.Check(args.Contains("--install"), requested: true, CancellationToken.None);
            return 0;
        }
        ServiceBase.Run(new UpdaterService());
        return 0;
    }
}

internal sealed class UpdaterService : ServiceBase
{
    private readonly CancellationTokenSource stop = new();
    private Thread? worker;

    public UpdaterService()
    {
        ServiceName = WindowsUpdates.ServiceName;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        // Running the work on its own thread lets OnStart return promptly to the service control
        // manager. Null is passed where the console path passes Console.WriteLine.
        worker = new Thread(() => new UpdateRunner(null).Run(stop.Token))
        {
            IsBackground = true,
            Name = "Updater"
        };
        worker.Start();
    }

    protected override void OnStop() => Shutdown();
    protected override void OnShutdown() => Shutdown();

    private void Shutdown()
    {
        stop.Cancel();
        // Waits at most ten seconds for the worker to see the cancellation; as a background
        // thread, it then ends with the process.
        worker?.Join(TimeSpan.FromSeconds(10));
    }
}
