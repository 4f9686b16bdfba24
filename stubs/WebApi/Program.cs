/*
 * Stand-in for the club web API, run as a process (tests may also host StandInServer in-process).
 * Files: WebApiState.cs replaces the web API's endpoints and data; StandInServer.cs the way to its
 * hosts (the program's manual proxy, CONNECT and TLS); CertificateAuthority.cs the hosts'
 * certificates; HttpMessages.cs the HTTP/1.1 front end.
 *   WebApiStub --seed <file.json> [--port <n>]
 * listens on 127.0.0.1:<port> (default 8443) for 480 minutes, with
 * the certificate authority in the folder WEBAPI_CA_DIR names (setup.sh sets it).
 */
namespace WebApiStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string seed = null;
            int port = 8443, minutes = 480;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--seed": seed = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    default: seed = null; i = args.Length; break;
                }
            }
            if (seed == null)
            {
                Console.Error.WriteLine("usage: WebApiStub --seed <file.json> [--port <n>]");
                return 2;
            }
            string folder = Environment.GetEnvironmentVariable("WEBAPI_CA_DIR");
            if (folder == null)
            {
                Console.Error.WriteLine("WEBAPI_CA_DIR is not set: run under stubs/run-with-stand-ins.sh");
                return 2;
            }
            using var server = new StandInServer(WebApiState.FromSeed(File.ReadAllText(seed)), new CertificateAuthority(folder), port);
            Console.WriteLine("Web API stand-in on 127.0.0.1:" + server.Port + " (manual proxy), admin at http://127.0.0.1:" + server.Port + "/admin/state, for " + minutes + " minutes");
            // Not disposed: ProcessExit may still set it as the process ends.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait(TimeSpan.FromMinutes(minutes));
            return 0;
        }
    }
}
