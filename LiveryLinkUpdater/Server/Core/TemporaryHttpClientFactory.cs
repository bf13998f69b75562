/*
 * Hands out HttpClient instances that share one lazily created HttpClientHandler; clients leave it
 * open, and disposing the factory disposes it only if it was created.
 */
using System.Net.Http;

namespace LiveryLink.Server.Core;

public sealed class TemporaryHttpClientFactory : IHttpClientFactory, IDisposable
{
    public HttpClient CreateClient(string name)
    {
        return new(_handlerLazy.Value, disposeHandler: false);
    }

    public void Dispose()
    {
        if (_handlerLazy.IsValueCreated)
        {
            _handlerLazy.Value.Dispose();
        }
    }
    private readonly Lazy<HttpMessageHandler> _handlerLazy = new(() => new HttpClientHandler());
}
