using Microsoft.Extensions.Caching.Memory;

namespace DoohPlaybackService.Utilities;

/// <summary>
///     Time-limited cache: an entry lives the given number of seconds, then it is created anew.
/// </summary>
public class Cache<T> : IDisposable
{
    private readonly MemoryCache memoryCache = new(new MemoryCacheOptions());
    private readonly TimeSpan entryLifetime;

    /// <summary>
    /// entryLifetimeSeconds must be positive. The memory cache rejects a non-positive lifetime when
    /// an entry is created.
    /// </summary>
    public Cache(int entryLifetimeSeconds)
    {
        entryLifetime = TimeSpan.FromSeconds(entryLifetimeSeconds);
    }

    public T GetOrCreate(string key, Func<T> createItem)
        => memoryCache.GetOrCreate(key, entry =>
        {
            // The expiry is absolute, so reads do not extend the lifetime. createItem runs again
            // only after the entry lapses.
            entry.AbsoluteExpirationRelativeToNow = entryLifetime;
            return createItem();
        });

    public void Dispose() => memoryCache.Dispose();
}
