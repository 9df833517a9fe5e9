/*
 * Wraps RestSharp calls to a remote web service so that callers get an exception instead of a
 * failed response. The POST and GET helpers first check the request, then log the call and the
 * returned status and body at debug level. They throw unless the status code lies in the 2xx
 * range, and the GET helper then returns the body as text. The remaining helpers build client
 * options and mark a request as JSON before it is sent.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace DoohPlaybackService.Communication.Rest
{
    public static class RestExtensions
    {
        /// <summary>
        ///     calls rest client with POST verb and throws if the response is not successful
        /// </summary>
        public static async Task SendContentAsync(this IRestClient client, RestRequest request, ILogger logger,
            CancellationToken ct = default)
        {
            // Both a null request and a request without a Resource path throw
            // ArgumentNullException before any network call is made.
            if (request?.Resource == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            logger.LogDebug("Calling POST webservice method <{Resource}>.", request.Resource);

            var response = await client.PostAsync(request, ct);

            logger.LogDebug(
                "WebService responded HttpStatusCode <{StatusCode}> and content <{Content}> for request <{Resource}>.",
                response.StatusCode,
                response.Content, request.Resource);

            // Only codes from 200 to 299 count as success. For example, 204 passes, while 302 or
            // 404 throw a plain Exception that carries the status and RestSharp's error message.
            if (!response.StatusCode.IsSuccessCode())
            {
                throw new Exception(
                    $"POST Request <{request.Resource}> got response with HttpStatusCode: <{response.StatusCode}>, ErrorMessage: <{response.ErrorMessage}>.");
            }
        }

        /// <summary>
        ///     calls rest client with with GET verb and returns the content
        /// </summary>
        public static async Task<string> GetContentAsync(this IRestClient client, RestRequest request, ILogger logger,
            CancellationToken ct)
        {
            if (request?.Resource == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            logger.LogDebug("Calling GET webservice method <{Resource}>.", request.Resource);
            var response = await client.GetAsync(request, ct);

            logger.LogDebug(
                "WebService responded HttpStatusCode <{StatusCode}> and content <{Content}> for request <{Resource}>.",
                response.StatusCode,
                response.Content, request.Resource);

            // This uses the same 2xx rule as the POST helper, so a GET only returns content for a
            // success code.
            if (!response.StatusCode.IsSuccessCode())
            {
                throw new Exception(
                    $"GET Request <{request.Resource}> got response with HttpStatusCode: <{response.StatusCode}>, ErrorMessage: <{response.ErrorMessage}>.");
            }

            // The body is returned as raw text without deserialisation, so callers parse it
            // themselves.
            return response.Content;
        }

        /// <summary>
        ///     options of a client of the central server: the configured proxy, SSL errors ignored if configured
        /// </summary>
        public static RestClientOptions CreateServerClientOptions(this UriBuilder baseUri, IWebProxy proxy, bool ignoreSslErrors)
            => new(baseUri.Uri)
            {
                Proxy = proxy,
                RemoteCertificateValidationCallback = ignoreSslErrors ? (_, _, _, _) => true : null
            };

        /// <summary>
        /// Sets the JSON Content-Type and Accept headers and returns the same request, so calls can
        /// be chained.
        /// </summary>
        public static RestRequest SetHeaderJsonContentType(this RestRequest request)
        {
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            request.AddHeader("Accept", "application/json, text/json, text/x-json, text/javascript");

            return request;
        }

        private static bool IsSuccessCode(this HttpStatusCode httpStatusCode)
        {
            // The enum is cast to its numeric code. The upper bound is exclusive, so 200 and 299
            // pass and 300 fails.
            return (int) httpStatusCode >= 200 && (int) httpStatusCode < 300;
        }
    }
}
