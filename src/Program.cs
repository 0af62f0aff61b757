/*
 * Applies an update zip over an application folder in one pass through Main: parse arguments, wait
 * for the given process to exit, copy every file the zip will overwrite into a backup folder, then
 * extract the zip over the folder. Entries that resolve outside the target folder, and entries
 * that IsExcludedEntry matches, are never backed up or written. A backup failure stops before
 * anything changes, and an extraction failure copies the backup back over the folder. Every path
 * after argument checks ends in Finish, which can restart the executable, and each step goes
 * through the local Log helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

/// <summary>
/// Standalone updater launched by the app with a pid, the downloaded update zip
/// and the app folder. Waits for the app to exit, backs up the current files,
/// extracts the new ones (preserving settings.json and logs) and relaunches.
/// Everything is logged to %LocalAppData%\iPhoneDesk\updates\updater.log.
///
/// Usage: iPhoneDeskUpdater --pid N --package FILE --appdir DIR [--exe NAME] [--backupdir DIR] [--relaunch]
/// </summary>
class Updater
{
    /// <summary>
    /// Returns 0 only when extraction completed and the executable exists afterward; every failure
    /// path returns 1.
    /// </summary>
    static int Main(string[] args)
    {
        List<string> log = new();
        string updatesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iPhoneDesk", "updates");
        // The folder must exist before Log can append to the log file inside it.
        Directory.CreateDirectory(updatesDir);
        string logPath = Path.Combine(updatesDir, "updater.log");

        int pid = 0;
        string? package = null, appDir = null, backupDir = null;
        string exe = "iPhoneDesk.exe";
        bool relaunch = false;
        // Unknown arguments are ignored; a value-taking flag given last makes args[++i] throw, and
        // a non-numeric pid makes int.Parse throw, both before anything is logged.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--pid": pid = int.Parse(args[++i]); break;
                case "--package": package = args[++i]; break;
                case "--appdir": appDir = args[++i]; break;
                case "--backupdir": backupDir = args[++i]; break;
                case "--exe": exe = args[++i]; break;
                case "--relaunch": relaunch = true; break;
            }
        }

        // File write errors are swallowed so that logging can never abort the update itself.
        void Log(string msg)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}";
            log.Add(line);
            try { File.AppendAllText(logPath, line + Environment.NewLine); } catch { }
        }
        Log($"=== updater pid {Environment.ProcessId}: package={package} appdir={appDir} exe={exe} relaunch={relaunch}");

        // Returning here skips Finish, so no relaunch happens on bad arguments.
        if (package == null || appDir == null || !File.Exists(package))
        {
            Log("ERROR: missing --package/--appdir");
            return 1;
        }
        // Forcing exactly one trailing separator makes the StartsWith checks below stop at a
        // folder boundary: against "C:\App\" a path like "C:\AppOld\x" fails, while against
        // "C:\App" it would pass.
        appDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                 + Path.DirectorySeparatorChar;
        string exePath = Path.Combine(appDir, exe);

        // Wait for the app to exit.
        if (pid > 0)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // treated as already exited; a pid of 0 or no --pid skips waiting entirely.
                Process p = Process.GetProcessById(pid);
                if (!p.WaitForExit(15000))
                {
                    Log("app still running after 15s - killing");
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch (ArgumentException) { } // already gone
        }
        Thread.Sleep(800);

        if (backupDir == null)
            backupDir = Path.Combine(updatesDir, "backup");

        // 1) Backup current files of every known entry in the zip.
        List<string> extracted = [];
        try
        {
            // Clearing the old backup means the rollback below restores only files copied during
            // this run.
            if (Directory.Exists(backupDir)) Directory.Delete(backupDir, recursive: true);
            Directory.CreateDirectory(backupDir);
            string backupRoot = Path.GetFullPath(backupDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
            using (ZipArchive probe = ZipFile.OpenRead(package))
            {
                foreach (ZipArchiveEntry e in probe.Entries)
                {
                    // An entry with an empty Name is a directory entry and has no file to copy.
                    if (e.Name.Length == 0 || IsExcludedEntry(e.FullName)) continue;
                    string current = Path.GetFullPath(Path.Combine(appDir, e.FullName));
                    string bak = Path.GetFullPath(Path.Combine(backupRoot, e.FullName));
                    // Both resolved paths must stay under their roots; an entry such as "../x.dll"
                    // resolves outside appDir and is skipped.
                    if (Path.IsPathRooted(e.FullName)
                        || !current.StartsWith(appDir, StringComparison.OrdinalIgnoreCase)
                        || !bak.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        Log("skipping backup of entry outside the app folder: " + e.FullName);
                        continue;
                    }
                    // Only files that already exist are copied, since files new in this update
                    // have no previous version.
                    if (!File.Exists(current)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                    File.Copy(current, bak, overwrite: true);
                }
                Log("backup done");
            }
        }
        catch (Exception ex)
        {
            Log("ERROR: backup failed, not updating: " + ex.Message);
            // Finish still runs so the unchanged application can be restarted.
            Finish();
            return 1;
        }

        // 2) Extract over the app folder, with retries (handles most of a
        // slow-to-exit app). Files that stay locked (e.g. app\iPhoneDesk.exe
        // with a stale process) are replaced by moving the running copy aside
        // first: a running .exe can be renamed even though it can't be written.
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(package);
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                if (e.Name.Length == 0 || IsExcludedEntry(e.FullName)) continue;
                string dest = Path.GetFullPath(Path.Combine(appDir, e.FullName));
                if (Path.IsPathRooted(e.FullName)
                    || !dest.StartsWith(appDir, StringComparison.OrdinalIgnoreCase))
                {
                    Log("skipping entry outside the app folder: " + e.FullName);
                    continue; // zip-slip guard
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Each IOException on attempts 0 to 9 is caught and followed by a 500 ms pause;
                // from attempt 3 on, an existing target is renamed with ".old" appended so the
                // next write creates a fresh file. On attempt 10 the IOException escapes to the
                // rollback, and any other exception type escapes immediately.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        e.ExtractToFile(dest, overwrite: true);
                        break;
                    }
                    catch (IOException) when (attempt < 10)
                    {
                        if (attempt >= 3 && File.Exists(dest))
                        {
                            try
                            {
                                File.Move(dest, dest + ".old", overwrite: true);
                                Log("moved aside (in use): " + e.FullName);
                            }
                            catch { }
                        }
                        Thread.Sleep(500);
                    }
                }
                // The list is only used for the count logged below.
                extracted.Add(e.FullName);
            }
            // A package without the executable, including one where extraction silently skipped
            // it, is treated as failed and rolled back.
            if (!File.Exists(exePath)) throw new Exception(exe + " missing after extraction");
            Log($"extracted {extracted.Count} files");
        }
        catch (Exception ex)
        {
            Log("ERROR: extraction failed: " + ex.Message + " - rolling back");
            // Each backed-up file is copied back to the same relative path under appDir; a failing
            // copy is logged and the rest continue.
            foreach (string file in Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(backupDir, file);
                try { File.Copy(file, Path.Combine(appDir, rel), overwrite: true); }
                catch (Exception ex2) { Log("rollback: " + rel + ": " + ex2.Message); }
            }
            Finish();
            return 1;
        }

        // 3) Clean up and relaunch.
        try { File.Delete(package); } catch { }
        Log("update applied");
        Finish();
        return 0;

        // Declared after the returns yet callable from every path above because it is a local
        // function; it starts the executable with --post-update from appDir only when --relaunch
        // was given and the file exists.
        void Finish()
        {
            if (relaunch && File.Exists(exePath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = "--post-update",
                        UseShellExecute = true,
                        WorkingDirectory = appDir
                    });
                    Log("relaunched " + exePath);
                }
                catch (Exception ex) { Log("relaunch failed: " + ex.Message); }
            }
        }
    }

    /// <summary>Files that must survive an update untouched.</summary>
    internal static bool IsExcludedEntry(string entryName)
    {
        // Normalizing separators and case makes "Settings.json" or "LOGS/a.log" match; only a
        // top-level settings.json and the top-level logs folder match, so "sub/settings.json" is
        // still extracted.
        string n = entryName.Replace(Path.DirectorySeparatorChar, '/').ToLowerInvariant();
        return n == "settings.json" || n.StartsWith("logs/");
    }
}
