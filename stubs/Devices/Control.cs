/*
 * Shared plumbing of the device stand-ins: the control channel through which a run or a test drives
 * a stand-in (dock a band, lift it, finish its swim, swipe a card...). It is a Unix socket
 * {dir}/{name}.sock, dir being $STANDINS_DEVICES (set by stubs/Devices/setup.sh) or the temp
 * folder. Each line sent is one command, words split on spaces; the stand-in answers one line,
 * "ok ..." or "error ...". The socket appears only once the stand-in is ready, so a client that
 * can connect may use the device. "quit" ends the stand-in; so does its parent's exit, and a
 * lifetime limit, so a stand-in never outlives its run.
 */
using System.Net.Sockets;
using System.Text;

namespace DeviceStubs
{
    public sealed class Control : IDisposable
    {
        private readonly Socket listener;
        private readonly Func<string[], string> handler;
        private readonly ManualResetEventSlim quit = new ManualResetEventSlim();
        private readonly object gate = new object();
        public string SocketPath { get; }

        /// <summary>Where the control socket of the stand-in named name lives.</summary>
        public static string PathFor(string name)
        {
            var dir = Environment.GetEnvironmentVariable("STANDINS_DEVICES");
            if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.GetTempPath();
            return System.IO.Path.Combine(dir, name + ".sock");
        }

        /// <summary>Starts answering commands; handler gets the words of a line and returns the reply
        /// (called under one lock, so commands never overlap).</summary>
        public Control(string name, Func<string[], string> handler)
        {
            this.handler = handler;
            SocketPath = PathFor(name);
            File.Delete(SocketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            listener.Listen(8);
            new Thread(AcceptLoop) { IsBackground = true, Name = "control " + name }.Start();
        }

        private void AcceptLoop()
        {
            while (!quit.IsSet)
            {
                Socket client;
                try { client = listener.Accept(); } catch { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket client)
        {
            using var stream = new NetworkStream(client, true);
            using var reader = new StreamReader(stream, Encoding.ASCII);
            using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    string reply;
                    if (words[0] == "quit") { reply = "ok"; quit.Set(); }
                    else
                    {
                        try { lock (gate) reply = handler(words); }
                        catch (Exception e) { reply = "error " + e.Message.Replace('\n', ' '); }
                    }
                    writer.WriteLine(reply);
                }
            }
            catch (IOException) { }
        }

        /// <summary>Blocks until "quit", the parent process's exit, or an hour.</summary>
        public void WaitForQuit()
        {
            int parent = getppid();
            var deadline = Environment.TickCount64 + 3600 * 1000L;
            while (!quit.Wait(200))
            {
                if (getppid() != parent || Environment.TickCount64 > deadline) break;
            }
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int getppid();

        /// <summary>Client side: sends one command to the stand-in named name and returns its reply;
        /// waits up to timeoutMs for the stand-in to be ready.</summary>
        public static string Send(string name, string command, int timeoutMs = 10000)
        {
            var deadline = Environment.TickCount64 + timeoutMs;
            while (true)
            {
                try
                {
                    using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    socket.Connect(new UnixDomainSocketEndPoint(PathFor(name)));
                    using var stream = new NetworkStream(socket, true);
                    stream.ReadTimeout = timeoutMs;
                    stream.Write(Encoding.ASCII.GetBytes(command + "\n"));
                    using var reader = new StreamReader(stream, Encoding.ASCII);
                    return reader.ReadLine();
                }
                catch (SocketException) when (Environment.TickCount64 < deadline)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            quit.Set();
            listener.Dispose();
            try { File.Delete(SocketPath); } catch { }
        }
    }
}
