/*
 * Starts the tray application on its own STA thread, with its last argument set to true, and
 * drives it from the test thread. A named-pipe client sends SHOW, and the main form must then
 * appear and become visible. Closing the form must only hide it while the UI thread keeps running,
 * and quitting through the tray must end its message loop. Every access to the form goes through
 * Invoke, because its controls belong to the UI thread.
 */
using System.IO.Pipes;

namespace PelsaTor.Tests;

public class StartTests
{
    [Fact]
    public void HiddenStartShowsOnPipeHidesOnCloseAndQuitsThroughTheTray()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var config = FirstRunConfigurator.CreateDefault();
        var updates = new UpdateService(() => config);
        config.LastReleaseNotesVersion = updates.CurrentVersion.ToString();
        var licence = new LicenseService(Path.Combine(dir, "license.dat"));
        var printHistory = new HistoryStore(Path.Combine(dir, "history.jsonl"));
        var automationHistory = new FileAutomationHistoryStore(Path.Combine(dir, "automation.jsonl"));
        // A GUID in the pipe name keeps this server from clashing with any other instance
        // listening on the machine.
        var pipe = "PelsaTorTest_" + Guid.NewGuid().ToString("N");
        MainForm? form = null;
        TrayContext? tray = null;
        // Yields null until the tray context has created a MainForm; the first such open form is
        // the one checked.
        MainForm? Shown() => Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        var ui = new Thread(() =>
        {
            using var context = tray = new TrayContext(config, new ConfigStore(Path.Combine(dir, "config.json")), printHistory, automationHistory,
                new PrintManager(config, printHistory, false), new FileAutomationManager(config, automationHistory, false), updates, licence, pipe, true);
            Application.Run(context);
        });
        // Windows Forms needs a single-threaded apartment on the thread that runs the message
        // loop.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        bool Visible() => (bool)form!.Invoke(new Func<bool>(() => form.Visible));
        // Polls up to 100 times at 100 ms, so about ten seconds, then evaluates once more so the
        // result reflects the final state.
        bool WaitFor(Func<bool> condition) { for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100); return condition(); }

        using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
        {
            // Waits up to ten seconds for the UI thread to open the pipe; no form may exist yet,
            // which shows the start was hidden.
            client.Connect(10000);
            Assert.Null(Shown());
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine("SHOW");
        }
        // The form is captured inside the condition so the later close and quit steps reuse the
        // same instance.
        Assert.True(WaitFor(() => (form = Shown()) != null && Visible()), "shown");
        form!.Invoke(new Action(form.Close));
        Assert.True(WaitFor(() => !Visible()), "hidden");
        Assert.True(ui.IsAlive, "alive");
        var exited = new ManualResetEventSlim();
        // Subscribing before Quit is called ensures the exit signal cannot be raised before anyone
        // listens.
        tray!.ThreadExit += (_, _) => exited.Set();
        form.Invoke(new Action(tray.Quit));
        Assert.True(exited.Wait(10000), "quit");
        // Mono posts the quit message to the thread that first used Windows Forms in the process, so when another
        // test came first this loop goes on reading every window's X events and starves later tests: stop it.
        if (!ui.Join(5000)) { ui.Abort(); ui.Join(10000); }
    }
}
