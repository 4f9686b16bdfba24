/*
 * Stand-in for the way to the web API hosts: the program's manual proxy (settings manualProxy with
 * MainForm.proxyHost/proxyPort) names this server on 127.0.0.1. It accepts CONNECT to the hosts
 * the program's code names, answers 200, terminates TLS there with a certificate for the host
 * that CertificateAuthority signs, and serves that host's requests from WebApiState. Requests sent
 * to it directly (not through a tunnel) under /admin/ drive and show the state; plain-HTTP proxy
 * requests for hosts on this machine (127.0.0.1) are passed on to them. Idle connections close
 * after two minutes; Dispose stops everything.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace WebApiStub
{
    public sealed class StandInServer : IDisposable
    {
        /// <summary>The hosts the program's code names for its web API.</summary>
        public static readonly string[] ApiHosts =
        {
            "api.melviza.com", "api.melviza.example", "dock.melviza.com", "dock.melviza.example",
            "processing.melviza.com", "static.melviza.com", "api.pool-service.example",
        };

        private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(2);
        private static readonly HttpClient Direct = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false });
        private readonly TcpListener listener;
        private readonly CertificateAuthority authority;
        private readonly CancellationTokenSource stop = new();
        private readonly Task acceptLoop;

        public WebApiState State { get; }
        public int Port { get; }

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port, then read Port).</summary>
        public StandInServer(WebApiState state, CertificateAuthority authority, int port = 0)
        {
            State = state;
            this.authority = authority;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            acceptLoop = AcceptAsync();
        }

        /// <summary>
        /// In-process start for tests: seed is the seed file's JSON text, the certificate authority
        /// comes from the folder WEBAPI_CA_DIR names.
        /// </summary>
        public static StandInServer Start(string seed)
        {
            string folder = Environment.GetEnvironmentVariable("WEBAPI_CA_DIR")
                ?? throw new InvalidOperationException("WEBAPI_CA_DIR is not set: run under stubs/run-with-stand-ins.sh");
            return new StandInServer(WebApiState.FromSeed(seed), new CertificateAuthority(folder));
        }

        private async Task AcceptAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stop.Token);
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var reader = new HttpReader(stream);
                    Request first = await NextAsync(reader);
                    if (first == null)
                    {
                        return;
                    }
                    if (first.Method == "CONNECT")
                    {
                        string host = first.Target.Split(':')[0];
                        if (!ApiHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                        {
                            await HttpWriter.WriteAsync(stream, Response.Text(502, "This stand-in serves only the web API hosts"), false, stop.Token);
                            return;
                        }
                        await HttpWriter.WriteAsync(stream, new Response { Status = 200, Headers = { ["Connection"] = "keep-alive" } }, true, stop.Token);
                        using var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = authority.For(host),
                            ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 },
                        }, stop.Token);
                        await ServeRequestsAsync(tls, new HttpReader(tls), null, host);
                    }
                    else
                    {
                        await ServeRequestsAsync(stream, reader, first, null);
                    }
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is OperationCanceledException
                    || ex is System.Security.Authentication.AuthenticationException)
                {
                    // The client went away or sent something that is not HTTP: the connection ends.
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Web API stand-in: " + ex);
                }
            }
        }

        private async Task<Request> NextAsync(HttpReader reader)
        {
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            idle.CancelAfter(IdleLimit);
            return await reader.ReadAsync(idle.Token);
        }

        /// <summary>
        /// Serves requests until the client closes. host is the tunnel's host; null for requests
        /// sent straight to the stand-in: proxy requests for a host on this machine are passed on, the
        /// rest are for the admin paths.
        /// </summary>
        private async Task ServeRequestsAsync(Stream stream, HttpReader reader, Request request, string host)
        {
            while ((request ??= await NextAsync(reader)) != null)
            {
                int query = request.Target.IndexOf('?');
                request.Path = query < 0 ? request.Target : request.Target[..query];
                request.RawQuery = query < 0 ? "" : request.Target[(query + 1)..];
                Response response;
                if (host != null)
                {
                    request.Host = host;
                    response = State.Handle(request);
                }
                else if (Uri.TryCreate(request.Target, UriKind.Absolute, out Uri target) && target.Scheme == Uri.UriSchemeHttp && target.IsLoopback)
                {
                    response = await ForwardAsync(request, target);
                }
                else
                {
                    request.Host = "127.0.0.1";
                    response = Admin(request);
                }
                bool close = string.Equals(request.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase);
                if (close)
                {
                    response.Headers["Connection"] = "close";
                }
                await HttpWriter.WriteAsync(stream, response, request.Method == "HEAD", stop.Token);
                if (close)
                {
                    return;
                }
                request = null;
            }
        }

        /// <summary>
        /// As a proxy passes on what it doesn't answer itself: a plain-HTTP request for a host on
        /// this machine goes to it, and its answer (status, type and body) comes back.
        /// </summary>
        private async Task<Response> ForwardAsync(Request request, Uri target)
        {
            using var message = new HttpRequestMessage(new HttpMethod(request.Method), target);
            if (request.Body.Length > 0)
            {
                message.Content = new ByteArrayContent(request.Body);
            }
            try
            {
                using HttpResponseMessage reply = await Direct.SendAsync(message, stop.Token);
                return new Response { Status = (int)reply.StatusCode, ContentType = reply.Content.Headers.ContentType?.ToString() ?? "application/octet-stream", Body = await reply.Content.ReadAsByteArrayAsync(stop.Token) };
            }
            catch (HttpRequestException ex)
            {
                return Response.Text(502, ex.Message);
            }
        }

        /// <summary>
        /// GET /admin/state shows the state; POST /admin/commands {dock, command, requestor} queues a
        /// command for a dock.
        /// </summary>
        private Response Admin(Request request)
        {
            try
            {
                switch (request.Method + " " + request.Path)
                {
                    case "GET /admin/state":
                        return Response.Json(200, State.Snapshot());
                    case "POST /admin/commands":
                        var command = JsonNode.Parse(request.BodyText);
                        State.QueueCommand((string)command?["dock"], (string)command?["command"], (string)command?["requestor"] ?? "Admin");
                        return Response.Json(201, State.Snapshot()["commands"]);
                    default:
                        return Response.Text(400, "Send web API requests through this proxy (CONNECT); only /admin/ is served here");
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is InvalidOperationException || ex is FormatException)
            {
                return Response.Text(400, ex.Message);
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
            try { acceptLoop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }
    }
}
