/*
 * Builds a RestSharp request from an endpoint, an optional JSON body, extra headers and an
 * Authorization value, sends it on a new client for each call and turns failures into exceptions.
 * Both public entry points go through CreateRequest and then ExecuteAsync, so every request gets
 * the same header rules and the same status handling. A 401 becomes NotAuthorizedException, any
 * other unsuccessful response becomes RestApiException with the status code, and only successful
 * responses are returned. Timeout is read on each call, so a change affects later requests only.
 */
using System.Net;
using RestSharp;

namespace TalriTia.RestApiGeneric;

/// <summary>The server answered 401: the caller must log in again.</summary>
public class NotAuthorizedException : Exception
{
    public NotAuthorizedException(string message) : base(message) { }
}

/// <summary>The request failed or the server answered with an error status.</summary>
public class RestApiException : Exception
{
    public RestApiException(string message, Exception? inner = null) : base(message, inner) { }

    public HttpStatusCode StatusCode { get; init; }
}

/// <summary>Sends the REST requests of <see cref="RestApiClient"/> through RestSharp.
/// <c>seed</c> authorizes the request: it is sent as the Authorization header.</summary>
public static class RestClientLowLevel
{
    /// <summary>
    /// In milliseconds, so the default of 100000 is 100 seconds.
    /// </summary>
    public static int Timeout { get; set; } = 100000;

    public static async Task<RestResponse> ExecuteRestRequestAsync(string baseUrl, string endPoint, Method method,
        string? body = null, string? seed = null, Dictionary<string, string>? headers = null,
        bool automaticallyAuthorize = true, bool ignoreContent = false, string? bearerToken = null)
    {
        var request = CreateRequest(endPoint, method, seed, headers, automaticallyAuthorize, bearerToken);
        // A body is added only when one is passed and ignoreContent is false; with ignoreContent
        // the request goes out without a body even when one is given.
        if (body != null && !ignoreContent)
        {
            request.AddStringBody(body, ContentType.Json);
        }

        return await ExecuteAsync(baseUrl, request);
    }

    public static async Task<RestResponse> PostFileAsync(string baseUrl, string endPoint, byte[] data, string fileName,
        Dictionary<string, string>? headers = null, string? seed = null)
    {
        var request = CreateRequest(endPoint, Method.Post, seed, headers, true, null);
        request.AddFile("file", data, fileName);
        return await ExecuteAsync(baseUrl, request);
    }

    private static RestRequest CreateRequest(string endPoint, Method method, string? seed,
        Dictionary<string, string>? headers, bool automaticallyAuthorize, string? bearerToken)
    {
        var request = new RestRequest(endPoint, method);
        foreach (var header in headers ?? new Dictionary<string, string>())
        {
            request.AddHeader(header.Key, header.Value);
        }

        // A bearer token wins over seed: when both are given only the Bearer header is set, and
        // seed is also left out when automaticallyAuthorize is false.
        if (bearerToken != null)
        {
            request.AddHeader("Authorization", "Bearer " + bearerToken);
        }
        else if (automaticallyAuthorize && seed != null)
        {
            request.AddHeader("Authorization", seed);
        }

        return request;
    }

    private static async Task<RestResponse> ExecuteAsync(string baseUrl, RestRequest request)
    {
        using var client = new RestClient(new RestClientOptions(baseUrl) { Timeout = TimeSpan.FromMilliseconds(Timeout) });
        RestResponse response = await client.ExecuteAsync(request);
        // Checked before IsSuccessful so that a 401 gets its own exception type and not the
        // general one.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new NotAuthorizedException($"{request.Method} {baseUrl}/{request.Resource}: not authorized");
        }

        if (!response.IsSuccessful)
        {
            throw new RestApiException($"{request.Method} {baseUrl}/{request.Resource} failed: {(int)response.StatusCode} {response.ErrorMessage}", response.ErrorException)
            {
                StatusCode = response.StatusCode
            };
        }

        return response;
    }
}
