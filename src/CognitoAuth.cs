using System.Text.Json.Nodes;

namespace NorlaRo;

public static class CognitoAuth
{
    public static bool HasSession => throw new NotImplementedException();
    public static bool ImportActivationAccess(JsonNode? access) => throw new NotImplementedException();
    public static Task<string> GetIdTokenAsync(bool forceRefresh, CancellationToken ct = default) => throw new NotImplementedException();
    public static void Clear() => throw new NotImplementedException();
}
