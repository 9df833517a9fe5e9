/*
 * String cache keyed by resource, filled by the given factory on a miss.
 */
namespace DoohPlaybackService.Interfaces.Communication.Rest;

public interface IPlayerClientCache : IDisposable
{
    string GetOrCreate(string key, Func<string> createItem);
}
