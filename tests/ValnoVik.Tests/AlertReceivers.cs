/*
 * Two loopback servers that alert tests point their senders at. HttpReceiver answers every HTTP
 * request with 200 and a JSON body of {} and queues what it received. SmtpReceiver speaks enough
 * plain SMTP to accept mail and queues each message's sender, recipients and text. Each
 * constructor starts an accept loop on a background task, so the receiver is listening as soon as
 * it is constructed. Tests read the concurrent queues from their own thread while the loops fill
 * them. Dispose closes the listener, which makes the pending accept throw and ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValnoVik.Tests;

/// <summary>
/// Stand-in for a webhook or ntfy server: an HTTP listener on loopback that records every request
/// (method, path, headers, body) and answers 200.
/// </summary>
internal sealed class HttpReceiver : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Filled by the loop in the order requests are answered. A test may read it while the loop is
    /// still adding, which is why a concurrent queue is used.
    /// </summary>
    public readonly ConcurrentQueue<(string Method, string Path, WebHeaderCollection Headers, string Body)> Requests = new();

    public HttpReceiver()
    {
        // HttpListener prefixes need an explicit port, so a free one is taken from
        // StandInGameServer.FreePort first and then bound through the prefix.
        Port = StandInGameServer.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // Fire-and-forget: the loop runs until the listener stops listening.
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Close in Dispose makes the pending GetContextAsync throw. Any exception here ends
            // the loop quietly.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            Requests.Enqueue((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, (WebHeaderCollection)context.Request.Headers, body));
            var answer = Encoding.UTF8.GetBytes("{}");
            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            // Closing the response sends the 200 and the body. Until then the sender's request
            // does not complete.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Stand-in for a mail server: plain SMTP (no TLS, no auth) on loopback that keeps each message's
/// envelope and data.
/// </summary>
internal sealed class SmtpReceiver : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port. The constructor reads the chosen port back after
    /// Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public readonly ConcurrentQueue<(string From, List<string> To, string Data)> Messages = new();

    public SmtpReceiver()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }

    private async Task LoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            // Each connection is served on its own task, so a client that is still talking does
            // not hold up the next accept.
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        using (var reader = new StreamReader(stream, Encoding.ASCII))
        using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
        {
            writer.WriteLine("220 localhost SMTP stand-in");
            string from = "";
            var to = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // The verb is the first space-separated word, uppercased, so "ehlo" and "EHLO"
                // match alike. Unknown verbs fall through to a plain 250 OK.
                var verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb is "EHLO" or "HELO") writer.WriteLine("250 localhost");
                else if (line.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase)) { from = line.Substring(10).Trim(' ', '<', '>'); writer.WriteLine("250 OK"); }
                else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase)) { to.Add(line.Substring(8).Trim(' ', '<', '>')); writer.WriteLine("250 OK"); }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    // Lines are gathered until a lone "." arrives. A leading ".." loses one dot,
                    // which undoes SMTP dot-stuffing, so a sent line "..x" is stored as ".x".
                    // AppendLine ends each line with the platform newline.
                    var data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line.StartsWith("..") ? line.Substring(1) : line);
                    // The recipient list is copied before it is cleared, so a second message on
                    // the same connection carries only its own RCPT TO addresses.
                    Messages.Enqueue((from, to.ToList(), data.ToString()));
                    to.Clear();
                    writer.WriteLine("250 OK queued");
                }
                else if (verb == "QUIT") { writer.WriteLine("221 Bye"); return; }
                else writer.WriteLine("250 OK");
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
