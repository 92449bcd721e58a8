/*
 * Listens on a free loopback port and answers each request in a background loop from the given
 * function. Requests counts the hits, and LastBody keeps the latest request body for assertions.
 * The constructor saves settings pointing at the listener. Dispose closes it, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CallHook;

namespace Program.Tests;

/// Answers for the license and release server on a free loopback port, and points
/// GlobalSettings.Server at itself.
sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public int Requests;
    public string LastBody = "";

    public FakeServer(Func<string, (int Status, string Body)> answer)
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Closing the listener makes GetContextAsync throw, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref Requests);
                LastBody = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // The function receives only the path, e.g. "/license/activate".
                var (status, body) = answer(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
        PointAt(url);
    }

    /// The address of a port that nothing listens on.
    public static string Unreachable() => $"http://127.0.0.1:{FreePort()}";

    public static void PointAt(string server)
    {
        var s = GlobalSettings.Instance.Clone();
        s.Server = server;
        s.Save();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. It is released again so the caller can bind it, or
        // so that Unreachable finds nothing answering there.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
