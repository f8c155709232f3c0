namespace StandIns;

// Placeholder; the issue that owns this stand-in writes it.
public sealed class SupportServerStandIn : IDisposable
{
    public static SupportServerStandIn Start(int port, string folder) => throw new NotImplementedException();
    public void Dispose() { }
}
