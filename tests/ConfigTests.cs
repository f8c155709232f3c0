// The tests share the application's data folder (AppPaths), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaTor.Tests;

public class ConfigTests
{
    [Fact]
    public void ConfigStoreRoundTripsAndFirstRunHasNoFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.json");
        var store = new ConfigStore(path);
        Assert.Null(store.TryLoad());
        var config = FirstRunConfigurator.CreateDefault();
        config.Printers.Add(new PrinterConfig { DisplayName = "Accueil" });
        store.Save(config);
        var loaded = store.TryLoad()!;
        Assert.Equal("Accueil", loaded.Printers.Single().DisplayName);
        Assert.Equal(config.Printers[0].Id, loaded.Printers[0].Id);
    }
}
