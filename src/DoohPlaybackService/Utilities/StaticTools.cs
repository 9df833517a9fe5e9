/*
 * Converts dates to compact short ids and supplies shared camel-case JSON settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DoohPlaybackService.Utilities;

public static class StaticTools
{
    /// <summary>
    ///     Returns DateId value
    /// </summary>
    /// <param name="date">Date</param>
    /// <returns>DateId</returns>
    public static short GetDateId(DateTime date)
    {
        var dateBase = new DateTime(1970, 01, 01);
        var dateMax = new DateTime(2140, 12, 31);

        if (date.Date < dateBase)
        {
            return short.MinValue;
        }

        if (date.Date > dateMax)
        {
            return short.MaxValue;
        }

        // Counts days from 1970-01-01, offset by short.MinValue, so 1970-01-01 gives -32767 and
        // the next day gives -32766. Earlier dates give -32768, and dates after 2140-12-31 give
        // short.MaxValue.
        return (short)((date.Date - dateBase).TotalDays + 1 + short.MinValue);
    }

    public static JsonSerializerSettings GetCamelCaseSerializerSettings()
    {
        return new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
    }
}
