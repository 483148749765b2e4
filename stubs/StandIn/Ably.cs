// Stand-in for Ably's REST interface: publish to a channel and read its history (what the IO.Ably stand-in polls),
// HTTP Basic with the --ably-key ("keyName:secret" as user:password).
//   POST /channels/{name}/messages {"name", "data"}           publishes (id and timestamp in Unix ms added)
//   GET  /channels/{name}/messages?direction=forwards&start=ms the history from that time on
using System.Net;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed partial class StandInServer
{
    private readonly Dictionary<string, List<JsonObject>> _ablyHistory = new();

    private partial async Task<bool> HandleAbly(HttpListenerContext ctx, string path)
    {
        const string prefix = "/channels/", suffix = "/messages";
        if (!path.StartsWith(prefix) || !path.EndsWith(suffix) || path.Length <= prefix.Length + suffix.Length) return false;
        var channel = Uri.UnescapeDataString(path.Substring(prefix.Length, path.Length - prefix.Length - suffix.Length));

        if (BasicCredentials(ctx.Request) != Options.AblyKey)
        {
            await Send(ctx, 401, new { error = new { message = "Invalid credentials: the key in the request is not this app's", code = 40101, statusCode = 401 } });
            return true;
        }

        if (ctx.Request.HttpMethod == "POST")
        {
            // Only a single message object is read, whereas Ably also accepts an array of messages
            // in one publish.
            var body = JsonNode.Parse(await ReadBody(ctx.Request)) as JsonObject ?? new JsonObject();
            var message = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["name"] = body["name"]?.ToString() ?? "",
                ["data"] = body["data"]?.DeepClone(),
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            lock (_ablyHistory)
            {
                if (!_ablyHistory.TryGetValue(channel, out var list)) _ablyHistory[channel] = list = [];
                list.Add(message);
            }
            Log($"ably {channel} <- {message.ToJsonString()}");
            await Send(ctx, 201, new JsonObject { ["channel"] = channel, ["messageId"] = message["id"]!.ToString() }.ToJsonString());
            return true;
        }

        long.TryParse(ctx.Request.QueryString["start"], out var start);
        JsonArray history;
        lock (_ablyHistory)
        {
            // Every match is returned in one response, whereas Ably's REST history pages its
            // results, 100 by default.
            var found = _ablyHistory.TryGetValue(channel, out var list) ? list.Where(m => m["timestamp"]!.GetValue<long>() >= start) : [];
            if (ctx.Request.QueryString["direction"] != "forwards") found = found.Reverse();
            history = new JsonArray(found.Select(m => (JsonNode)m.DeepClone()).ToArray());
        }
        await Send(ctx, 200, history.ToJsonString());
        return true;
    }
}
