// Stand-in for SumatraPDF.exe, the outside PDF viewer the printing queues call to print (it can't be had here).
// Takes `-print-to NAME [-print-settings color|monochrome,paper=A4|A3,simplex|duplexlong|duplexshort] -silent FILE`,
// refuses a file that is no PDF (as SumatraPDF fails to load it) and hands the job to CUPS: `lp -d NAME -t FILENAME -o ...`.
// Returns lp's exit code.
using System.Diagnostics;

string? printer = null, settings = null, file = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "-print-to" && i + 1 < args.Length) printer = args[++i];
    else if (args[i] == "-print-settings" && i + 1 < args.Length) settings = args[++i];
    else if (!args[i].StartsWith("-")) file = args[i];
}
if (printer is null || file is null || !File.Exists(file)) { Console.Error.WriteLine("Usage: SumatraPDF -print-to NAME [-print-settings ...] -silent FILE"); return 2; }
var head = new byte[1024];
using (var stream = File.OpenRead(file)) Array.Resize(ref head, stream.Read(head, 0, head.Length));
if (!System.Text.Encoding.ASCII.GetString(head).Contains("%PDF-")) { Console.Error.WriteLine("Impossible d'ouvrir le document : " + file); return 1; }

var lpArgs = new List<string> { "-d", printer, "-t", Path.GetFileName(file) };
foreach (var setting in (settings ?? "").Split([','], StringSplitOptions.RemoveEmptyEntries))
{
    var option = setting.Trim().ToLowerInvariant() switch
    {
        "color" => "print-color-mode=color",
        "monochrome" => "print-color-mode=monochrome",
        "paper=a4" => "media=A4",
        "paper=a3" => "media=A3",
        "simplex" => "sides=one-sided",
        "duplexlong" => "sides=two-sided-long-edge",
        "duplexshort" => "sides=two-sided-short-edge",
        _ => null
    };
    if (option is not null) lpArgs.AddRange(["-o", option]);
}
lpArgs.AddRange(["--", file]);
// Every argument is double-quoted, which both Windows and Mono's command-line parsing read back unchanged.
var arguments = string.Join(" ", lpArgs.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
using var process = Process.Start(new ProcessStartInfo("lp", arguments) { UseShellExecute = false })!;
process.WaitForExit();
return process.ExitCode;
