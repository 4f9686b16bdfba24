/*
 * Stand-in for the web API's HTTP/1.1 front end: reads one request at a time from a connection
 * (request line, headers, and a body given by Content-Length or chunked) and writes a response
 * with its Content-Length, so that one connection carries many requests. Request and Response
 * are what the stand-in's endpoints take and give.
 */
using System.Text;

namespace WebApiStub
{
    public sealed class Request
    {
        public string Method = "";
        public string Target = "";
        public string Host = "";
        public string Path = "";
        public string RawQuery = "";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = Array.Empty<byte>();

        public string BodyText => Encoding.UTF8.GetString(Body);

        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

        /// <summary>The query's values, each unescaped ('+' as a space).</summary>
        public Dictionary<string, string> Query => ParseForm(RawQuery);

        public static Dictionary<string, string> ParseForm(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (string part in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? part : part[..eq]).Replace('+', ' '));
                values[key] = eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            }
            return values;
        }
    }

    public sealed class Response
    {
        public int Status;
        public string ContentType = "text/plain; charset=utf-8";
        public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = Array.Empty<byte>();

        public static Response Text(int status, string text, string contentType = "text/plain; charset=utf-8")
            => new Response { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };

        public static Response Json(int status, System.Text.Json.Nodes.JsonNode json)
            => Text(status, json?.ToJsonString() ?? "", "application/json; charset=utf-8");

        public static Response Empty(int status) => new Response { Status = status };
    }

    /// <summary>Reads requests from one connection; null when the other side closed it.</summary>
    public sealed class HttpReader
    {
        private const int MaxHead = 64 * 1024;
        private const int MaxBody = 64 * 1024 * 1024;
        private readonly Stream stream;
        private readonly byte[] buffer = new byte[16 * 1024];
        private int start, end;

        public HttpReader(Stream stream) { this.stream = stream; }

        /// <summary>
        /// Unlike a full HTTP/1.1 server, this reader never sends an interim 100 Continue for a
        /// request with Expect: 100-continue; it reads the body at once, so a client that waits for
        /// that answer sends its body only after its own wait runs out.
        /// </summary>
        public async Task<Request> ReadAsync(CancellationToken cancel)
        {
            string requestLine = await ReadLineAsync(cancel);
            if (string.IsNullOrEmpty(requestLine))
            {
                return null;
            }
            string[] parts = requestLine.Split(' ');
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            {
                throw new InvalidDataException("not an HTTP/1.x request line: " + requestLine);
            }
            var request = new Request { Method = parts[0], Target = parts[1] };
            int headBytes = requestLine.Length;
            string line;
            // A header line folded onto a following line that starts with a space is not joined to
            // the header before it, as HTTP/1.1 asks of a server; it is read as a header line of
            // its own, or dropped if it has no colon.
            while ((line = await ReadLineAsync(cancel)) != "")
            {
                if (line == null || (headBytes += line.Length) > MaxHead)
                {
                    throw new InvalidDataException("request head cut off or too long");
                }
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string name = line[..colon].Trim(), value = line[(colon + 1)..].Trim();
                    request.Headers[name] = request.Headers.TryGetValue(name, out var before) ? before + ", " + value : value;
                }
            }
            if ((request.Header("Transfer-Encoding") ?? "").Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                request.Body = await ReadChunkedAsync(cancel);
            }
            else if (request.Header("Content-Length") is string length)
            {
                if (!int.TryParse(length, out int count) || count < 0 || count > MaxBody)
                {
                    throw new InvalidDataException("bad Content-Length " + length);
                }
                request.Body = await ReadExactlyAsync(count, cancel);
            }
            return request;
        }

        private async Task<byte[]> ReadChunkedAsync(CancellationToken cancel)
        {
            var body = new MemoryStream();
            while (true)
            {
                string sizeLine = await ReadLineAsync(cancel) ?? throw new InvalidDataException("chunk size cut off");
                int size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    // Trailers, up to the blank line.
                    while (!string.IsNullOrEmpty(await ReadLineAsync(cancel))) { }
                    return body.ToArray();
                }
                if (body.Length + size > MaxBody)
                {
                    throw new InvalidDataException("body too long");
                }
                body.Write(await ReadExactlyAsync(size, cancel));
                await ReadLineAsync(cancel);
            }
        }

        private async Task<bool> FillAsync(CancellationToken cancel)
        {
            if (start == end)
            {
                start = end = 0;
            }
            if (end == buffer.Length)
            {
                Array.Copy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }
            int n = await stream.ReadAsync(buffer.AsMemory(end), cancel);
            end += n;
            return n > 0;
        }

        private async Task<string> ReadLineAsync(CancellationToken cancel)
        {
            var line = new StringBuilder();
            while (true)
            {
                if (start == end && !await FillAsync(cancel))
                {
                    return line.Length == 0 ? null : line.ToString();
                }
                byte b = buffer[start++];
                if (b == '\n')
                {
                    return line.ToString().TrimEnd('\r');
                }
                if (line.Length > MaxHead)
                {
                    throw new InvalidDataException("line too long");
                }
                line.Append((char)b);
            }
        }

        private async Task<byte[]> ReadExactlyAsync(int count, CancellationToken cancel)
        {
            byte[] data = new byte[count];
            int have = 0;
            while (have < count)
            {
                if (start == end && !await FillAsync(cancel))
                {
                    throw new InvalidDataException("body cut off");
                }
                int n = Math.Min(count - have, end - start);
                Array.Copy(buffer, start, data, have, n);
                start += n;
                have += n;
            }
            return data;
        }
    }

    public static class HttpWriter
    {
        public static async Task WriteAsync(Stream stream, Response response, bool headOnly, CancellationToken cancel)
        {
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
            foreach (var header in response.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            if (response.Status != 204 && response.Status != 304)
            {
                head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
                head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
            }
            head.Append("\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), cancel);
            if (!headOnly && response.Status != 204 && response.Status != 304)
            {
                await stream.WriteAsync(response.Body, cancel);
            }
            await stream.FlushAsync(cancel);
        }

        /// <summary>
        /// Status codes missing from this table get "Status " plus the code in place of their
        /// registered reason phrase; HTTP/1.1 clients are not to rely on the phrase.
        /// </summary>
        public static string Reason(int status) => status switch
        {
            200 => "OK", 201 => "Created", 204 => "No Content", 302 => "Found", 400 => "Bad Request",
            401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed",
            502 => "Bad Gateway", 503 => "Service Unavailable", _ => "Status " + status,
        };
    }
}
