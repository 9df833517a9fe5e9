/*
 * Reads a named child of a JSON token and turns any exception from the indexer into null.
 */
using Newtonsoft.Json.Linq;

namespace DoohPlaybackService.Extensions
{
    public static class JsonExtensions
    {
        public static JToken GetChildNodeByNameSafe(this JToken jToken, string childNodeName)
        {
            try
            {
                return jToken[childNodeName];
            }
            catch
            {
                return null;
            }
        }
    }
}
