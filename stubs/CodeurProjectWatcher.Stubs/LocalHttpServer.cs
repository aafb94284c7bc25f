// Stand-in base: a plain HTTP server on 127.0.0.1 and a free port, for the stand-ins of the
// codeur.com site and of the OpenAI API. Not a copy of either; each request goes to Handle.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CodeurProjectWatcher.Stubs;

public abstract class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected LocalHttpServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Ends with a slash, e.g. "http://127.0.0.1:41234/".</summary>
    public string BaseUrl { get; }

    protected abstract (int Status, string ContentType, string Body) Handle(string method, string pathAndQuery, string authorization, string body);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            (int status, string contentType, string responseBody) = Handle(
                context.Request.HttpMethod,
                context.Request.Url!.PathAndQuery,
                context.Request.Headers["Authorization"] ?? "",
                body);

            var bytes = Encoding.UTF8.GetBytes(responseBody);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        GC.SuppressFinalize(this);
    }
}
