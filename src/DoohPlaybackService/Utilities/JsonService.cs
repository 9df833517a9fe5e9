using System.Text.Json;
using DoohPlaybackService.Interfaces.Utilities;

namespace DoohPlaybackService.Utilities;

public class JsonService : IJsonService
{
    /// <summary>
    /// Property names match regardless of case. The options instance is static, so every call
    /// shares it.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
