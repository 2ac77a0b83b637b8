using System.Net;

namespace TORVATRA.UsbFlasher.Tests;

/// <summary>An HttpClient handler that serves the files a test made, by path (the query is ignored); anything else is 404.</summary>
internal sealed class ServedFiles : HttpMessageHandler
{
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);

    public ServedFiles Add(string path, string text) => Add(path, System.Text.Encoding.UTF8.GetBytes(text));

    public ServedFiles Add(string path, byte[] content)
    {
        _files[path] = content;
        return this;
    }

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = _files.TryGetValue(request.RequestUri!.AbsolutePath, out var content)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new ByteArrayContent([]) };
        return Task.FromResult(response);
    }
}
