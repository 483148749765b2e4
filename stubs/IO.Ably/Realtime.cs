// Stand-in for the Ably client package (IO.Ably): the realtime client members NorlaRo's relay calls. Its "realtime"
// connection is a poll, about once a second, of Ably's REST history of each subscribed channel
// (GET /channels/{name}/messages?direction=forwards&start=..., HTTP Basic with the key), delivering each new message
// once and in order.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using IO.Ably.Realtime;

namespace IO.Ably
{
    /// <summary>
    /// RealtimeHost and ClientId are never read in this stub. The real client opens its connection
    /// to the realtime host, while here every request goes to RestHost.
    /// </summary>
    public sealed class ClientOptions
    {
        public string Key { get; set; } = "";
        public string? ClientId { get; set; }
        public ILoggerSink? LogHandler { get; set; }
        public string RealtimeHost { get; set; } = "realtime.ably.io";
        public string RestHost { get; set; } = "rest.ably.io";
        public int Port { get; set; } = 80;
        public int TlsPort { get; set; } = 443;
        public bool Tls { get; set; } = true;
    }

    /// <summary>
    /// Only a message is carried here, whereas the real ErrorInfo also has Code and StatusCode.
    /// </summary>
    public sealed class ErrorInfo(string message)
    {
        public string Message { get; } = message;
    }

    /// <summary>
    /// Only Name and Data are filled in, whereas the real Message also carries Id, ClientId,
    /// Timestamp and more.
    /// </summary>
    public sealed class Message
    {
        public string Name { get; set; } = "";

        /// <summary>A string payload, or the JSON (a JsonNode) it was published with.</summary>
        public object? Data { get; set; }
    }

    public sealed class AblyRealtime
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly ClientOptions _options;
        private readonly CancellationTokenSource _closed = new();

        public AblyRealtime(ClientOptions options)
        {
            _options = options;
            Task.Run(PollAsync);
        }

        public Connection Connection { get; } = new();

        public RealtimeChannels Channels { get; } = new();

        public void Close()
        {
            // Close goes straight to Closed, whereas the real client passes through Closing first.
            _closed.Cancel();
            Connection.Change(ConnectionState.Closed, null);
        }

        private async Task PollAsync()
        {
            Connection.Change(ConnectionState.Connecting, null);
            var root = $"{(_options.Tls ? "https" : "http")}://{_options.RestHost}:{(_options.Tls ? _options.TlsPort : _options.Port)}/channels/";
            var auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_options.Key)));
            while (!_closed.IsCancellationRequested)
            {
                try
                {
                    foreach (var channel in Channels.Subscribed())
                    {
                        var url = root + Uri.EscapeDataString(channel.Name) + "/messages?direction=forwards&start=" + channel.From;
                        using var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.Authorization = auth;
                        using var response = await Http.SendAsync(request, _closed.Token);
                        var body = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            var reason = (JsonNode.Parse(body) as JsonObject)?["error"]?["message"]?.ToString() ?? $"HTTP {(int)response.StatusCode}";
                            if ((int)response.StatusCode != 401) throw new HttpRequestException(reason);
                            _options.LogHandler?.LogEvent(LogLevel.Error, "Connection failed: " + reason);
                            Connection.Change(ConnectionState.Failed, new ErrorInfo(reason));
                            return;
                        }
                        Connection.Change(ConnectionState.Connected, null);
                        channel.Deliver((JsonNode.Parse(body) as JsonArray ?? new JsonArray()).OfType<JsonObject>());
                    }
                }
                catch (Exception ex) when (!_closed.IsCancellationRequested)
                {
                    // Failures other than a 401 only ever give Disconnected here, retried every
                    // second. The real client moves on to Suspended after a long enough outage.
                    _options.LogHandler?.LogEvent(LogLevel.Warning, "Poll failed: " + ex.Message);
                    Connection.Change(ConnectionState.Disconnected, new ErrorInfo(ex.Message));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                try { await Task.Delay(1000, _closed.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}

namespace IO.Ably.Realtime
{
    public enum ConnectionState { Initialized, Connecting, Connected, Disconnected, Suspended, Closing, Closed, Failed }

    public enum ChannelState { Initialized, Attaching, Attached, Detaching, Detached, Suspended, Failed }

    /// <summary>
    /// The real state change also carries an Event and a RetryIn, which this stub lacks.
    /// </summary>
    public sealed class ConnectionStateChange(ConnectionState current, ConnectionState previous, ErrorInfo? reason)
    {
        public ConnectionState Current { get; } = current;
        public ConnectionState Previous { get; } = previous;
        public ErrorInfo? Reason { get; } = reason;
    }

    public sealed class ChannelStateChange(ChannelState current, ChannelState previous)
    {
        public ChannelState Current { get; } = current;
        public ChannelState Previous { get; } = previous;
    }

    public sealed class Connection
    {
        private readonly List<Action<ConnectionStateChange>> _handlers = [];

        public ConnectionState State { get; private set; } = ConnectionState.Initialized;

        public void On(Action<ConnectionStateChange> handler)
        {
            lock (_handlers) _handlers.Add(handler);
        }

        internal void Change(ConnectionState state, ErrorInfo? reason)
        {
            Action<ConnectionStateChange>[] handlers;
            ConnectionState previous;
            lock (_handlers)
            {
                // Closed and Failed are final here, and the stub has no Connect to leave them,
                // whereas the real Connection can be reopened with Connect().
                if (State == state || State is ConnectionState.Closed or ConnectionState.Failed) return;
                previous = State;
                State = state;
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers) handler(new ConnectionStateChange(state, previous, reason));
        }
    }

    public sealed class RealtimeChannels
    {
        private readonly Dictionary<string, RealtimeChannel> _channels = new();

        public IRealtimeChannel Get(string name)
        {
            lock (_channels)
            {
                if (!_channels.TryGetValue(name, out var channel)) _channels[name] = channel = new RealtimeChannel(name);
                return channel;
            }
        }

        internal RealtimeChannel[] Subscribed()
        {
            lock (_channels) return _channels.Values.Where(c => c.State != ChannelState.Initialized).ToArray();
        }
    }

    public interface IRealtimeChannel
    {
        string Name { get; }
        ChannelState State { get; }
        void On(Action<ChannelStateChange> handler);
        void Subscribe(Action<Message> handler);
    }

    internal sealed class RealtimeChannel(string name) : IRealtimeChannel
    {
        private readonly List<Action<Message>> _subscribers = [];
        private readonly List<Action<ChannelStateChange>> _handlers = [];
        private readonly HashSet<string> _delivered = [];

        public string Name { get; } = name;

        public ChannelState State { get; private set; } = ChannelState.Initialized;

        /// <summary>History from this time (Unix ms) on is polled: set when first subscribed, then the last message's.</summary>
        internal long From { get; private set; }

        public void On(Action<ChannelStateChange> handler)
        {
            lock (_handlers) _handlers.Add(handler);
        }

        public void Subscribe(Action<Message> handler)
        {
            lock (_subscribers) _subscribers.Add(handler);
            if (State != ChannelState.Initialized) return;
            From = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Change(ChannelState.Attaching);
        }

        internal void Deliver(IEnumerable<JsonObject> history)
        {
            Change(ChannelState.Attached);
            foreach (var item in history)
            {
                var id = item["id"]?.ToString() ?? "";
                if (!_delivered.Add(id)) continue;
                From = Math.Max(From, item["timestamp"]?.GetValue<long>() ?? From);
                var data = item["data"];
                var message = new Message
                {
                    Name = item["name"]?.ToString() ?? "",
                    Data = data is JsonValue value && value.TryGetValue<string>(out var text) ? text : data,
                };
                Action<Message>[] subscribers;
                lock (_subscribers) subscribers = _subscribers.ToArray();
                foreach (var subscriber in subscribers) subscriber(message);
            }
        }

        private void Change(ChannelState state)
        {
            Action<ChannelStateChange>[] handlers;
            var previous = State;
            lock (_handlers)
            {
                if (State == state) return;
                State = state;
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers) handler(new ChannelStateChange(state, previous));
        }
    }
}
