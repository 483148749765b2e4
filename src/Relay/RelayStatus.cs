namespace NorlaRo;

public sealed class RelayStatus
{
    public int OwnerPid { get; set; }
    public string Channel { get; set; } = "";
    public string AblyState { get; set; } = "";
    public Dictionary<string, string> ChannelStates { get; set; } = new();
    public Dictionary<string, DateTimeOffset> LastMessageByChannel { get; set; } = new();
    public string Detail { get; set; } = "";
    public TimeSpan Age => throw new NotImplementedException();
    public bool IsStale => throw new NotImplementedException();
    public bool IsLive => throw new NotImplementedException();
    public static RelayStatus? Read() => throw new NotImplementedException();
}
