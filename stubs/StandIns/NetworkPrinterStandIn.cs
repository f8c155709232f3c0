namespace StandIns;

// Placeholder; the issue that owns this stand-in writes it.
public sealed class NetworkPrinterStandIn : IDisposable
{
    public static NetworkPrinterStandIn Start(int port, string folder) => throw new NotImplementedException();
    public void Dispose() { }
}
