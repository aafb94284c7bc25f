// Stand-in for codeur.com: serves on 127.0.0.1 the feed and project pages that a test hands it,
// and answers 404 for any other path. It knows nothing of the real site's content.
namespace CodeurProjectWatcher.Stubs;

public sealed class CodeurSiteStub : LocalHttpServer
{
    private readonly Dictionary<string, (string ContentType, string Content)> _pages = new();

    /// <summary>Serves content at the path (e.g. "projects/42") and returns its full URL.</summary>
    public string Serve(string path, string content, string contentType = "text/html; charset=utf-8")
    {
        lock (_pages) _pages["/" + path.TrimStart('/')] = (contentType, content);
        return BaseUrl + path.TrimStart('/');
    }

    protected override (int, string, string) Handle(string method, string pathAndQuery, string authorization, string body)
    {
        lock (_pages)
        {
            return _pages.TryGetValue(pathAndQuery, out var page)
                ? (200, page.ContentType, page.Content)
                : (404, "text/plain", "Not found");
        }
    }
}
