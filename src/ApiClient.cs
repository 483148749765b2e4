using System.Text.Json.Nodes;

namespace NorlaRo;

public static class ApiClient
{
    public static string BaseUrl => throw new NotImplementedException();
    public static string ActivationBaseUrl => throw new NotImplementedException();
    public static Task<JsonObject> GetAsync(string path, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<JsonObject> PostAsyncWithMethod(HttpMethod method, string path, JsonObject body, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<JsonObject> PostPublicAsync(string url, JsonObject body, CancellationToken ct = default) => throw new NotImplementedException();
}

public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}
