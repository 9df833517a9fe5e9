/*
 * Reports whether a host string names the local machine, either as "localhost" in any letter case
 * or as a loopback IP address.
 */
using System.Net;

namespace DoohPlaybackService.Extensions
{
    public static class NetworkingExtensions
    {
        public static bool IsLoopBackAddress(this string host)
        {
            if (string.Equals(host, "localhost", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                var ipAddress = IPAddress.Parse(host);
                return IPAddress.IsLoopback(ipAddress);
            }
            catch
            {
                return false;
            }
        }
    }
}
