/*
 * Tests the updater end to end by running the built Updater.dll through dotnet with command-line
 * options, then checking its exit code, the files it leaves and its log. Each run gets its own
 * temporary XDG_DATA_HOME, so the one updater.log under it belongs to that run, and its folder
 * also locates the default backup. Each package is a zip built on the fly, and each entry holds
 * "new " plus its name, so a file's content shows whether the update wrote it. The relaunch checks
 * read started.txt after a short pause.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

/// <summary>Starts the built updater as the app does, and checks each of its jobs.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class UpdaterTests
{
    static string NewDir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>Runs the updater with a fresh XDG_DATA_HOME; returns its exit code, its log and the log's folder.</summary>
    static (int Code, string Log, string LogDir) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Updater.dll"), .. args]);
        string data = NewDir();
        // A fresh data folder per run keeps logs and default backups from earlier runs out of this
        // run's results.
        start.Environment["XDG_DATA_HOME"] = data;
        using Process p = Process.Start(start)!;
        p.WaitForExit();
        // Single fails the test if the updater wrote no log or more than one, wherever it lands
        // under the data folder.
        string log = Directory.GetFiles(data, "updater.log", SearchOption.AllDirectories).Single();
        return (p.ExitCode, File.ReadAllText(log).TrimEnd(), Path.GetDirectoryName(log)!);
    }

    /// <summary>Makes an update package whose entries each hold "new " and their name.</summary>
    static string Zip(params string[] names)
    {
        string path = Path.Combine(NewDir(), "update.zip");
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (string name in names)
        {
            // Each writer is disposed before the next entry is created, since a zip in Create mode
            // allows only one open entry stream; entry "a.txt" ends up holding "new a.txt".
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write("new " + name);
        }
        return path;
    }

    /// <summary>Copies the stand-in app (stubs/app/app.sh) into the app folder; returns the started.txt it writes when started.</summary>
    static string Script(string app)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "app.sh"), Path.Combine(app, "app.sh"));
        return Path.Combine(app, "started.txt");
    }

    [Fact]
    public void AppliesAnUpdate()
    {
        string app = NewDir(), package = Zip("a.txt", "new/b.txt", "app.sh");
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        File.WriteAllText(Path.Combine(app, "app.sh"), "old");

        var r = Run("--package", package, "--appdir", app, "--exe", "app.sh");

        Assert.Equal(0, r.Code);
        Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("new new/b.txt", File.ReadAllText(Path.Combine(app, "new", "b.txt")));
        Assert.False(File.Exists(package));
        Assert.Contains("update applied", r.Log);
    }

    [Fact]
    public void BacksUpWhatIsOverwritten()
    {
        string app = NewDir(), backup = NewDir();
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        File.WriteAllText(Path.Combine(app, "app.sh"), "old");
        // After the run stale.txt must be gone, and new/b.txt, absent before, must not be backed
        // up: only the two overwritten files remain.
        File.WriteAllText(Path.Combine(backup, "stale.txt"), "earlier run");

        Assert.Equal(0, Run("--package", Zip("a.txt", "new/b.txt", "app.sh"), "--appdir", app, "--exe", "app.sh", "--backupdir", backup).Code);
        Assert.Equal(["a.txt", "app.sh"], Directory.GetFiles(backup, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(backup, f)).Order());
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "a.txt")));

        // Without --backupdir the backup is expected in a backup folder beside the log, holding
        // "new a.txt", which was a.txt's content before this second update.
        var r = Run("--package", Zip("a.txt", "app.sh"), "--appdir", app, "--exe", "app.sh");
        Assert.Equal("new a.txt", File.ReadAllText(Path.Combine(r.LogDir, "backup", "a.txt")));
    }

    [Fact]
    public void KeepsSettingsLogsAndWhatIsOutsideTheFolder()
    {
        string root = NewDir(), app = Path.Combine(root, "app"), backup = NewDir();
        Directory.CreateDirectory(Path.Combine(app, "logs"));
        File.WriteAllText(Path.Combine(app, "settings.json"), "mine");
        File.WriteAllText(Path.Combine(app, "logs", "a.log"), "mine");
        File.WriteAllText(Path.Combine(app, "app.sh"), "old");

        // Both spellings of settings.json and LOGS/a.log are expected to be skipped, and
        // ../outside.txt must not land in root, yet sub/settings.json is applied because only the
        // top-level file is kept.
        var r = Run("--package", Zip("settings.json", "Settings.json", "LOGS/a.log", "../outside.txt", "sub/settings.json", "app.sh"),
            "--appdir", app, "--exe", "app.sh", "--backupdir", Path.Combine(backup, "bak"));

        Assert.Equal(0, r.Code);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(app, "settings.json")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(app, "logs", "a.log")));
        Assert.Equal("new sub/settings.json", File.ReadAllText(Path.Combine(app, "sub", "settings.json")));
        Assert.Equal([app], Directory.GetFileSystemEntries(root));
        Assert.Equal(["app.sh", "logs", "settings.json", "sub"], Directory.GetFileSystemEntries(app).Select(Path.GetFileName).Order());
        // The bak folder did not exist beforehand, and app.sh, the one file overwritten, is the
        // only thing in it.
        Assert.Equal([Path.Combine(backup, "bak", "app.sh")], Directory.GetFiles(backup, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void RollsBackAFailedUpdate()
    {
        string app = NewDir();
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");

        // The package lacks app.sh and the folder has none, so the named exe is missing
        // afterwards; exit code 1 and a restored a.txt are expected.
        var r = Run("--package", Zip("a.txt", "new/b.txt"), "--appdir", app, "--exe", "app.sh");

        Assert.Equal(1, r.Code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Contains("rolling back", r.Log);
    }

    [Fact]
    public void RefusesABadStart()
    {
        string app = NewDir(), ran = Script(app), notZip = Path.Combine(NewDir(), "update.zip");
        // A missing --package and a --package naming a file that does not exist yet both count as
        // missing arguments.
        foreach (string[] args in new[] { new[] { "--appdir", app }, ["--package", notZip, "--appdir", app] })
        {
            var bad = Run([.. args, "--exe", "app.sh", "--relaunch"]);
            Assert.Equal(1, bad.Code);
            Assert.EndsWith("ERROR: missing --package/--appdir", bad.Log);
        }
        // The pause gives a relaunched app time to write started.txt; its absence shows bad
        // arguments start nothing despite --relaunch.
        Thread.Sleep(1000);
        Assert.False(File.Exists(ran));

        // The package now exists but is not a zip: the backup fails and the folder is left as it
        // was, yet the app is still started with --post-update.
        File.WriteAllText(notZip, "not a zip");
        var r = Run("--package", notZip, "--appdir", app, "--exe", "app.sh", "--relaunch");
        Assert.Equal(1, r.Code);
        Assert.Contains("ERROR: backup failed, not updating", r.Log);
        Thread.Sleep(1000);
        Assert.Equal([Path.Combine(app, "app.sh"), ran], Directory.GetFileSystemEntries(app).Order());
        Assert.Contains("--post-update", File.ReadAllText(ran));
    }

    [Fact]
    public void WaitsForTheApp()
    {
        string app = NewDir();
        File.WriteAllText(Path.Combine(app, "app.sh"), "old");
        using Process brief = Process.Start("sleep", "2"), stuck = Process.Start("sleep", "60");

        // brief exits after about two seconds, so HasExited afterwards shows the updater waited
        // for it.
        Run("--pid", brief.Id.ToString(), "--package", Zip("app.sh"), "--appdir", app, "--exe", "app.sh");
        Assert.True(brief.HasExited);

        var clock = Stopwatch.StartNew();
        // stuck would sleep a minute, so a 15 to 30 second run, "killing" in the log and stuck
        // ending soon after show the wait has a limit followed by a kill.
        var r = Run("--pid", stuck.Id.ToString(), "--package", Zip("app.sh"), "--appdir", app, "--exe", "app.sh");
        Assert.InRange(clock.Elapsed.TotalSeconds, 15, 30);
        Assert.Contains("killing", r.Log);
        Assert.True(stuck.WaitForExit(5000));

        clock.Restart();
        // Linux caps process IDs far below int.MaxValue, so there is nothing to wait for and the
        // run should end quickly.
        Assert.Equal(0, Run("--pid", int.MaxValue.ToString(), "--package", Zip("app.sh"), "--appdir", app, "--exe", "app.sh").Code);
        Assert.InRange(clock.Elapsed.TotalSeconds, 0, 10);
    }

    [Fact]
    public void RelaunchesOnlyWhenAsked()
    {
        string app = NewDir(), ran = Script(app);

        // Zip("a.txt") leaves the copied app.sh in place, so the update succeeds; without
        // --relaunch no started.txt appears.
        Run("--package", Zip("a.txt"), "--appdir", app, "--exe", "app.sh");
        Thread.Sleep(1000);
        Assert.False(File.Exists(ran));

        Assert.Equal(0, Run("--package", Zip("a.txt"), "--appdir", app, "--exe", "app.sh", "--relaunch").Code);
        Thread.Sleep(1000);
        Assert.Equal("args: --post-update | folder: " + app + "\n", File.ReadAllText(ran));
    }
}
