/*
 * Exercises LicenseService against a license state file kept in a per-test temporary folder, with
 * the server URL pointed either at a local license server or at a port nothing listens on. States
 * are written through the service's private Save method, so each case starts from a file in the
 * real protected format with one field spoilt. The tests check that refusals leave the stored
 * state and file untouched, that a blank key is rejected before anything is saved, and that each
 * kind of invalid local state grants no module, no update and a matching status text.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using StandIns;

namespace PelsaTor.Tests;

public class LicenseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes again.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));
    private string StatePath => Path.Combine(_dir, "license.dat");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// Opening a listener on port 0 and stopping it gives a port number that has no listener right
    /// afterwards.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Writes through LicenseService's own protected format (the path ActivateAsync uses).
    private void Save(LocalLicenseState state) =>
        typeof(LicenseService).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(new LicenseService(StatePath), [state]);

    // A state as the server would have returned it, spoilt by one field per case.
    private static LocalLicenseState State(string kind) => new()
    {
        LicenseKey = "TD-AUTO-TEST",
        ClientName = "Client",
        DeviceName = kind == "other_machine" ? "AUTRE-POSTE" : Environment.MachineName,
        Modules = ["printing", "automations"],
        LicenseExpiresAt = kind == "expired" ? DateTimeOffset.Now.AddDays(-1) : DateTimeOffset.Now.AddYears(1),
        LastServerTime = kind == "clock_set_back" ? DateTimeOffset.Now.AddDays(2) : DateTimeOffset.Now.AddDays(-40),
        ValidUntil = kind == "offline_ended" ? DateTimeOffset.Now.AddDays(-10) : DateTimeOffset.Now.AddDays(5)
    };

    [Fact]
    public async Task StandInRefusalKeepsStateAndModules()
    {
        // An expired state is loaded first, so the service has a Current state but no module
        // before activation is tried.
        Save(State("expired"));
        var before = File.ReadAllText(StatePath);
        var port = FreePort();
        using var server = LicenseServerStandIn.Start(port);
        // BaseUrl is static and shared, which is why every test sets it before creating a service.
        LicenseService.BaseUrl = $"http://127.0.0.1:{port}";
        var service = new LicenseService(StatePath);
        await service.InitializeAsync();
        var state = service.Current;
        Assert.NotNull(state);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateAsync("TD-AUTO-1234-5678-9ABC-DEF0"));
        Assert.StartsWith("Licence refusée", refused.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ValidateOnlineAsync());

        // After both refusals, Current is still the same object loaded at start-up and the file's
        // text is unchanged.
        Assert.Same(state, service.Current);
        Assert.Equal(before, File.ReadAllText(StatePath));
        Assert.False(service.HasModule("printing"));
    }

    [Fact]
    public async Task BlankKeyIsRefusedBeforeAnyRequest()
    {
        LicenseService.BaseUrl = $"http://127.0.0.1:{FreePort()}";
        var service = new LicenseService(StatePath);
        // A key of only spaces fails with the exact prompt message, and no state file is created.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateAsync("   "));
        Assert.Equal("Saisissez une clé de licence.", refused.Message);
        Assert.False(File.Exists(StatePath));
    }

    [Theory]
    [InlineData("none", "Aucune licence")]
    [InlineData("corrupt", "Aucune licence")]
    [InlineData("expired", "expirée")]
    [InlineData("offline_ended", "revalider")]
    [InlineData("clock_set_back", "horloge")]
    [InlineData("other_machine", "autre poste")]
    public async Task NoModuleWithoutCurrentLocalState(string kind, string status)
    {
        // Server unreachable: the local state alone decides (offline use).
        LicenseService.BaseUrl = $"http://127.0.0.1:{FreePort()}";
        // An unreadable file must behave like no file, so Current stays null.
        if (kind == "corrupt") { Directory.CreateDirectory(_dir); File.WriteAllText(StatePath, "pas une licence"); }
        else if (kind != "none") Save(State(kind));
        var service = new LicenseService(StatePath);
        await service.InitializeAsync();

        // Only the missing and corrupt cases leave Current null. The other kinds load a state that
        // is then judged invalid: expired, offline period over (ValidUntil in the past), clock
        // behind the last server time, or another machine's name.
        Assert.Equal(kind is "none" or "corrupt", service.Current is null);
        Assert.False(service.IsLicensed);
        Assert.False(service.HasModule("printing"));
        Assert.Contains(status, service.StatusText);
        // Even an update dated five years back is refused without a valid license, and a non-empty
        // reason is given.
        Assert.False(service.CanInstallUpdate(DateTimeOffset.Now.AddYears(-5), out var reason));
        Assert.NotEqual("", reason);
    }
}
