/*
 * Keeps the account's session tokens in a JSON file in the config folder and hands out its ID
 * token. ImportActivationAccess writes that file after pairing, and GetIdTokenAsync reads it again
 * on every call, so a refresh saved by one process is used by the next caller in any process
 * sharing the folder. Clear deletes the file, after which HasSession is false and GetIdTokenAsync
 * throws until a new pairing is imported.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace NorlaRo;

/// <summary>
/// The account session a pairing returns (Cognito tokens), kept in session.json beside appsettings.json so the tray
/// and the relay share it. The ID token is refreshed through Cognito's InitiateAuth REFRESH_TOKEN_AUTH when it is
/// about to expire or when the API refused it.
/// </summary>
public static class CognitoAuth
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Refresh this long before the ID token expires.</summary>
    private const int MarginSeconds = 60;

    private static string FilePath => Path.Combine(ConfigStore.Directory, "session.json");

    public static bool HasSession => File.Exists(FilePath);

    /// <summary>Stores the activation response's "access" tokens; false when it holds no ID token.</summary>
    public static bool ImportActivationAccess(JsonNode? access)
    {
        // A missing, non-object or blank-ID access value writes nothing, so any existing session
        // file stays as it was.
        if (access is not JsonObject a || string.IsNullOrWhiteSpace(Text(a, "id_token"))) return false;

        // Keys absent from the response are saved as empty strings, and expires_in is turned into
        // absolute Unix seconds measured from now.
        Save(new JsonObject
        {
            ["id_token"] = Text(a, "id_token"),
            ["access_token"] = Text(a, "access_token"),
            ["refresh_token"] = Text(a, "refresh_token"),
            ["client_id"] = Text(a, "client_id"),
            ["region"] = Text(a, "region"),
            ["expires_at"] = ExpiresAt(a["expires_in"]),
        });
        return true;
    }

    /// <summary>The ID token, refreshed first when forced or about to expire.</summary>
    public static async Task<string> GetIdTokenAsync(bool forceRefresh, CancellationToken ct = default)
    {
        if (!File.Exists(FilePath)) throw new InvalidOperationException("No account session: pair this PC first.");
        var session = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new JsonObject();
        // A missing or non-numeric expires_at counts as 0, which always leads to a refresh.
        var expiresAt = long.TryParse(Text(session, "expires_at"), out var at) ? at : 0;
        // The cached token is used only while more than MarginSeconds remain: with expires_at 1000
        // it is returned up to second 939 and refreshed from 940 on.
        if (!forceRefresh && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expiresAt - MarginSeconds)
            return Text(session, "id_token");

        var url = ConfigStore.GetString(ConfigStore.Load(), "CognitoUrl").Trim();
        // An empty CognitoUrl setting falls back to the regional Cognito endpoint built from the
        // stored region.
        if (url.Length == 0) url = $"https://cognito-idp.{Text(session, "region")}.amazonaws.com/";

        var body = new JsonObject
        {
            ["AuthFlow"] = "REFRESH_TOKEN_AUTH",
            ["ClientId"] = Text(session, "client_id"),
            ["AuthParameters"] = new JsonObject { ["REFRESH_TOKEN"] = Text(session, "refresh_token") },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8) };
        // Cognito's JSON protocol needs this content type and the X-Amz-Target header that names
        // the InitiateAuth action.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-amz-json-1.1");
        request.Headers.TryAddWithoutValidation("X-Amz-Target", "AWSCognitoIdentityProviderService.InitiateAuth");

        using var response = await Http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonObject? result = null;
        // A body that is not JSON, or has no AuthenticationResult object, leaves result null,
        // which the next check turns into an error.
        try { result = (JsonNode.Parse(text) as JsonObject)?["AuthenticationResult"] as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        var idToken = result is null ? "" : Text(result, "IdToken");
        // Both a failed status and a success without an IdToken throw ApiException with the HTTP
        // status, and the session file is left unchanged.
        if (!response.IsSuccessStatusCode || idToken.Length == 0)
            throw new ApiException((int)response.StatusCode,
                "The account session could not be refreshed: " + (ApiClient.ServerMessage(text) ?? $"HTTP {(int)response.StatusCode}"));

        // Only the tokens and expiry are replaced; the stored refresh_token, client_id and region
        // stay for the next refresh.
        session["id_token"] = idToken;
        session["access_token"] = Text(result!, "AccessToken");
        session["expires_at"] = ExpiresAt(result!["ExpiresIn"]);
        Save(session);
        return idToken;
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    private static void Save(JsonObject session)
    {
        Directory.CreateDirectory(ConfigStore.Directory);
        File.WriteAllText(FilePath, session.ToJsonString());
    }

    /// <summary>
    /// A missing or unparsable expiry falls back to 3600 seconds; with now at 5000 and ExpiresIn
    /// "300" the result is 5300.
    /// </summary>
    private static long ExpiresAt(JsonNode? expiresIn)
        => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long.TryParse(expiresIn?.ToString(), out var s) ? s : 3600);

    /// <summary>
    /// An absent key or a JSON null gives "", so callers test the length rather than null.
    /// </summary>
    private static string Text(JsonObject o, string key) => o[key]?.ToString() ?? "";
}
