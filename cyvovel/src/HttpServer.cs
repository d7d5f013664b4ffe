/*
 * Serves the player data sync over HTTP/1.1 from one background accept thread. Each accepted
 * connection goes to the thread pool, where Serve reads exactly one request through Answer. Answer
 * parses the request line, the headers and a fixed-length or chunked body, then routes sync paths
 * to SyncService.Handle, and Write sends the result before the connection closes. The _running
 * flag is shared by Start, Stop and the accept loop, and it is what lets the loop tell a shutdown
 * from an accept failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using cyvovel.Sync;

namespace cyvovel
{
    /// <summary>
    /// The HTTP/1.1 server of the player data sync: one request per connection, handed to
    /// <see cref="SyncService"/>, and answered with "Connection: close".
    /// </summary>
    public sealed class HttpServer
    {
        private readonly TcpListener _listener;
        private readonly SyncService _sync;
        /// <summary>
        /// Written by Start and Stop and read by the accept thread; volatile, so the loop sees the
        /// change Stop makes.
        /// </summary>
        private volatile bool _running;

        public HttpServer(IPAddress address, int port, SyncService sync)
        {
            // A null address listens on every interface.
            _listener = new TcpListener(address ?? IPAddress.Any, port);
            _sync = sync;
        }

        public void Start()
        {
            try
            {
                _listener.Start();
            }
            catch (SocketException e)
            {
                throw new IOException("HTTP sync: cannot listen on TCP " + _listener.LocalEndpoint + ": " + e.Message, e);
            }
            // Set before the thread starts, or the loop could read false and end at once.
            _running = true;
            new Thread(Run) { IsBackground = true, Name = "HTTP sync" }.Start();
            Log.Info("HTTP sync on TCP " + _listener.LocalEndpoint);
        }

        public void Stop()
        {
            // Cleared before the listener stops: stopping makes the blocked AcceptTcpClient throw,
            // and Run then breaks out instead of logging a warning.
            _running = false;
            _listener.Stop();
        }

        private void Run()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    if (!_running) break;
                    Log.Warning("HTTP sync: accept failed: " + e.Message);
                    continue;
                }
                // client is declared inside the loop, so each queued item serves its own
                // connection while the loop goes back to accepting.
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            string peer = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            using (client)
            {
                try
                {
                    // With ten-second timeouts, a peer that stalls in mid-request makes a read
                    // fail with an IOException, which is logged below as a warning.
                    client.ReceiveTimeout = client.SendTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    // Reads go through a BufferedStream because ReadLine takes one byte at a time;
                    // the interim 100 Continue and the answer go straight to the network stream.
                    Write(stream, Answer(new BufferedStream(stream), stream, peer));
                }
                catch (IOException e)
                {
                    Log.Warning(peer + ": HTTP sync: " + e.Message);
                }
                catch (Exception e)
                {
                    // A request that fails ends its connection, never the server.
                    Log.Error(peer + ": HTTP sync: " + e);
                }
            }
        }

        /// <summary>Reads one request and gives its answer; "100 Continue" goes out on the way when asked for.</summary>
        private HttpAnswer Answer(Stream input, Stream output, string peer)
        {
            try
            {
                // The request line must split on single spaces into exactly method, target and
                // version, so a double space also gives a 400.
                string[] request = ReadLine(input).Split(' ');
                if (request.Length != 3 || !request[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                    throw new InvalidDataException("not an HTTP request");
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string line = ReadLine(input); line.Length > 0; line = ReadLine(input))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) throw new InvalidDataException("malformed header");
                    // Header names compare case-insensitively, and a repeated header keeps its
                    // last value.
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                string value;
                // Only the exact value chunked counts; any other Transfer-Encoding falls back to
                // Content-Length.
                bool chunked = headers.TryGetValue("Transfer-Encoding", out value) && value.Equals("chunked", StringComparison.OrdinalIgnoreCase);
                long length = 0;
                // Content-Length is ignored for a chunked body. NumberStyles.None admits digits
                // only, so a sign gives a 400, and a missing header means an empty body.
                if (!chunked && headers.TryGetValue("Content-Length", out value)
                    && !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out length))
                    throw new InvalidDataException("malformed Content-Length");
                // Checked before the 100 Continue and before any body is read, so a client that
                // waits for Continue never sends an oversize body.
                if (length > SyncService.MaxBody)
                    return TooLarge();
                if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    output.Write(proceed, 0, proceed.Length);
                }
                byte[] body = chunked ? ReadChunked(input) : ReadExactly(input, (int)length);
                if (body == null)
                    return TooLarge();

                // The query string is dropped, and the path is routed only after the body has been
                // read in full.
                string path = request[1].Split('?')[0];
                if (!SyncService.IsSyncPath(path))
                    return HttpAnswer.Text("404 Not Found", "not found");
                return _sync.Handle(request[0], path, body, peer);
            }
            catch (InvalidDataException e)
            {
                Log.Warning(peer + ": HTTP sync: " + e.Message);
                return HttpAnswer.Text("400 Bad Request", e.Message);
            }
        }

        private static HttpAnswer TooLarge()
        {
            return HttpAnswer.Text("413 Payload Too Large", "more than " + SyncService.MaxBody + " bytes");
        }

        /// <summary>The de-chunked body; null when it grows past <see cref="SyncService.MaxBody"/>.</summary>
        private static byte[] ReadChunked(Stream input)
        {
            var body = new MemoryStream();
            while (true)
            {
                int size;
                // Chunk extensions after a semicolon are cut off and the size is read as hex, so
                // 1a gives 26. Hex parsing into an int wraps, so FFFFFFFF gives -1, and the size
                // check refuses it.
                if (!int.TryParse(ReadLine(input).Split(';')[0].Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) || size < 0)
                    throw new InvalidDataException("malformed chunk size");
                // The running total is checked before the chunk is read, so an oversize chunk is
                // never buffered.
                if (body.Length + size > SyncService.MaxBody)
                    return null;
                if (size == 0)
                    break;
                byte[] chunk = ReadExactly(input, size);
                body.Write(chunk, 0, chunk.Length);
                // The CR LF after the chunk data must read as an empty line; anything else means
                // the data ran past its size.
                if (ReadLine(input).Length != 0)
                    throw new InvalidDataException("chunk longer than its size");
            }
            // The trailer ends with an empty line.
            while (ReadLine(input).Length > 0) { }
            return body.ToArray();
        }

        private static byte[] ReadExactly(Stream input, int count)
        {
            byte[] data = new byte[count];
            // Read may return fewer bytes than asked, so the method loops; a read of zero means
            // the peer closed early.
            for (int read = 0, n; read < count; read += n)
                if ((n = input.Read(data, read, count - read)) == 0)
                    throw new InvalidDataException("body shorter than announced");
            return data;
        }

        /// <summary>One line without its CR LF.</summary>
        private static string ReadLine(Stream input)
        {
            var line = new StringBuilder();
            // Each byte becomes one char without decoding. A bare LF also ends a line, since only
            // a trailing CR is trimmed.
            for (int b = input.ReadByte(); b != '\n'; b = input.ReadByte())
            {
                if (b < 0) throw new InvalidDataException("connection closed in the request");
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        private static void Write(Stream output, HttpAnswer answer)
        {
            // Content-Length counts the body bytes, and Connection: close matches the one request
            // per connection.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + answer.Status + "\r\nContent-Type: " + answer.ContentType
                + "\r\nContent-Length: " + answer.Body.Length + "\r\nConnection: close\r\n\r\n");
            output.Write(head, 0, head.Length);
            output.Write(answer.Body, 0, answer.Body.Length);
        }
    }
}
