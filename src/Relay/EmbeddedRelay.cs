namespace NorlaRo;

public static class EmbeddedRelay
{
    public static bool IsRunning => throw new NotImplementedException();
    public static string Reason => throw new NotImplementedException();
    public static bool Start() => throw new NotImplementedException();
    public static void Stop() => throw new NotImplementedException();
}
