/*
 * Wraps REST calls in static helpers that each hand the HTTP work to
 * RestClientLowLevel.ExecuteRestRequestAsync and then turn the response body into typed values
 * with Newtonsoft.Json. The GET readers strip one surrounding pair of quotes from the body before
 * deserializing, and the DataTable reader also unescapes it. The PUT and POST helpers serialize
 * the payload to JSON unless it is already a string. No state is kept here apart from the timeout,
 * which lives on RestClientLowLevel.
 */
using System.Data;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using RestSharp;

namespace TalriTia.RestApiGeneric;

public static class RestApiClient {
    /// <summary>
    /// Forwards to RestClientLowLevel.Timeout, so setting it changes the value for every request
    /// made through either class, not just for one caller.
    /// </summary>
    public static int Timeout {
        get => RestClientLowLevel.Timeout;
        set => RestClientLowLevel.Timeout = value;
    }

    public static async Task<T?> GetAsync<T>(string baseUrl, string endPoint, string? seed = null,
        Dictionary<string, string>? headers = null, string? bodyData = null, bool automaticallyAuthorize = true,
        string? bearerToken = null) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            bodyData, seed, headers, automaticallyAuthorize, bearerToken: bearerToken);
        // A null body yields default(T); otherwise ReadResponse trims quotes and deserializes.
        return ReadResponse<T>(response);
    }

    public static async Task<Tuple<T?, IReadOnlyCollection<HeaderParameter>>?> GetWithHeadersAsync<T>(string baseUrl,
        string endPoint, string? seed = null, Dictionary<string, string>? headers = null,
        string? bodyData = null, bool automaticallyAuthorize = true) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            bodyData, seed, headers, automaticallyAuthorize);

        // A null body gives null for the whole tuple, so callers lose the headers too in that
        // case.
        if (response.Content == null) {
            return null;
        }

        // Drops at most one leading and one trailing quote, so a body such as "5" becomes 5 before
        // deserialization; escaped quotes inside are left as they are.
        string adjustedContent = response.Content;
        if (adjustedContent.StartsWith('"')) {
            adjustedContent = adjustedContent.Substring(1, adjustedContent.Length - 1);
        }

        if (adjustedContent.EndsWith('"')) {
            adjustedContent = adjustedContent.Substring(0, adjustedContent.Length - 1);
        }

        return new Tuple<T?, IReadOnlyCollection<HeaderParameter>>(
            JsonConvert.DeserializeObject<T>(adjustedContent), response.Headers);
    }

    public static async Task<DataTable> ReadDatatableAsync(string baseUrl, string endPoint, string? seed = null) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            null, seed);
        if (response.Content == null) {
            throw new ArgumentNullException("got no response for request to " + baseUrl + " endpoint " + endPoint);
        }

        string adjustedContent = response.Content;
        if (adjustedContent.StartsWith('"')) {
            adjustedContent = adjustedContent.Substring(1);
        }

        if (adjustedContent.EndsWith('"')) {
            adjustedContent = adjustedContent.Substring(0, adjustedContent.Length - 1);
        }

        // The body is a JSON document wrapped as a JSON string, so after trimming the escapes must
        // be removed: "[{\"x\":1}]" becomes [{\"x\":1}] after trimming and [{"x":1}] after
        // Regex.Unescape, which Json.NET can then read as a DataTable.
        adjustedContent = Regex.Unescape(adjustedContent);

        //Deserialize datatable via Newtonsoft json.net
        return JsonConvert.DeserializeObject<DataTable>(adjustedContent)!;
    }

    public static async Task<string> ReadStringAsync(string baseUrl, string endPoint) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            null);
        if (response.Content == null) {
            throw new ArgumentNullException("got no response for request to " + baseUrl + " endpoint " + endPoint);
        }

        // Here the whole body is parsed as a JSON string literal, so Json.NET handles the quotes
        // and escapes instead of manual trimming.
        return JsonConvert.DeserializeObject<string>(response.Content)!;
    }

    public static async Task<int> ReadIntAsync(string baseUrl, string endPoint) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            null);
        if (response.Content == null) {
            throw new ArgumentNullException("got no response for request to " + baseUrl + " endpoint " + endPoint);
        }

        return JsonConvert.DeserializeObject<int>(response.Content)!;
    }

    public static async Task<bool> ReadBoolAsync(string baseUrl, string endPoint) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            null);
        if (response.Content == null) {
            throw new ArgumentNullException("got no response for request to " + baseUrl + " endpoint " + endPoint);
        }

        return JsonConvert.DeserializeObject<bool>(response.Content)!;
    }

    public static async Task PutAsync<T>(string baseUrl, string endPoint, T data,
        Dictionary<string, string>? headers = null, string? bearerToken = null) {
        // Strings are sent unchanged so they are not wrapped in extra quotes, any other value is
        // serialized to JSON, and null sends no body data.
        string? jsonData = (data == null) ? null :
            typeof(T) == typeof(string) ? data.ToString() : JsonConvert.SerializeObject(data);

        await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Put,
            jsonData, null, headers, bearerToken: bearerToken);
    }

    public static async Task<Dictionary<int, string>?> ReadDictionaryAsync(string baseUrl, string endPoint) {
        RestResponse response = await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Get,
            null);
        if (response.Content == null) {
            throw new ArgumentNullException("got no response for request to " + baseUrl + " endpoint " + endPoint);
        }

        // Keys arrive as JSON property names that must parse as integers, e.g. {"1":"a"} gives key
        // 1 with value a.
        return JsonConvert.DeserializeObject<Dictionary<int, string>>(response.Content);
    }

    /// <summary>
    /// Shared by GetAsync; unlike ReadDatatableAsync it does not unescape the trimmed text.
    /// </summary>
    private static T? ReadResponse<T>(RestResponse response) {
        if (response.Content == null) {
            return default;
        }

        string adjustedContent = response.Content;
        if (adjustedContent.StartsWith('"')) {
            adjustedContent = adjustedContent.Substring(1, adjustedContent.Length - 1);
        }

        if (adjustedContent.EndsWith('"')) {
            adjustedContent = adjustedContent.Substring(0, adjustedContent.Length - 1);
        }

        return JsonConvert.DeserializeObject<T>(adjustedContent);
    }

    public static async Task DeleteAsync(string baseUrl, string endPoint, string? seed = null,
        Dictionary<string, string>? headers = null, bool automaticallyAuthorize = true) {
        await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Delete, null, seed, headers,
            automaticallyAuthorize);
    }

    public static async Task PostAsync<T>(string baseUrl, string endPoint, T? data, string? seed, Dictionary<string, string>? headers = null,bool automaticallyAuthorize = true, string? bearerToken = null) {
        string? stringData = (data == null) ? null :
            typeof(T) == typeof(string) ? data.ToString() : JsonConvert.SerializeObject(data);

        // data == null is also passed as ignoreContent, so a null payload is flagged to the
        // low-level call as well as sent as a null body.
        await RestClientLowLevel.ExecuteRestRequestAsync(baseUrl, endPoint, Method.Post,
            stringData, seed, headers, automaticallyAuthorize, ignoreContent: data == null,bearerToken: bearerToken);
    }
}
