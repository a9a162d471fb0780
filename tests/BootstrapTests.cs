/*
 * Runs the built bootstrap under mono against a throwaway install root to check two things: which
 * installed version a plain start launches, and how an --activate run installs, rejects or rolls
 * back a staged payload. The constructor seeds the root with two versions, Stage adds a payload
 * folder, and Activate plays the running old launcher and signals the bootstrap through marker
 * files. Each test then checks status.json, the version pointer, the versions folder and
 * launcher.log. Dispose kills every pid the log recorded before deleting the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using Xunit;

// Each test lays out a fresh install root and runs the built Bootstrap.exe in it under mono, as its
// users do. Every installed version's sytaRa.exe is the stand-in launcher from stubs/, which leaves
// "<id> pid=<pid> mode=<normal|recovery>" in launcher.log when it starts.
public sealed class BootstrapTests : IDisposable
{
    /// <summary>
    /// The test output folder sits in bin/&lt;configuration&gt;/&lt;framework&gt;, so its parent's
    /// name is the build configuration (for example Debug). Built uses it to pick the matching
    /// build of the other projects.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    /// <summary>
    /// Going four levels up from tests/bin/&lt;configuration&gt;/&lt;framework&gt; reaches the
    /// repository root.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// xUnit creates a new class instance per test, so every test gets its own empty root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("evvavex-").FullName;

    public BootstrapTests()
    {
        // The bootstrap is copied into the root because each run uses the root as the install it
        // manages.
        File.Copy(Built("src", "Bootstrap.exe"), Path.Combine(root, "Bootstrap.exe"));
        // 0.9.0 lets tests see that a version left out of the new pointer is removed after an
        // install.
        foreach (string id in new[] { "1.0.0", "0.9.0" })
        {
            Directory.CreateDirectory(Path.Combine(root, "versions", id));
            File.Copy(Built("stubs/Launcher", "sytaRa.exe"), Path.Combine(root, "versions", id, "sytaRa.exe"));
        }
    }

    private static string Built(string project, string exe)
    {
        // Both programs are built for net48, which is why every run goes through mono.
        return Path.Combine(Repo, project, "bin", Configuration, "net48", exe);
    }

    private string InRoot(string name)
    {
        return Path.Combine(root, name);
    }

    private static Process Mono(string dir, params string[] args)
    {
        // Arguments go in as a list, so each reaches mono as one argument with no quoting. Turning
        // shell execution off makes WorkingDirectory the child's current directory.
        var info = new ProcessStartInfo("mono", args) { WorkingDirectory = dir, UseShellExecute = false };
        return Process.Start(info);
    }

    private static void Wait(Func<bool> done)
    {
        var timer = Stopwatch.StartNew();
        // The check runs every 100 ms, and the assertion throws after 30 s so a stuck test fails
        // instead of hanging.
        while (!done())
        {
            Assert.True(timer.ElapsedMilliseconds < 30000, "timed out");
            Thread.Sleep(100);
        }
    }

    private static int Exit(Process process)
    {
        // If the process has not exited within 120 s, the assertion fails before ExitCode is read,
        // since reading it earlier would throw.
        Assert.True(process.WaitForExit(120000));
        return process.ExitCode;
    }

    // The stand-in writes its line a moment after it is started, maybe after the bootstrap exits.
    private string[] Log(int count)
    {
        string log = InRoot("launcher.log");
        // count is the number of launcher starts expected so far; one line is written per start.
        Wait(() => File.Exists(log) && File.ReadAllLines(log).Length >= count);
        return File.ReadAllLines(log);
    }

    private static void Started(string line, string id, string mode)
    {
        // Only the id and the mode are checked; the pid between them changes with every run.
        Assert.StartsWith(id + " pid=", line);
        Assert.EndsWith(" mode=" + mode, line);
    }

    private string Stage(string folder)
    {
        string payload = InRoot(folder);
        // The folder name passed in decides whether --activate accepts the payload. The executable
        // sits under staged/, which the activate call names.
        Directory.CreateDirectory(Path.Combine(payload, "staged"));
        File.Copy(Built("stubs/Launcher", "sytaRa.exe"), Path.Combine(payload, "staged", "sytaRa.exe"));
        return payload;
    }

    private static JsonElement Status(string payload)
    {
        // status.json is the file named by the last --activate argument, and it is resolved inside
        // the payload folder.
        return JsonDocument.Parse(File.ReadAllText(Path.Combine(payload, "status.json"))).RootElement;
    }

    private string[] Versions()
    {
        // Names are sorted so the comparisons do not depend on directory listing order.
        return Directory.GetDirectories(InRoot("versions")).Select(Path.GetFileName).OrderBy(id => id).ToArray();
    }

    // Does the old launcher's part: it runs 1.0.0 itself, so that under mono its end can be awaited
    // before helper-commit is written. signal is helper-commit or helper-cancel.
    private int Activate(string payload, string signal)
    {
        using Process old = Mono(InRoot("versions/1.0.0"), "sytaRa.exe");
        // Waiting for 1.0.0's log line proves it is running before its pid is handed to the
        // bootstrap.
        Log(1);
        using Process boot = Mono(payload, InRoot("Bootstrap.exe"), "--activate", old.Id.ToString(), "staged", "1.1.0", "status.json");
        // helper-ready shows that the bootstrap is waiting for a signal file.
        Wait(() => File.Exists(Path.Combine(payload, "helper-ready")));
        if (signal == "helper-commit")
        {
            // On commit the old launcher is ended first, because its pid is the process the
            // bootstrap waits on. On cancel it keeps running and Dispose ends it.
            old.Kill();
            old.WaitForExit();
        }
        // The signal is simply the empty file's existence.
        File.WriteAllText(Path.Combine(payload, signal), string.Empty);
        return Exit(boot);
    }

    [Theory]
    [InlineData("1.0.0\n", null, "normal")]
    // The first entry has no folder, so the second starts as a fallback.
    [InlineData("2.0.0\n1.0.0\n", null, "recovery")]
    // An update to 1.1.0 was cut off before the pointer named it.
    [InlineData("1.0.0\n", "1.1.0", "recovery")]
    public void PlainStartRunsTheFirstRunnableEntry(string pointer, string recovery, string mode)
    {
        // The pointer lists version ids one per line, with the first runnable one used.
        File.WriteAllText(InRoot("launcher-version.txt"), pointer);
        if (recovery != null) File.WriteAllText(InRoot("launcher-recovery.txt"), recovery);

        // No arguments means a plain start, which should exit 0.
        Assert.Equal(0, Exit(Mono(root, InRoot("Bootstrap.exe"))));
        // Single also checks that exactly one launcher was started.
        Started(Log(1).Single(), "1.0.0", mode);
    }

    [Fact]
    public void ActivateInstallsTheStagedVersion()
    {
        File.WriteAllText(InRoot("launcher-version.txt"), "1.0.0\n0.9.0\n");
        string payload = Stage(".evvavex-update-1");

        Assert.Equal(0, Activate(payload, "helper-commit"));

        Assert.Equal("installed", Status(payload).GetProperty("phase").GetString());
        string[] pointer = File.ReadAllLines(InRoot("launcher-version.txt"));
        // The new id is 1.1.0 plus a dash and 16 lowercase hex digits.
        Assert.Matches(@"\A1\.1\.0-[0-9a-f]{16}\z", pointer[0]);
        // The new pointer keeps only the new id and the previous first entry, so 0.9.0 is dropped
        // here and from versions below.
        Assert.Equal(new[] { pointer[0], "1.0.0" }, pointer);
        Started(Log(2)[1], pointer[0], "normal");
        Assert.Equal(pointer[0], File.ReadAllText(Path.Combine(payload, "boot-ready")));
        Assert.False(Directory.Exists(Path.Combine(payload, "staged")));
        Assert.Equal(new[] { "1.0.0", pointer[0] }, Versions());
        Assert.False(File.Exists(InRoot("launcher-recovery.txt")));
    }

    [Fact]
    public void ActivateRejectsAPayloadFolderWithoutTheUpdatePrefix()
    {
        File.WriteAllText(InRoot("launcher-version.txt"), "1.0.0\n");
        string payload = Stage("payload");

        // Exit code 2 means rejected. The test's own pid stands in as the old launcher because the
        // bootstrap stops before waiting on it.
        Assert.Equal(2, Exit(Mono(payload, InRoot("Bootstrap.exe"), "--activate",
            Environment.ProcessId.ToString(), "staged", "1.1.0", "status.json")));

        Assert.False(File.Exists(Path.Combine(payload, "helper-ready")));
        Assert.False(File.Exists(Path.Combine(payload, "status.json")));
        Assert.True(Directory.Exists(Path.Combine(payload, "staged")));
        Assert.Equal(new[] { "0.9.0", "1.0.0" }, Versions());
    }

    [Fact]
    public void ActivateCancelledBeforeTheRestartChangesNothing()
    {
        File.WriteAllText(InRoot("launcher-version.txt"), "1.0.0\n");
        string payload = Stage(".evvavex-update-1");

        // Exit code 1 means the update failed; the staged files and the pointer stay as they were.
        Assert.Equal(1, Activate(payload, "helper-cancel"));

        JsonElement status = Status(payload);
        Assert.Equal("failed", status.GetProperty("phase").GetString());
        // The message is compared exactly, while helper-error.txt is only checked by its start.
        Assert.Equal("Обновление отменено до перезапуска.", status.GetProperty("message").GetString());
        Assert.StartsWith("Обновление отменено", File.ReadAllText(Path.Combine(payload, "helper-error.txt")));
        Assert.True(Directory.Exists(Path.Combine(payload, "staged")));
        Assert.Equal(new[] { "0.9.0", "1.0.0" }, Versions());
        Assert.Equal("1.0.0\n", File.ReadAllText(InRoot("launcher-version.txt")));
    }

    [Fact]
    [SupportedOSPlatform("linux")]
    public void ActivateOfAVersionThatExitsAtStartRecoversThePreviousOne()
    {
        File.WriteAllText(InRoot("launcher-version.txt"), "1.0.0\n");
        string payload = Stage(".evvavex-update-1");
        string staged = Path.Combine(payload, "staged", "sytaRa.exe");
        // The staged executable is replaced by a script that exits with 4 and never writes a log
        // line.
        File.WriteAllText(staged, "#!/bin/sh\nexit 4\n");
        // Setting the execute bit is Unix-only, hence the linux platform attribute.
        File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(1, Activate(payload, "helper-commit"));

        Assert.Equal("failed", Status(payload).GetProperty("phase").GetString());
        Assert.True(File.Exists(Path.Combine(payload, "helper-error.txt")));
        // After the failure the bootstrap starts 1.0.0 again, this time in recovery mode.
        Started(Log(2)[1], "1.0.0", "recovery");
        Assert.Equal(new[] { "0.9.0", "1.0.0" }, Versions());
        Assert.Equal("1.0.0\n", File.ReadAllText(InRoot("launcher-version.txt")));
        // The recovery start is done, so later plain starts run in normal mode again.
        Assert.False(File.Exists(InRoot("launcher-recovery.txt")));
    }

    // Ends every launcher that a test started; a stand-in would otherwise run on for minutes.
    public void Dispose()
    {
        string log = InRoot("launcher.log");
        if (File.Exists(log))
            foreach (string line in File.ReadAllLines(log))
            {
                // Token 1 is "pid=<n>" and Substring(4) strips "pid=". An ArgumentException means
                // the process is already gone, and an InvalidOperationException means it exited
                // before Kill ran.
                try { Process.GetProcessById(int.Parse(line.Split(' ')[1].Substring(4))).Kill(); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
        // The root is deleted recursively once the launchers have been killed.
        Directory.Delete(root, true);
    }
}
