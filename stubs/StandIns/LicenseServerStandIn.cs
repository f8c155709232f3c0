namespace StandIns;

// Placeholder; the issue that owns this stand-in writes it.
public sealed class LicenseServerStandIn : IDisposable
{
    public static LicenseServerStandIn Start(int port) => throw new NotImplementedException();
    public void Dispose() { }
}
