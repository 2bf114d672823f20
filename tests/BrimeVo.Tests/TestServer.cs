/*
 * Local HTTP helper for the tests. It binds a TcpListener to port 0 to get a free port, releases
 * it and has HttpListener listen there. A background loop records each request's path, body and
 * Authorization header, then answers with the handler's status and bytes. Parallel tests are
 * turned off for the assembly because the tests change shared environment variables, the current
 * directory and files beside the executable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrimeVo.Tests;

/// <summary>
/// An HttpListener on 127.0.0.1 that answers every request through the test's handler and keeps
/// each request's path and body.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<(string Path, string Body, string? Authorization)> Requests { get; } = new();

    public TestServer(Func<string, (int Status, byte[] Body)> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var path = context.Request.Url!.AbsolutePath;
                // The request is recorded before the handler runs, so an error reply is still
                // logged.
                lock (Requests) Requests.Add((path, reader.ReadToEnd(), context.Request.Headers["Authorization"]));
                // The handler gets only AbsolutePath, so query strings never affect the reply.
                var (status, body) = handler(path);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
    }

    public static (int, byte[]) Text(int status, string body) => (status, Encoding.UTF8.GetBytes(body));

    public void Dispose() => _listener.Close();
}

internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets a unique "brimevo-" temp folder, which is deleted recursively on Dispose.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("brimevo-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}
