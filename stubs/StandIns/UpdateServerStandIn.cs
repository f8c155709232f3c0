namespace StandIns;

// Placeholder; the issue that owns this stand-in writes it.
public sealed class UpdateServerStandIn : IDisposable
{
    public static UpdateServerStandIn Start(int port, string folder) => throw new NotImplementedException();
    public void Dispose() { }
}
