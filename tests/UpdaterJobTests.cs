/*
 * Runs the built assist-updater as a child process against throwaway install roots and checks the
 * files, state files, receipt and log it leaves behind. Plan builds each scenario on disk: an old
 * root, a staged new version and a state folder. It also returns the plan that Run writes as JSON
 * and hands to the updater. Updater starts the binary with a per-test HOME and fault-injection
 * variable and requires exit code 0. Because the receipt and the app restarts come later, Receipt
 * and Starts poll for them before the assertions read anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each job of the bundled assist-updater, started as the README starts it, on install roots made
// here, with the app stand-in (stubs/app/app.sh) as the program it restarts.
public class UpdaterJobTests
{
    /// <summary>
    /// The Mono registry lives under HOME, and Updater points HOME at d/home, so each test reads
    /// its own run-once values file here.
    /// </summary>
    static string RunOnceFile(string d) { return d + "/home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/runonce/values.xml"; }

    static void Put(string path, string text) { Sandbox.Put(path, text); }

    // The app stand-in, tagged so the old program can be told from the new one.
    static void App(string path, string tag)
    {
        // Appends a "# tag" line to the stub script and marks it executable. AssertOldFilesBack
        // and the success test tell old from new by the file's last line.
        Sandbox.Put(path, File.ReadAllText(Path.Combine(Sandbox.Build, "../stubs/app/app.sh")) + "# " + tag + "\n", "+x");
    }

    // Ops: App.exe and a new file (the coupled group), app.asar replaced, core.dll deleted.
    static Dictionary<string, object> Plan(string d, bool shell, bool boots = true)
    {
        // r is the install root, s the staged new files, b the backup folder and st the updater's
        // state folder. Each op's dst and backup share the same relative path under r and b.
        string r = d + "/root", s = d + "/stage", b = d + "/bak", st = d + "/state";
        App(r + "/App.exe", "old");
        Put(r + "/resources/app.asar", "old asar");
        Put(r + "/resources/core.dll", "old core");
        App(s + "/App.exe", "new");
        Put(s + "/new.dll", "new dll");
        Put(s + "/app.asar", "new asar!");
        Put(st + "/pending.json", "pending");
        Directory.CreateDirectory(st + "/recover");
        // A null src makes a delete op with a null size. The sizes match the staged contents: "new
        // dll" is 7 bytes and "new asar!" is 9.
        Func<string, string, long?, bool, string, Dictionary<string, object>> op = (src, dst, size, hadOld, group) =>
            new Dictionary<string, object> { { "src", src }, { "dst", r + dst }, { "backup", b + dst }, { "size", size }, { "hadOld", hadOld }, { "group", group } };
        // Four ops: App.exe and new.dll share the "coupled" group, app.asar is replaced and
        // core.dll is deleted. The pid comes from Sandbox.DeadPid, so the updater is given a
        // process to wait on that is already gone.
        Dictionary<string, object> plan = new Dictionary<string, object> {
            { "pid", Sandbox.DeadPid() }, { "exePath", r + "/App.exe" }, { "applyId", "apply-7" },
            { "relaunchArgs", boots ? new[] { "--boot-ok", st + "/boot-ok.json", "apply-7", "fp-new" } : new[] { "--no-boot" } },
            { "ops", new[] { op(s + "/App.exe", "/App.exe", new FileInfo(s + "/App.exe").Length, true, "coupled"),
                             op(s + "/new.dll", "/resources/new.dll", 7, false, "coupled"),
                             op(s + "/app.asar", "/resources/app.asar", 9, true, null),
                             op(null, "/resources/core.dll", null, true, null) } },
            { "receiptPath", st + "/receipt.json" }, { "lockPath", st + "/apply.lock" },
            { "commitManifest", new Dictionary<string, object> { { "from", st + "/pending.json" }, { "to", st + "/committed.json" } } } };
        // Only shell plans get this section. The shell tests read its outcome from the receipt's
        // "shell" entry, and the run-once name is what they look for in the registry file.
        if (shell)
            plan["shell"] = new Dictionary<string, object> {
                { "installRoot", r }, { "journalPath", st + "/shell-journal.json" }, { "bootOkPath", st + "/boot-ok.json" },
                { "recoverExe", st + "/recover/assist-updater" }, { "runOnceName", "AssistShellRecover" }, { "bootWatchSeconds", 10 },
                { "fromFp", "fp-old" }, { "targetFp", "fp-new" } };
        return plan;
    }

    // Starts the updater as the README does; returns its pid once it has exited with 0.
    static int Updater(string d, string fault, params string[] args)
    {
        // A null fault becomes an empty ASSIST_SHELL_FAULT_INJECTION value, so the variable is
        // always set.
        Dictionary<string, string> env = new Dictionary<string, string> {
            { "MONO_CONFIG", Path.Combine(Sandbox.Build, "assist-updater.mono-config") }, { "HOME", d + "/home" },
            { "ASSIST_SHELL_FAULT_INJECTION", fault ?? "" } };
        using (Process p = Sandbox.Start(Path.Combine(Sandbox.Build, "assist-updater"), args, d, env))
        {
            // Draining stdout before waiting keeps the child from blocking on a full pipe. The
            // returned pid is that of the process started here, which the success test compares
            // against the log.
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(20000));
            Assert.Equal(0, p.ExitCode);
            return p.Id;
        }
    }

    /// <summary>
    /// Always writes the plan to d/plan.json, which is also the path the recover test passes again.
    /// </summary>
    static int Run(string d, Dictionary<string, object> plan, string fault = null)
    {
        Sandbox.WriteJson(d + "/plan.json", plan);
        return Updater(d, fault, d + "/plan.json");
    }

    // The app's starts, once there are that many.
    static string[] Starts(string d, int count)
    {
        string file = d + "/root/app.starts";
        Assert.True(Sandbox.WaitFor(() => File.Exists(file) && File.ReadAllLines(file).Length >= count, 30), "app not started " + count + " time(s)");
        return File.ReadAllLines(file);
    }

    static Dictionary<string, object> Receipt(string d)
    {
        // The receipt can appear after the started process has exited, so it is polled for rather
        // than read once.
        Assert.True(Sandbox.WaitFor(() => Sandbox.ReadJson(d + "/state/receipt.json") != null, 30), "no receipt");
        return Sandbox.ReadJson(d + "/state/receipt.json");
    }

    static void AssertOldFilesBack(string d)
    {
        // Checks the state a rollback or refusal must restore: old App.exe, old asar and core.dll
        // back, and no new.dll left in the root.
        Assert.EndsWith("# old\n", File.ReadAllText(d + "/root/App.exe"));
        Assert.Equal("old asar", File.ReadAllText(d + "/root/resources/app.asar"));
        Assert.Equal("old core", File.ReadAllText(d + "/root/resources/core.dll"));
        Assert.False(File.Exists(d + "/root/resources/new.dll"));
    }

    [Fact]
    public void UpdateReplacesTheFilesInAStageTwoCopyAndRestartsTheApp()
    {
        string d = Sandbox.NewDir();
        // stage1 is the pid of the process this test launched.
        int stage1 = Run(d, Plan(d, false));
        Assert.Equal("--boot-ok " + d + "/state/boot-ok.json apply-7 fp-new", Starts(d, 1)[0]);
        Dictionary<string, object> receipt = Receipt(d);
        // All 4 ops are counted in total and in verified.
        Assert.Equal(new object[] { true, 4, 4 }, new[] { receipt["ok"], receipt["total"], receipt["verified"] });
        Assert.EndsWith("# new\n", File.ReadAllText(d + "/root/App.exe"));
        Assert.Equal("new asar!", File.ReadAllText(d + "/root/resources/app.asar"));
        Assert.Equal("new dll", File.ReadAllText(d + "/root/resources/new.dll"));
        Assert.False(File.Exists(d + "/root/resources/core.dll"));
        // The deleted core.dll is kept in the backup folder rather than discarded.
        Assert.Equal("old core", File.ReadAllText(d + "/bak/resources/core.dll"));
        // On commit the pending manifest is moved to committed.json, and both the manifest and the
        // lock are gone afterwards.
        Assert.Equal("pending", File.ReadAllText(d + "/state/committed.json"));
        Assert.False(File.Exists(d + "/state/pending.json") || File.Exists(d + "/state/apply.lock"));
        string log = File.ReadAllText(d + "/relauncher.log");
        Assert.Contains("stage2=False", log);
        Assert.Contains("stage2=True", log);
        // The log must hold both a stage2=False and a stage2=True line. The pid logged beside the
        // stage1 marker must differ from the pid this test started.
        Assert.NotEqual(stage1.ToString(), Regex.Match(log, @"pid=(\d+)，stage1").Groups[1].Value);
    }

    [Fact]
    public void UpdateRollsBackOnAMissingSourceOrAFailedCheck()
    {
        string d = Sandbox.NewDir();
        Dictionary<string, object> plan = Plan(d, false, false);
        // new.dll is in the coupled group. Removing its source must fail the run with reason
        // src-missing before any op is verified.
        File.Delete(d + "/stage/new.dll");
        Run(d, plan);
        Dictionary<string, object> receipt = Receipt(d);
        Assert.Equal(new object[] { false, 0, "src-missing" }, new[] { receipt["ok"], receipt["verified"], ((Dictionary<string, object>)((IList)receipt["failures"])[0])["reason"] });
        AssertOldFilesBack(d);
        // The stage keeps App.exe and no backup folder exists, which shows nothing was moved
        // before the missing source was found.
        Assert.True(File.Exists(d + "/stage/App.exe") && !Directory.Exists(d + "/bak"), "files touched");
        Assert.False(File.Exists(d + "/state/pending.json") || File.Exists(d + "/state/committed.json"));
        Assert.Equal("--no-boot", Starts(d, 1)[0]);

        d = Sandbox.NewDir();
        plan = Plan(d, false, false);
        ((Dictionary<string, object>[])plan["ops"])[2]["size"] = 99;
        Run(d, plan);
        receipt = Receipt(d);
        Assert.Equal(new object[] { false, true, "size-mismatch" }, new[] { receipt["ok"], receipt["rolledBack"], ((Dictionary<string, object>)((IList)receipt["failures"])[0])["reason"] });
        AssertOldFilesBack(d);
        Assert.False(File.Exists(d + "/state/pending.json") || File.Exists(d + "/state/committed.json"));
        Starts(d, 1);
    }

    [Fact]
    public void ShellTransactionCommitsOnceTheNewShellBoots()
    {
        string d = Sandbox.NewDir();
        Run(d, Plan(d, true));
        Dictionary<string, object> shell = (Dictionary<string, object>)Receipt(d)["shell"];
        // An empty reason, with applied and bootVerified both true, is the success shape of the
        // shell entry.
        Assert.Equal(new object[] { true, true, "" }, new[] { shell["applied"], shell["bootVerified"], shell["reason"] });
        Assert.Equal("pending", File.ReadAllText(d + "/state/committed.json"));
        Assert.False(File.Exists(d + "/state/shell-journal.json") || File.Exists(d + "/state/apply.lock"));
        // A commit must remove both the journal and the run-once recovery entry.
        Assert.DoesNotContain("AssistShellRecover", File.ReadAllText(RunOnceFile(d)));
        // The updater must have copied itself to recoverExe. The size threshold tells a real copy
        // from an empty or stub file.
        Assert.True(new FileInfo(d + "/state/recover/assist-updater").Length > 1000000, "no recovery copy");
        string log = File.ReadAllText(d + "/relauncher.log");
        // IndexOf > 0 requires coupled-done to be present. It must also come before the log marker
        // of the move to the applied phase.
        Assert.True(log.IndexOf("coupled-done") > 0 && log.IndexOf("coupled-done") < log.IndexOf("推进到 applied"), log);
        Assert.EndsWith("# new\n", File.ReadAllText(d + "/root/App.exe"));
    }

    [Fact]
    public void ShellThatExitsWithoutBootingIsRolledBack()
    {
        string d = Sandbox.NewDir();
        // boots=false relaunches with --no-boot, and the receipt must then carry
        // shell-boot-failed.
        Run(d, Plan(d, true, false));
        Dictionary<string, object> receipt = Receipt(d), shell = (Dictionary<string, object>)receipt["shell"];
        Assert.Equal(new object[] { true, "shell-boot-failed", false }, new[] { receipt["rolledBack"], shell["reason"], shell["bootVerified"] });
        // Exactly two app starts must be recorded by the time the file is read.
        Assert.Equal(2, Starts(d, 2).Length);
        AssertOldFilesBack(d);
        Assert.False(File.Exists(d + "/state/pending.json") || File.Exists(d + "/state/committed.json") || File.Exists(d + "/state/shell-journal.json"));
    }

    [Fact]
    public void ShellGivesUpWhileTheInstallRootIsBusy()
    {
        string d = Sandbox.NewDir();
        Dictionary<string, object> plan = Plan(d, true);
        ((Dictionary<string, object>)plan["shell"])["processWaitSeconds"] = 1;
        // A copy of sh placed in the root gives a process whose executable lives under the install
        // root.
        File.Copy("/bin/sh", d + "/root/helper.exe");
        // The trailing ":" keeps sh from exec-replacing itself with sleep, so the running image
        // stays helper.exe for the whole wait.
        Process helper = Sandbox.Start(d + "/root/helper.exe", new[] { "-c", "sleep 30; :" });
        Dictionary<string, object> receipt;
        // Stage 2 looks at the install root after stage 1 has exited, so the helper runs until the receipt.
        try { Run(d, plan); receipt = Receipt(d); }
        finally { Sandbox.Kill(helper); }
        Dictionary<string, object> shell = (Dictionary<string, object>)receipt["shell"];
        // A busy root must stop the shell transaction before it applies anything, leaving ok and
        // applied false.
        Assert.Equal(new object[] { false, "install-root-busy", false }, new[] { receipt["ok"], shell["reason"], shell["applied"] });
        AssertOldFilesBack(d);
        Assert.True(File.Exists(d + "/stage/App.exe") && !Directory.Exists(d + "/bak"), "files touched");
        Assert.False(File.Exists(d + "/state/pending.json") || File.Exists(d + "/state/committed.json"));
        Starts(d, 1);
    }

    [Fact]
    public void RecoverPutsBackAnUpdateKilledMidway()
    {
        string d = Sandbox.NewDir();
        Dictionary<string, object> plan = Plan(d, true);
        // The same spec goes in the plan and in the environment. The updater is made to kill
        // itself during the op phase.
        plan["faultInjection"] = new Dictionary<string, object> { { "point", "op" }, { "arg", "2" }, { "action", "kill" }, { "spec", "op:2:kill" } };
        Run(d, plan, "op:2:kill");
        // Waits for the log marker written just before the self-kill.
        Assert.True(Sandbox.WaitFor(() => File.ReadAllText(d + "/relauncher.log").Contains("op:2:kill：结束自身"), 20));
        // Recovery takes over only from an updater that is gone; a killed one lingers until reaped.
        object killed = Sandbox.ReadJson(d + "/state/apply.lock")["pid"];
        // The lock file names the killed updater. Recovery is started only once that pid no longer
        // has a /proc entry.
        Assert.True(Sandbox.WaitFor(() => !Directory.Exists("/proc/" + killed), 30));
        // Before recovery the root is half-updated: new.dll is in place, the journal says started,
        // the run-once entry is registered and no receipt exists.
        Assert.True(File.Exists(d + "/root/resources/new.dll"));
        Assert.Equal("started", Sandbox.ReadJson(d + "/state/shell-journal.json")["phase"]);
        Assert.Contains("AssistShellRecover", File.ReadAllText(RunOnceFile(d)));
        Assert.False(File.Exists(d + "/state/receipt.json"));

        // Recovery reuses the same plan file. It must restore the old files, clear the journal,
        // lock, pending manifest and run-once entry, and start the app once.
        Updater(d, null, "--recover", d + "/plan.json");
        Assert.Equal("recovered", ((Dictionary<string, object>)Receipt(d)["shell"])["reason"]);
        AssertOldFilesBack(d);
        Assert.False(File.Exists(d + "/state/shell-journal.json") || File.Exists(d + "/state/apply.lock") || File.Exists(d + "/state/pending.json"));
        Assert.DoesNotContain("AssistShellRecover", File.ReadAllText(RunOnceFile(d)));
        Starts(d, 1);
    }

    [Fact]
    public void SpawnProbeExitsZero()
    {
        // Passes only if the probe flag makes the binary exit with 0 within the time Updater
        // allows.
        Updater(Sandbox.NewDir(), null, "--assist-spawn-probe");
    }
}
