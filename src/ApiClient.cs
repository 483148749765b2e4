using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// The cloud API. Every request carries the x-api-key; the v1/ calls also carry the account's ID token, refreshed
/// and retried once when the server answers 401. Each call returns the response's JSON object.
/// </summary>
public static class ApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private const string Activate = "/activate/";

    /// <summary>The v1 API, e.g. https://host/default/v1/.</summary>
    public static string BaseUrl => ConfigStore.ApiRoot() + "/v1/";

    /// <summary>The configured activation URL up to and including "/activate/".</summary>
    public static string ActivationBaseUrl
    {
        get
        {
            var url = ConfigStore.EffectiveApiUrl(ConfigStore.GetString(ConfigStore.Load(), "ApiUrl"));
            var index = url.IndexOf(Activate, StringComparison.Ordinal);
            return index > 0 ? url[..(index + Activate.Length)] : ConfigStore.ApiRoot() + Activate;
        }
    }

    public static Task<JsonObject> GetAsync(string path, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, BaseUrl + path, null, true, ct);

    public static Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, BaseUrl + path, body, true, ct);

    public static Task<JsonObject> PostAsyncWithMethod(HttpMethod method, string path, JsonObject body, CancellationToken ct = default)
        => SendAsync(method, BaseUrl + path, body, true, ct);

    /// <summary>POST to an absolute URL without the account token (activation).</summary>
    public static Task<JsonObject> PostPublicAsync(string url, JsonObject body, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, url, body, false, ct);

    private static async Task<JsonObject> SendAsync(HttpMethod method, string url, JsonObject? body, bool authenticated, CancellationToken ct)
    {
        var apiKey = ConfigStore.EffectiveApiKey(ConfigStore.GetString(ConfigStore.Load(), "ApiKey"));
        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
            if (authenticated)
                request.Headers.TryAddWithoutValidation("Authorization", await CognitoAuth.GetIdTokenAsync(attempt > 0, ct));
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using var response = await Http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);

            // An ID token the server no longer accepts: refresh it once and try again.
            if (authenticated && attempt == 0 && response.StatusCode == HttpStatusCode.Unauthorized) continue;

            if (!response.IsSuccessStatusCode)
                throw new ApiException((int)response.StatusCode, ServerMessage(text) ?? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

            var root = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            return root as JsonObject ?? new JsonObject { ["data"] = root };
        }
    }

    /// <summary>The reason in an error body: its "message" (or "error"), else the text itself.</summary>
    internal static string? ServerMessage(string text)
    {
        try
        {
            if (JsonNode.Parse(text) is JsonObject o)
                foreach (var key in new[] { "message", "Message", "error" })
                    if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)) return s;
        }
        catch (System.Text.Json.JsonException) { }
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}

public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
