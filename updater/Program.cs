using System.Diagnostics;
using System.Text.Json;

namespace BD2ModDesktop.Updater;

/// <summary>
/// updater.exe --apply-update TICKET: waits for the program's process to end, copies every file of
/// the ticket's folder except the ticket into the program's folder and starts the program again.
/// </summary>
internal static class Program
{
    internal static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--apply-update") return 2;
        var ticket = Path.GetFullPath(args[1]);
        using var document = JsonDocument.Parse(File.ReadAllBytes(ticket));
        var root = document.RootElement;
        var folder = root.GetProperty("folder").GetString()!;
        var program = root.GetProperty("program").GetString()!;
        try { using var running = Process.GetProcessById(root.GetProperty("process").GetInt32()); running.WaitForExit(); }
        catch (ArgumentException) { }
        var source = Path.GetDirectoryName(ticket)!;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            if (file == ticket) continue;
            var target = Path.Combine(folder, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        Process.Start(new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = folder })?.Dispose();
        return 0;
    }
}
