namespace NorlaRo;

public sealed class RemoteSupport
{
    public string? Code => throw new NotImplementedException();
}
