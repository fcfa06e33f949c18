using System.Net;

namespace lollipop.Tests;

/// <summary>
/// An HTTP server on this machine for one test: it answers each path in Files with its bytes and
/// anything else with 404, and counts the requests.
/// </summary>
public sealed class LocalServer : IDisposable {
    private readonly HttpListener listener = new();
    public Dictionary<string, byte[]> Files { get; } = [];
    public int Requests;
    public string Address { get; }

    public LocalServer() {
        for (int port = Random.Shared.Next(20000, 60000); ; port++) {
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            try { listener.Start(); break; } catch (HttpListenerException) { listener.Prefixes.Clear(); }
        }
        Task.Run(Serve);
    }

    private async Task Serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            Interlocked.Increment(ref Requests);
            if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
                await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
