/*
 * Starts a loopback TCP listener and accepts connections in a background loop, serving each one on
 * its own task. That task optionally wraps the stream in server-side TLS, reads the request head,
 * records it in Requests, and writes back whatever bytes the handler returns. Response and Json
 * build a complete HTTP/1.1 response for handlers to return. Disposing stops the listener, which
 * ends the accept loop.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BeltaNex.Scanner;

/// <summary>
/// A one-request-per-connection HTTP server on 127.0.0.1, optionally over TLS. The handler gets
/// the request head and returns the whole response.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly TcpListener listener;
    internal List<string> Requests { get; } = [];
    /// <summary>
    /// With port 0 the OS picks a free port; this reads the one actually bound.
    /// </summary>
    internal int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    internal LocalServer(Func<string, byte[]> handler, X509Certificate2? certificate = null, int port = 0)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Once Dispose stops the listener, the pending accept throws and the loop exits.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            Stream stream = client.GetStream();
                            if (certificate is not null)
                            {
                                var tls = new SslStream(stream);
                                await tls.AuthenticateAsServerAsync(certificate);
                                stream = tls;
                            }
                            var head = new StringBuilder();
                            var one = new byte[1];
                            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
                            // Connections run on parallel tasks, so writes to the shared list are
                            // locked.
                            lock (Requests) Requests.Add(head.ToString());
                            await stream.WriteAsync(handler(head.ToString()));
                        }
                        catch (Exception) { }
                    }
                });
            }
        });
    }

    /// <summary>
    /// The blank line follows headers directly, so any extra headers must end with their own
    /// "\r\n", for example "X-A: 1\r\n".
    /// </summary>
    internal static byte[] Response(string status, string type, byte[] body, string headers = "") =>
        [.. Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n{headers}\r\n"), .. body];

    internal static byte[] Json(string body, string status = "200 OK") => Response(status, "application/json", Encoding.UTF8.GetBytes(body));

    public void Dispose() => listener.Stop();
}
