namespace StandIns;

/// <summary>Starts one stand-in: StandIns.exe licence|support|updates|printer PORT [FOLDER]; runs until killed.</summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 1 ? int.Parse(args[1]) : 0;
        var folder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "standins-" + args[0]);
        using IDisposable server = args[0] switch
        {
            "licence" => LicenseServerStandIn.Start(port),
            "support" => SupportServerStandIn.Start(port, folder),
            "updates" => UpdateServerStandIn.Start(port, folder),
            "printer" => NetworkPrinterStandIn.Start(port, folder),
            _ => throw new ArgumentException("Stand-in inconnu : " + args[0])
        };
        Console.WriteLine($"{args[0]} stand-in listening on 127.0.0.1:{port}");
        Thread.Sleep(Timeout.Infinite);
    }
}
