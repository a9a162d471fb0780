// Stand-in for the launcher sytaRa.exe, which this project does not have. It does only what the
// bootstrap needs of a launcher: it confirms its start through JALVEVEL_BOOT_READY, leaves one line
// per start in launcher.log in the install root, then keeps running as a launcher's window would.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class Launcher
{
    private static void Main()
    {
        // The exe lies in <root>/versions/<id>/, so the folder's name is this version's id.
        string dir = Path.GetDirectoryName(typeof(Launcher).Assembly.Location);
        string id = Path.GetFileName(dir);
        string root = Path.GetDirectoryName(Path.GetDirectoryName(dir));
        bool recovery = Environment.GetEnvironmentVariable("JALVEVEL_BOOT_RECOVERY") == "1";
        File.AppendAllText(Path.Combine(root, "launcher.log"), string.Format(
            "{0} pid={1} mode={2}\n", id, Process.GetCurrentProcess().Id,
            recovery ? "recovery" : "normal"));
        // The bootstrap accepts exactly the id and nothing else, so no newline follows it.
        string ready = Environment.GetEnvironmentVariable("JALVEVEL_BOOT_READY");
        if (!string.IsNullOrEmpty(ready)) File.WriteAllText(ready, id);
        // A launcher that exits at once counts as a failed start, so this one stays for a while.
        Thread.Sleep(TimeSpan.FromMinutes(10));
    }
}
