using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using StandIns;
using Velopack;

namespace PelsaTor.Tests;

public class UpdatesSupportTests
{
    private static int FreePort() => LicenseTests.FreePort();

    /// <summary>
    /// A GUID under the temp path gives each call its own new folder, returned as a full path.
    /// </summary>
    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updsup-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The feed the README's start command serves.</summary>
    private static string FeedFolder()
    {
        // Walks up from the test output folder to the first ancestor that contains stubs/feed, so
        // the depth of the build output does not matter.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "feed"))) return Path.Combine(dir.FullName, "stubs", "feed");
        throw new DirectoryNotFoundException("stubs/feed");
    }

    private static SupportService Support(int port, string folder)
    {
        // BaseUrl is static, so it is set just before each service is created to point every
        // request at this test's server.
        SupportService.BaseUrl = $"http://127.0.0.1:{port}";
        // A new folder holds no licence file, and the ticket-list test depends on that.
        return new SupportService(new LicenseService(Path.Combine(folder, "licence.dat")));
    }

    [Fact]
    public async Task UpdateServerAnswersFeedAndPublicationDate_AndIsUnreachableOnceStopped()
    {
        var port = FreePort();
        var updates = new UpdateService(() => new AppConfig { UpdateUrl = $"http://127.0.0.1:{port}/" });
        using (UpdateServerStandIn.Start(port, FeedFolder()))
        {
            var (success, message) = await updates.TestConnectionAsync();
            Assert.True(success, message);
            Assert.Contains("1.1.0", message);
            Assert.Equal(new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.FromHours(1)), await updates.GetReleasePublishedAtAsync("1.1.0"));
            // A version missing from the feed yields null instead of an exception.
            Assert.Null(await updates.GetReleasePublishedAtAsync("9.9.9"));
        }
        var stopped = await updates.TestConnectionAsync();
        Assert.False(stopped.Success);
        Assert.StartsWith("Serveur de mises à jour injoignable", stopped.Message);
    }

    [Fact]
    public async Task TestConnectionWithoutFeedOnTheServerFailsWithItsStatus()
    {
        var port = FreePort();
        // An empty folder serves no feed, so the request gets a 404 and the message reports that
        // status.
        using var server = UpdateServerStandIn.Start(port, TempFolder());
        var (success, message) = await new UpdateService(() => new AppConfig { UpdateUrl = $"http://127.0.0.1:{port}" }).TestConnectionAsync();
        Assert.False(success);
        Assert.Equal("Le serveur de mises à jour a répondu HTTP 404.", message);
    }

    [Fact]
    public async Task CheckOutsideAnInstalledPackageIsRefusedInFrench()
    {
        // Initialises Velopack in the test process; because the tests run from build output rather
        // than an installed package, CheckAsync must refuse.
        VelopackApp.Build().Run();
        var updates = new UpdateService(() => new AppConfig { UpdateUrl = "http://127.0.0.1:9" });
        // CurrentVersion matches the first three parts of the assembly version.
        Assert.Equal(typeof(UpdateService).Assembly.GetName().Version!.ToString(3), updates.CurrentVersion.ToString());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(updates.CheckAsync);
        Assert.Contains("les mises à jour automatiques ne sont pas disponibles", error.Message);
    }

    [Fact]
    public async Task SupportTicketIsCreatedWithItsAttachmentKeptUnderIt()
    {
        var port = FreePort();
        var data = TempFolder();
        var temp = TempFolder();
        var log = Path.Combine(temp, "app.log");
        File.WriteAllText(log, "journal du jour");
        using var server = SupportServerStandIn.Start(port, data);
        // The second attachment does not exist; the assertions expect it to be skipped, with no
        // attachment error and no file written on the server.
        var result = await Support(port, temp).CreateTicketAsync(new SupportTicketRequest
        {
            Email = "client@example.fr", Type = "probleme", Subject = "Impression bloquée", Message = "Rien ne sort.", ModuleCode = "printing",
            Attachments = [log, Path.Combine(temp, "absent.pdf")]
        });
        Assert.False(string.IsNullOrWhiteSpace(result.Number));
        Assert.Empty(result.AttachmentErrors);
        Assert.Equal("journal du jour", File.ReadAllText(Path.Combine(data, result.Number, "app.log")));
        Assert.Equal(["app.log", "ticket.json"], Directory.GetFiles(Path.Combine(data, result.Number)).Select(Path.GetFileName).OrderBy(n => n));
        // A second ticket without a type, module or attachments must still get a number of its
        // own.
        var second = await Support(port, temp).CreateTicketAsync(new SupportTicketRequest { Email = "client@example.fr", Subject = "Autre", Message = "Texte" });
        Assert.NotEqual(result.Number, second.Number);
    }

    [Fact]
    public async Task SupportServerRefusalIsReportedWithTheServerMessage()
    {
        var port = FreePort();
        using var server = SupportServerStandIn.Start(port, TempFolder());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Support(port, TempFolder()).CreateTicketAsync(new SupportTicketRequest { Email = "", Subject = "Sujet", Message = "Texte" }));
        Assert.Equal("Champ obligatoire manquant : email.", error.Message);
        var html = TempFolder();
        File.WriteAllText(Path.Combine(html, "create.php"), "<html><body>Erreur 500</body></html>");
        var htmlPort = FreePort();
        using var htmlServer = UpdateServerStandIn.Start(htmlPort, html);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Support(htmlPort, TempFolder()).CreateTicketAsync(new SupportTicketRequest { Email = "client@example.fr", Subject = "Sujet", Message = "Texte" }));
        Assert.Equal("Le serveur de support a renvoyé une réponse invalide.", error.Message);
    }

    [Fact]
    public async Task TicketListWithoutLicenceIsRefused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Support(FreePort(), TempFolder()).GetTicketsAsync());
        Assert.Equal("Aucune licence active n'est disponible pour synchroniser les demandes.", error.Message);
    }

    [Theory]
    [InlineData("1.0.0", "Première version")]
    [InlineData("9.9.9", "Aucune note n'est disponible pour la version 9.9.9.")]
    public void ReleaseNotesShowTheSectionOfTheVersion(string version, string expected)
    {
        using var form = new ReleaseNotesForm(version);
        // The notes are in the only TextBox inside the form's first control, and the version
        // headings are not part of that text.
        var text = form.Controls[0].Controls.OfType<TextBox>().Single().Text;
        Assert.Contains(expected, text);
        Assert.DoesNotContain("Version ", text);
    }

    [Fact]
    public void NoticesFileBesideTheExeListsEveryComponent()
    {
        using var form = new ThirdPartyLicensesForm();
        // The controls are created before the grid rows are read.
        form.CreateControl();
        var grid = form.Controls[0].Controls.OfType<DataGridView>().Single();
        var notices = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt"));
        Assert.NotEqual(0, grid.Rows.Count);
        // The grid must have rows, and each component name in its first column must appear in the
        // notices file followed by three spaces.
        foreach (DataGridViewRow row in grid.Rows) Assert.Contains($"{row.Cells[0].Value}   ", notices);
    }
}
