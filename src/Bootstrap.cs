/*
 * Starts the launcher executable from a versioned folder under the install root and, when given
 * the activate flag, installs a staged update into a new version folder. A named mutex, one per
 * install root, stops two bootstrap runs for the same root from overlapping. Activation works with
 * the running launcher through marker files in the update folder and waits for it to exit. It then
 * moves the staged build in, starts it, waits for it to echo the committed id into a ready file,
 * and rewrites the pointer file with the new id first and the previous one second. On failure it
 * restarts the previous version in recovery mode and deletes the new folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Bootstrap
{
    private const string Exe = "sytaRa.exe";
    private const string Pointer = "launcher-version.txt";
    private const string Recovery = "launcher-recovery.txt";
    private const string Ready = "boot-ready";
    /// <summary>
    /// Accepts three dot-separated numbers with an optional dash and 16 lowercase hex digits, such
    /// as "1.2.3" or "1.2.3-" plus 16 hex digits, so a matching id has no path separators and
    /// cannot leave the versions folder.
    /// </summary>
    private static readonly Regex Folder = new Regex(@"\A\d+\.\d+\.\d+(?:-[a-f0-9]{16})?\z");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static string[] ReadPointer(string root)
    {
        return File.ReadAllLines(Path.Combine(root, Pointer));
    }

    private static string VersionPath(string root, string id)
    {
        if (!Folder.IsMatch(id)) throw new IOException("Недопустимый номер версии лаунчера.");
        return Path.Combine(root, "versions", id);
    }

    private static bool Runnable(string root, string id)
    {
        // The pattern is checked first so VersionPath cannot throw here; an invalid id just counts
        // as not runnable.
        return Folder.IsMatch(id) && File.Exists(Path.Combine(VersionPath(root, id), Exe));
    }

    private static void ReplaceText(string file, string text)
    {
        // Writes a uniquely named sibling, flushes it to disk, then swaps it in, so readers see
        // either the old or the new full text; the finally block deletes the temp file only if the
        // swap did not consume it.
        string temp = file + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static Process Start(string dir, string readyFile, bool recover = false)
    {
        var info = new ProcessStartInfo(Path.Combine(dir, Exe));
        info.WorkingDirectory = dir;
        info.UseShellExecute = false;
        // Inherited values are cleared so the child sees only the flags set for this launch.
        info.EnvironmentVariables.Remove("JALVEVEL_BOOT_READY");
        info.EnvironmentVariables.Remove("JALVEVEL_BOOT_RECOVERY");
        if (readyFile != null) info.EnvironmentVariables["JALVEVEL_BOOT_READY"] = readyFile;
        if (recover) info.EnvironmentVariables["JALVEVEL_BOOT_RECOVERY"] = "1";
        Process child = Process.Start(info);
        if (child == null) throw new IOException("Не удалось запустить evvaVex.");
        return child;
    }

    private static void RunCurrent(string root, bool recover = false)
    {
        string[] versions = ReadPointer(root);
        string recoveryPath = Path.Combine(root, Recovery);
        Version failed;
        // A recovery file naming a version newer than the current entry's numeric part, or an
        // unparsable current entry, means an activation stopped midway, so recovery mode is
        // forced; for example, recovery "1.4.0" against current "1.3.9-…" gives 1.3.9 < 1.4.0.
        if (File.Exists(recoveryPath) && versions.Length > 0 &&
            Version.TryParse(File.ReadAllText(recoveryPath).Trim(), out failed))
        {
            Version current;
            if (!Version.TryParse(versions[0].Split('-')[0], out current) || current < failed)
                recover = true;
        }
        Exception failure = null;
        // Tries at most the first two entries, and the fallback always starts in recovery mode. It
        // returns after the first successful start without waiting for the child; the using only
        // disposes the Process object.
        for (int i = 0; i < Math.Min(versions.Length, 2); i++)
        {
            if (!Runnable(root, versions[i])) continue;
            try
            {
                using (Start(VersionPath(root, versions[i]), null, recover || i > 0)) { }
            }
            catch (Exception exception)
            {
                failure = exception;
                continue;
            }
            return;
        }
        // The inner exception is the last start failure, or null when no entry was runnable.
        throw new IOException("Рабочая версия лаунчера не найдена.", failure);
    }

    private static void Status(
        string attemptFile,
        string version,
        string root,
        string stage,
        string phase,
        string message)
    {
        ReplaceText(attemptFile, Json.Serialize(new
        {
            version = version,
            root = root,
            stage = stage,
            phase = phase,
            message = message
        }));
    }

    private static void Stop(Process child)
    {
        // Throws if the child still runs 10 seconds after Kill, so the caller does not treat it as
        // stopped.
        if (child == null || child.HasExited) return;
        child.Kill();
        if (!child.WaitForExit(10000))
            throw new IOException("Новая версия не завершилась после отмены запуска.");
    }

    private static void RemoveInactive(string root, string id)
    {
        // Deletes only real directories, skipping reparse points so the recursive delete does not
        // follow a link out of the versions folder; IO and access errors leave the folder in
        // place.
        if (!Folder.IsMatch(id)) return;
        try
        {
            string path = VersionPath(root, id);
            if (Directory.Exists(path) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Polls every 100 ms for up to 60 seconds. It succeeds only when the ready file's full text
    /// equals the committed id, which also rejects a file from an earlier attempt, and it fails at
    /// once if the child exits first.
    /// </summary>
    private static void ConfirmProcess(Process child, string readyFile, string revision)
    {
        var timer = Stopwatch.StartNew();
        for (;;)
        {
            if (child.HasExited)
                throw new IOException("Новая версия закрылась при запуске (" +
                    child.ExitCode + ").");
            if (File.Exists(readyFile) &&
                File.ReadAllText(readyFile) == revision) return;
            if (timer.ElapsedMilliseconds >= 60000)
                throw new IOException("Новая версия не открыла главное окно.");
            Thread.Sleep(100);
        }
    }

    private static void RecordInstalledVersion(string root, string version)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        const string key =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\sytaRa";
        using (RegistryKey registry = Registry.CurrentUser.OpenSubKey(key, true))
        {
            // The version is written only when the entry's InstallLocation matches this root,
            // ignoring case.
            if (registry != null &&
                string.Equals(root, registry.GetValue("InstallLocation") as string,
                    StringComparison.OrdinalIgnoreCase))
                registry.SetValue("DisplayVersion", version);
        }
    }

    /// <summary>
    /// Expects the flag, the running launcher's process id, the staged path relative to the update
    /// folder, the version and the status file. Returns 2 for bad input, 0 once the pointer is
    /// committed, and 1 after rolling back.
    /// </summary>
    private static int Activate(string[] args)
    {
        if (args.Length != 5) return 2;
        string payload = Environment.CurrentDirectory;
        string staged = Path.GetFullPath(Path.Combine(payload, args[2]));
        string root = Path.GetDirectoryName(payload);
        string version = args[3];
        string attemptFile = args[4];
        // The working directory must be a prefixed update folder, and the staged folder must lie
        // strictly inside it.
        if (!Path.GetFileName(payload).StartsWith(".evvavex-update-",
                StringComparison.OrdinalIgnoreCase) ||
            !staged.StartsWith(payload + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(Path.Combine(staged, Exe)) ||
            !Folder.IsMatch(version)) return 2;

        string[] previousVersions = ReadPointer(root);
        // The first runnable old entry becomes the fallback written second into the new pointer.
        string previous = Array.Find(previousVersions, id => Runnable(root, id));
        if (previous == null) return 2;
        // The random suffix gives each activation a fresh folder, even when reinstalling the same
        // version, and is the token the new build must write to the ready file.
        string committed = version + "-" + Guid.NewGuid().ToString("N").Substring(0, 16);
        string activePath = VersionPath(root, committed);
        string readyFile = Path.Combine(payload, Ready);
        bool mutationStarted = false;
        bool commitSucceeded = false;
        Process child = null;
        try
        {
            using (Process target = Process.GetProcessById(
                int.Parse(args[1], CultureInfo.InvariantCulture)))
            {
                IntPtr handle = target.Handle;
                // Signals readiness, then waits up to 60 seconds for helper-commit; helper-cancel
                // or the timeout aborts before anything on disk changes.
                Status(attemptFile, version, root, payload, "ready", string.Empty);
                File.WriteAllText(Path.Combine(payload, "helper-ready"), "ready");
                var commitTimer = Stopwatch.StartNew();
                while (!File.Exists(Path.Combine(payload, "helper-commit")))
                {
                    if (File.Exists(Path.Combine(payload, "helper-cancel")) ||
                        commitTimer.ElapsedMilliseconds >= 60000)
                        throw new IOException("Обновление отменено до перезапуска.");
                    Thread.Sleep(100);
                }

                // The recovery file is written before the launcher exits and before the move, so a
                // bootstrap that dies after this point leaves a version for RunCurrent to compare.
                ReplaceText(Path.Combine(root, Recovery), version);
                if (File.Exists(Path.Combine(payload, "helper-cancel")) ||
                    !target.WaitForExit(90000))
                    throw new IOException("Лаунчер не завершился для обновления.");
            }

            // From here the old launcher has exited, so any failure must restart the previous
            // version.
            mutationStarted = true;
            Directory.Move(staged, activePath);
            Status(attemptFile, version, root, payload, "starting", string.Empty);

            // On the first failure the child is killed, the ready file deleted, and a second start
            // tried after 750 ms; a second failure goes to rollback.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    child = Start(activePath, readyFile);
                    ConfirmProcess(child, readyFile, committed);
                    break;
                }
                catch
                {
                    if (attempt > 0) throw;
                    Stop(child);
                    if (child != null) child.Dispose();
                    child = null;
                    File.Delete(readyFile);
                    Thread.Sleep(750);
                }
            }

            // The pointer changes only after the new build confirmed, and the flag is set right
            // after so later cleanup errors still end in success.
            ReplaceText(Path.Combine(root, Pointer), committed + "\n" + previous + "\n");
            commitSucceeded = true;
            try { File.Delete(Path.Combine(root, Recovery)); }
            catch (IOException) { }
            try { Status(attemptFile, version, root, payload, "installed", string.Empty); }
            catch (IOException) { }
            try { RecordInstalledVersion(root, version); }
            catch (Exception) { }
            // Every other listed folder is pruned, keeping only the new and fallback versions.
            foreach (string id in previousVersions)
                if (id != previous && id != committed) RemoveInactive(root, id);
            return 0;
        }
        catch (Exception exception)
        {
            if (commitSucceeded) return 0;
            string error = exception.Message;
            try { Stop(child); }
            catch (Exception stopFailure) { error += " " + stopFailure.Message; }
            try { Status(attemptFile, version, root, payload, "failed", error); }
            catch (IOException) { }
            // Before this flag is set the old launcher was never made to exit, so it is not
            // relaunched.
            if (mutationStarted)
            {
                try { RunCurrent(root, true); }
                catch (Exception recoveryFailure) { error += " " + recoveryFailure.Message; }
            }
            // The recovery file only covers a bootstrap that dies midway. This failure is handled,
            // so later normal starts must not run in recovery mode.
            try { File.Delete(Path.Combine(root, Recovery)); }
            catch (IOException) { }
            // If the move never happened, this path does not exist and nothing is deleted.
            RemoveInactive(root, committed);
            // helper-error.txt carries the combined failure messages back through the update
            // folder.
            try { File.WriteAllText(Path.Combine(payload, "helper-error.txt"), error); }
            catch (IOException) { }
            return 1;
        }
        finally
        {
            if (child != null) child.Dispose();
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool activate = args.Length > 0 && args[0] == "--activate";
        // In activate mode the update folder is the working directory, so its parent is the root;
        // otherwise the root is the folder holding this assembly.
        string root = activate
            ? Path.GetDirectoryName(Environment.CurrentDirectory)
            : Path.GetDirectoryName(typeof(Bootstrap).Assembly.Location);
        try
        {
            string key;
            // Hashing the upper-cased root gives one valid mutex name per install, however the
            // path's letters are cased.
            using (SHA256 sha = SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", string.Empty);
            using (var mutex = new Mutex(false, "Local\\evvaVexBootstrap-" + key))
            {
                bool owned;
                // WaitOne(0) does not wait, so a concurrent bootstrap returns 3; an abandoned
                // mutex still grants ownership after its holder died.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) return 3;
                try
                {
                    if (activate) return Activate(args);
                    RunCurrent(root);
                    return 0;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception exception)
        {
            // Only normal launches show a message box; activation reports through its status and
            // error files.
            if (!activate)
            {
                MessageBox.Show(exception.Message, "evvaVex Launcher",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}
