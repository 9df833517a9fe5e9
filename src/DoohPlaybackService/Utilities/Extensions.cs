/*
 * Helpers shared across the service. They cover JSON copying and dumping through Newtonsoft.Json,
 * date formatting, a lookup of today's playtimes keyed in ToDateString's yyyy-MM-dd format,
 * cancellation tokens linked to a timeout, and order-insensitive comparison of live tag lists.
 */
using DoohPlaybackService.DTOs;
using DoohPlaybackService.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DoohPlaybackService.Utilities;

public static class Extensions
{
    // create deep copy of an object
    public static T DeepCopy<T>(this T obj)
    {
        // Copies by a JSON round trip, so only members the serializer handles survive, and a null
        // input yields default(T).
        var serialized = JsonConvert.SerializeObject(obj);
        return JsonConvert.DeserializeObject<T>(serialized);
    }

    public static string Dump(this object obj)
    {
        try
        {
            // Braces are doubled so the dump can be used as a logging message template without
            // being read as placeholders. A serializer error yields an empty string.
            return obj == null
                ? null
                : JsonConvert.SerializeObject(obj, Formatting.Indented)?.MaskCurlyBrackets();
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string ToIsoDate(this DateTime datetime)
    {
        return datetime.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffzzz");
    }

    /// <summary>
    ///     Retrieves playtimes for today.
    /// </summary>
    public static int GetPlaytimesForToday(this Dictionary<string, int> playtimesDict)
    {
        try
        {
            // A null or empty dictionary gives 0; a non-empty one without today's key throws,
            // wrapped with the dumped dictionary.
            return playtimesDict?.Count > 0 ? playtimesDict[ToDateString(DateTime.Today)] : 0;
        }
        catch (Exception e)
        {
            throw new Exception(
                $"Failed to get playtimes for today ({DateTime.Today}). PlaytimesForDays <{playtimesDict.Dump()}>. {e}", e);
        }
    }

    public static string ToDateString(this DateTime datetime)
    {
        return datetime.ToString("yyyy-MM-dd");
    }

    /// <summary>
    ///     Masks any curly brackets in payload string to avoid accidentally formatting.
    /// </summary>
    public static string MaskCurlyBrackets(this string text)
    {
        return text?.Replace("{", "{{").Replace("}", "}}");
    }

    public static CancellationToken CreateLinkedTokenWithTimeout(this CancellationToken ct, int timeoutMs)
    {
        if (timeoutMs < 1)
        {
            return ct;
        }

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linkedCts.CancelAfter(timeoutMs);
        // Disposes the linked source when its token cancels, which CancelAfter causes at the
        // latest after timeoutMs, for example 3000.
        linkedCts.Token.Register(linkedCts.Dispose);

        return linkedCts.Token;
    }

    public static string ToMqttPayload(this object obj)
    {
        return JsonConvert.SerializeObject(obj, StaticTools.GetCamelCaseSerializerSettings());
    }

    public static bool IsEqualTo(
        this List<LiveTag> a,
        List<LiveTag> b)
    {
        if ((a is null && b is not null) || (a is not null && b is null))
        {
            return false;
        }

        if (a is null && b is null)
        {
            return true;
        }

        // Order and name case are ignored. Each tag in a needs a tag of the same name in b whose
        // values compare equal.
        return a.Count == b.Count
               && a.TrueForAll(x => b.Exists(y =>
                   string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase)
                   && x.Values.IsEqualTo(y.Values)));
    }

    public static bool IsEqualTo(
        this List<string> a,
        List<string> b)
    {
        if ((a is null && b is not null) || (a is not null && b is null))
        {
            return false;
        }

        if (a is null && b is null)
        {
            return true;
        }

        // Counts must match, but duplicates are not paired off, so [a, a, b] and [a, b, b] compare
        // equal.
        return a.Count == b.Count
               && a.TrueForAll(x => b.Exists(y =>
                   string.Equals(x, y, StringComparison.OrdinalIgnoreCase)));
    }
}
