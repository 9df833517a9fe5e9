/*
 * Time-limited string cache for player web-service results. Its lifetime setting is read from
 * configuration once at construction, and lookups are passed straight to Cache<string>.
 */
using DoohPlaybackService.Interfaces.Communication.Rest;
using DoohPlaybackService.Utilities;
using Microsoft.Extensions.Options;

namespace DoohPlaybackService.Communication.Rest.Player;

public class PlayerClientCache : IPlayerClientCache
{
    private readonly Cache<string> cache;
    private bool isDisposed;

    public PlayerClientCache(IOptionsMonitor<Config> config)
    {
        // Read only here, so later option changes do not alter an existing cache.
        var playerWebServicesCacheSeconds = config.CurrentValue.DoohPlaybackService.PlayerWebServicesCacheSeconds;
        this.cache = new Cache<string>(playerWebServicesCacheSeconds);
    }

    public string GetOrCreate(string key, Func<string> createItem)
        => this.cache.GetOrCreate(key, createItem);

    #region IDisposable

    public void Dispose()
    {
        this.Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls a no-op.
        if (this.isDisposed) return;

        if (disposing)
        {
            this.cache.Dispose();
        }

        this.isDisposed = true;
    }

    #endregion
}
