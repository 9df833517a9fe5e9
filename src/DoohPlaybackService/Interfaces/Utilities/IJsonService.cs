/*
 * Deserializes a JSON string into T; callers handle a null result.
 */
namespace DoohPlaybackService.Interfaces.Utilities;

public interface IJsonService
{
    T? Deserialize<T>(string json);
}
