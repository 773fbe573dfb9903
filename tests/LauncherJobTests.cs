/*
 * Drives the built launcher through its stage, migrate, migrate-swap, migrate-cleanup and gc jobs,
 * and checks the exit code for unrecognized command lines. Each test builds a root in a fresh
 * temporary directory, writes a plan with Run, and reads the single JSON result line together with
 * the files left on disk. Hard links show as equal inode numbers from stat, and permissions as
 * stat's octal mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

// Each job of assist-launcher.exe, started as the README starts it, on roots made here. Plans carry
// paths written with \, as the code builds them.
public class LauncherJobTests
{
    /// <summary>
    /// Only values written into plans go through this; paths the tests open themselves or pass as
    /// arguments keep /.
    /// </summary>
    static string W(string path) { return path.Replace('/', '\\'); }

    static void Put(string path, string text, bool readOnly = false) { Sandbox.Put(path, text, readOnly ? "a-w" : null); }

    // stat's format (%i inode, %a mode) for a path.
    static string Stat(string format, string path) { return Sandbox.Output("stat", "-c" + format, path); }

    /// <summary>
    /// Builds one files entry holding the target rel, the source path in \ form, the byte size and
    /// the lowercase hex SHA-256. BitConverter writes bytes as "AB-01", which becomes "ab01".
    /// </summary>
    static Dictionary<string, object> Entry(string rel, string src)
    {
        using (SHA256 sha = SHA256.Create())
            return new Dictionary<string, object> { { "rel", rel }, { "src", W(src) }, { "size", new FileInfo(src).Length },
                { "sha256", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(src))).Replace("-", "").ToLowerInvariant() } };
    }

    /// <summary>
    /// APPDATA under d is where the launcher leaves trial.json, which TrialFile later finds. A
    /// fault spec, when given, travels in ASSIST_SXS_FAULT_INJECTION.
    /// </summary>
    static Dictionary<string, string> Env(string d, string fault = null)
    {
        Dictionary<string, string> env = new Dictionary<string, string> { { "APPDATA", Path.Combine(d, "appdata") } };
        if (fault != null) env["ASSIST_SXS_FAULT_INJECTION"] = fault;
        return env;
    }

    // Root on 1.0 (with an old 0.9 and a launcher as App.exe) and a plan for 1.1: lib/a.dll carried,
    // data/state.db mutable, res/x.txt deleted, *.pyc dropped, App.exe, lib/new.dll and a newer
    // launcher shipped.
    static Dictionary<string, object> StageRoot(string d)
    {
        // The root's own App.exe is a copy of the built launcher, so the stage can later replace
        // it with the shipped one.
        string r = d + "/r", v = r + "/versions/1.0";
        Directory.CreateDirectory(v);
        File.Copy(Path.Combine(Sandbox.Build, "assist-launcher.exe"), r + "/App.exe");
        Put(v + "/App.exe", "app 1.0", true);
        Put(v + "/lib/a.dll", "a dll", true);
        Put(v + "/data/state.db", "user state");
        Put(v + "/res/x.txt", "deleted");
        Put(v + "/cache/m.pyc", "dropped");
        Put(r + "/versions/0.9/App.exe", "app 0.9");
        Put(r + "/current.json", "{\"schema\":1,\"current\":\"1.0\",\"previous\":\"0.9\",\"exe\":\"App.exe\"}");
        Put(d + "/new/App.exe", "app 1.1");
        Put(d + "/new/lib/new.dll", "new dll");
        File.Copy(Path.Combine(Sandbox.Build, "assist-launcher.exe"), d + "/new/launcher.exe");
        // Appending bytes makes the shipped launcher differ from the root copy, so a byte
        // comparison can show which one ends up at r/App.exe.
        File.AppendAllText(d + "/new/launcher.exe", "newer");
        // lib/a.dll appears in no list, and the stage test expects it to be carried over from 1.0.
        // Only App.exe, lib/new.dll and the launcher have sources and hashes.
        return new Dictionary<string, object> {
            { "schema", 1 }, { "root", W(r) }, { "from", "1.0" }, { "to", "1.1" }, { "exe", "App.exe" },
            { "resultFile", W(d + "/state/result.json") }, { "stateDir", W(d + "/state") },
            { "files", new[] { Entry("App.exe", d + "/new/App.exe"), Entry("lib/new.dll", d + "/new/lib/new.dll"),
                               Entry("resources/assets/launcher/assist-launcher.exe", d + "/new/launcher.exe") } },
            { "deletions", new[] { "res/x.txt" } }, { "mutable", new[] { "data/state.db" } }, { "drop", new[] { "**/*.pyc" } } };
    }

    static Dictionary<string, object> Run(string d, string mode, Dictionary<string, object> plan, IDictionary<string, string> env = null, params string[] extra)
    {
        // The plan is written to d as <mode>-plan.json, and its path follows --sxs-<mode> as the
        // second argument. A null result means the launcher printed no line, as happens when it is
        // killed.
        string file = Path.Combine(d, mode + "-plan.json");
        Sandbox.WriteJson(file, plan);
        return Sandbox.Launcher(env ?? Env(d), new[] { "--sxs-" + mode, file }.Concat(extra).ToArray());
    }

    /// <summary>
    /// Ordinal order puts dot-prefixed names such as .stage.lock ahead of digit names, because '.'
    /// sorts below '0'.
    /// </summary>
    static string[] Names(string dir) { return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray(); }

    [Fact]
    public void StageBuildsTheNewVersionAndCommitsIt()
    {
        string d = Sandbox.NewDir(), r = d + "/r", v0 = r + "/versions/1.0", v1 = r + "/versions/1.1";
        Dictionary<string, object> res = Run(d, "stage", StageRoot(d));
        Assert.Equal(true, res["ok"]);
        // Equal inodes mean the carried lib/a.dll is a hard link to the 1.0 file rather than a
        // copy.
        Assert.Equal(Stat("%i", v0 + "/lib/a.dll"), Stat("%i", v1 + "/lib/a.dll"));
        // The mutable state.db gets its own inode, so writes in 1.1 cannot reach 1.0. Its contents
        // still come along, and it stays writable (644) while lib/new.dll is 444.
        Assert.NotEqual(Stat("%i", v0 + "/data/state.db"), Stat("%i", v1 + "/data/state.db"));
        Assert.Equal("user state", File.ReadAllText(v1 + "/data/state.db"));
        Assert.Equal("644", Stat("%a", v1 + "/data/state.db"));
        Assert.Equal("444", Stat("%a", v1 + "/lib/new.dll"));
        Assert.Equal("app 1.1", File.ReadAllText(v1 + "/App.exe"));
        Assert.False(File.Exists(v1 + "/res/x.txt") || File.Exists(v1 + "/cache/m.pyc"));
        Assert.Equal("1.1", Sandbox.ReadJson(v1 + "/.sxs-ok.json")["version"]);
        Dictionary<string, object> ptr = Sandbox.ReadJson(r + "/current.json"), trial = Sandbox.ReadJson(d + "/state/trial.json");
        // Committing moves 1.0 to previous and starts a trial for 1.1 with zero attempts.
        Assert.Equal(new object[] { "1.1", "1.0" }, new[] { ptr["current"], ptr["previous"] });
        Assert.Equal(new object[] { "1.1", 0 }, new[] { trial["version"], trial["attempts"] });
        Assert.Equal(new[] { "1.0", "1.1" }, Names(r + "/versions"));
        Assert.Equal(true, res["launcherUpdated"]);
        Assert.Equal(File.ReadAllBytes(d + "/new/launcher.exe"), File.ReadAllBytes(r + "/App.exe"));
        // Both sides are re-serialized, so the result file must carry the same fields and values
        // as the printed line.
        Assert.Equal(Sandbox.Json.Serialize(res), Sandbox.Json.Serialize(Sandbox.ReadJson(d + "/state/result.json")));
    }

    [Fact]
    public void StageRefusesBadHashStalePlanLiveLockAndNoSpace()
    {
        // Each action breaks one precondition on a fresh root, and its key is the reason the stage
        // must report.
        Dictionary<string, Action<string, Dictionary<string, object>>> cases = new Dictionary<string, Action<string, Dictionary<string, object>>> {
            { "verify-failed", (d, plan) => ((Dictionary<string, object>[])plan["files"])[1]["sha256"] = new string('0', 64) },
            { "stale-plan", (d, plan) => Put(d + "/r/current.json", "{\"schema\":1,\"current\":\"0.9\",\"exe\":\"App.exe\"}") },
            { "locked", (d, plan) => Put(d + "/r/versions/.stage.lock", "{\"pid\":" + Process.GetCurrentProcess().Id + ",\"startTicks\":0}") },
            { "no-space", (d, plan) => plan["faultInjection"] = new Dictionary<string, object> { { "spec", "stage.free-bytes:set:0" } } },
        };
        foreach (KeyValuePair<string, Action<string, Dictionary<string, object>>> c in cases)
        {
            string d = Sandbox.NewDir();
            Dictionary<string, object> plan = StageRoot(d);
            c.Value(d, plan);
            string pointer = File.ReadAllText(d + "/r/current.json");
            // Every case runs with the free-bytes fault in the environment, but only the no-space
            // case also names it in the plan and expects no-space.
            Dictionary<string, object> res = Run(d, "stage", plan, Env(d, "stage.free-bytes:set:0"));
            Assert.Equal(new object[] { false, c.Key }, new[] { res["ok"], res["reason"] });
            // A refused stage leaves current.json unchanged byte for byte, with neither a
            // .staging- directory nor 1.1 left behind.
            Assert.Equal(pointer, File.ReadAllText(d + "/r/current.json"));
            Assert.DoesNotContain(Names(d + "/r/versions"), n => n.StartsWith(".staging-") || n == "1.1");
        }
    }

    // The version ships a brain tree; the fixed directory holds the user's state and a carried item.
    static Dictionary<string, object> BrainRoot(string d)
    {
        // The fixed directory sits outside versions at r/resources/assets/python/main, and the 1.0
        // version holds its own copy of that tree.
        Dictionary<string, object> plan = StageRoot(d);
        string v = d + "/r/versions/1.0/resources/assets/python/main", fixedDir = d + "/r/resources/assets/python/main";
        Put(v + "/brain.exe", "brain 1.0", true);
        Put(v + "/lib/x.py", "x = 1", true);
        Put(v + "/config/user.json", "shipped");
        Put(fixedDir + "/brain.exe", "brain 1.0", true);
        // The fixed directory's user.json differs from the shipped one, so a relink that keeps the
        // user's file can be told apart.
        Put(fixedDir + "/config/user.json", "user edits");
        Put(fixedDir + "/models/custom.bin", "custom");
        Put(d + "/new/brain.exe", "brain 1.1");
        plan["files"] = ((Dictionary<string, object>[])plan["files"]).Concat(new[] { Entry("resources/assets/python/main/brain.exe", d + "/new/brain.exe") }).ToArray();
        plan["mutable"] = new[] { "data/state.db", "resources/assets/python/main/config/user.json" };
        // brainFixedDir names the brain exe and, relative to the fixed directory, which files are
        // mutable and which are carried.
        plan["brainFixedDir"] = new Dictionary<string, object> { { "exe", "brain.exe" }, { "mutable", new[] { "config/user.json" } }, { "carry", new[] { "models/custom.bin" } } };
        return plan;
    }

    static void AssertRelinked(string d)
    {
        string fixedDir = d + "/r/resources/assets/python/main", v = d + "/r/versions/1.1/resources/assets/python/main";
        Assert.Equal("1.1", Sandbox.ReadJson(fixedDir + ".link.json")["version"]);
        // Shipped files in the fixed directory become hard links into versions/1.1, both the new
        // brain.exe and the unchanged lib/x.py.
        Assert.Equal(Stat("%i", v + "/brain.exe"), Stat("%i", fixedDir + "/brain.exe"));
        Assert.Equal(Stat("%i", v + "/lib/x.py"), Stat("%i", fixedDir + "/lib/x.py"));
        Assert.NotEqual(Stat("%i", v + "/config/user.json"), Stat("%i", fixedDir + "/config/user.json"));
        Assert.Equal("user edits", File.ReadAllText(fixedDir + "/config/user.json"));
        Assert.Equal("644", Stat("%a", fixedDir + "/config/user.json"));
        Assert.Equal("custom", File.ReadAllText(fixedDir + "/models/custom.bin"));
        Assert.Equal(new[] { "main", "main.link.json" }, Names(d + "/r/resources/assets/python"));
    }

    [Fact]
    public void StageRelinksTheFixedBrainDirectory()
    {
        string d = Sandbox.NewDir();
        Dictionary<string, object> res = Run(d, "stage", BrainRoot(d));
        Assert.Equal("relinked", ((Dictionary<string, object>)res["brainFixedDir"])["reason"]);
        AssertRelinked(d);
    }

    [Fact]
    public void BusyFixedDirectoryIsSwappedByTheBackgroundCopyOnceReleased()
    {
        string d = Sandbox.NewDir(), python = d + "/r/resources/assets/python";
        Dictionary<string, object> plan = BrainRoot(d);
        // A sleep whose working directory is main/models keeps part of the fixed tree in use; the
        // pause gives it time to start.
        Process holder = Sandbox.Holder(python + "/main/models");
        Dictionary<string, object> brain;
        try
        {
            System.Threading.Thread.Sleep(300);
            brain = (Dictionary<string, object>)Run(d, "stage", plan)["brainFixedDir"];
            // The stage still reports, but it defers the brain swap and names the waiter it left
            // behind, whose pid also appears in main.pending.json.
            Assert.Equal(new object[] { "fixed-dir-busy", true }, new[] { brain["reason"], brain["deferred"] });
            Assert.Equal(brain["waiterPid"], Sandbox.ReadJson(python + "/main.pending.json")["waiterPid"]);
            // After a second with the holder still alive, the pending file must still exist,
            // because the waiter does not swap a busy directory.
            System.Threading.Thread.Sleep(1000);
            Assert.True(File.Exists(python + "/main.pending.json"), "swapped while held");
        }
        finally { Sandbox.Kill(holder); }
        // Once the holder is killed, the waiter has up to 20 seconds to swap and delete the
        // pending file.
        Assert.True(Sandbox.WaitFor(() => !File.Exists(python + "/main.pending.json"), 20));
        AssertRelinked(d);
    }

    [Fact]
    public void StateThatCannotBeCopiedLeavesTheFixedDirectoryAsItWas()
    {
        // The user's state is larger than the launcher may write (ulimit -f, in 512-byte blocks).
        string d = Sandbox.NewDir(), python = d + "/r/resources/assets/python", file = d + "/stage-plan.json", state = new string('s', 300000);
        Sandbox.WriteJson(file, BrainRoot(d));
        Put(python + "/main/config/user.json", state);
        // 256 blocks of 512 bytes cap writes at 131072 bytes, below the 300000-byte user.json, so
        // copying the state fails. trap '' XFSZ ignores the limit's signal across exec, so the
        // write fails instead of killing mono.
        string line = "trap '' XFSZ; ulimit -f 256; exec mono " + Path.Combine(Sandbox.Build, "assist-launcher.exe") + " --sxs-stage " + file;
        Dictionary<string, object> res;
        using (Process p = Sandbox.Start("sh", new[] { "-c", line }, null, Env(d)))
            res = Sandbox.Json.DeserializeObject(p.StandardOutput.ReadLine()) as Dictionary<string, object>;
        // A failed copy is reported as swap-failed, and the fixed directory keeps the user's state
        // with nothing added beside main.
        Assert.Equal("swap-failed", ((Dictionary<string, object>)res["brainFixedDir"])["reason"]);
        Assert.Equal(state, File.ReadAllText(python + "/main/config/user.json"));
        Assert.Equal(new[] { "main" }, Names(python));
    }

    // A plain install: App.exe and its files at the top, an uninstaller and an old file to clean up.
    static Dictionary<string, object> LegacyRoot(string d)
    {
        // Files entries give only rel, with no source or hash. launcherSrc points at the built
        // launcher that takes App.exe's place.
        string r = d + "/r";
        Put(r + "/App.exe", "legacy app");
        Put(r + "/lib/a.dll", "a dll");
        Put(r + "/data/state.db", "state v1");
        Put(r + "/resources/assets/python/main/brain.exe", "brain");
        Directory.CreateDirectory(r + "/resources/assets/launcher");
        File.Copy(Path.Combine(Sandbox.Build, "assist-launcher.exe"), r + "/resources/assets/launcher/assist-launcher.exe");
        Put(r + "/unins000.exe", "uninstaller");
        Put(r + "/old-readme.txt", "old");
        return new Dictionary<string, object> {
            { "schema", 1 }, { "root", W(r) }, { "version", "1.0" }, { "exe", "App.exe" }, { "resultFile", W(d + "/state/result.json") },
            { "launcherSrc", W(Path.Combine(Sandbox.Build, "assist-launcher.exe")) },
            { "files", new[] { "App.exe", "lib/a.dll", "data/state.db", "resources/assets/python/main/brain.exe", "resources/assets/launcher/assist-launcher.exe" }
                           .Select(rel => new Dictionary<string, object> { { "rel", rel } }).ToArray() },
            { "mutable", new[] { "data/state.db" } }, { "cleanup", new[] { "old-readme.txt" } } };
    }

    static void AssertSwapped(string r)
    {
        // The root App.exe becomes the built launcher, and the old app lives on as App.legacy.exe,
        // a hard link of versions/1.0/App.exe.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Sandbox.Build, "assist-launcher.exe")), File.ReadAllBytes(r + "/App.exe"));
        Assert.Equal("legacy app", File.ReadAllText(r + "/App.legacy.exe"));
        Assert.Equal(Stat("%i", r + "/App.legacy.exe"), Stat("%i", r + "/versions/1.0/App.exe"));
    }

    [Fact]
    public void MigrateMovesAPlainInstallToVersionsAndRetriesOnlyAFailedVersion()
    {
        string d = Sandbox.NewDir(), r = d + "/r";
        Dictionary<string, object> plan = LegacyRoot(d);
        Assert.Equal(true, Run(d, "migrate", plan)["ok"]);
        // As in a stage, the migrate hard-links lib/a.dll into versions/1.0 and copies the mutable
        // state.db.
        Assert.Equal(Stat("%i", r + "/lib/a.dll"), Stat("%i", r + "/versions/1.0/lib/a.dll"));
        Assert.NotEqual(Stat("%i", r + "/data/state.db"), Stat("%i", r + "/versions/1.0/data/state.db"));
        AssertSwapped(r);
        Dictionary<string, object> ptr = Sandbox.ReadJson(r + "/current.json"), journal = Sandbox.ReadJson(r + "/migrate-journal.json");
        Assert.Equal(new object[] { "1.0", "App.legacy.exe" }, new[] { ptr["current"], ptr["legacyExe"] });
        // The journal lists these top-level entries in this order; App.exe and unins000.exe are
        // not among them.
        Assert.Equal(new object[] { "lib", "data", "resources", "old-readme.txt" }, ((IEnumerable)journal["entries"]).Cast<object>().ToArray());

        Dictionary<string, object> again = Run(d, "migrate", plan);
        Assert.Equal(new object[] { true, null }, new[] { again["alreadyMigrated"], again.ContainsKey("retried") ? again["retried"] : null });
        // Marking 1.0 as failed and setting retryFailed makes the next run redo it and clear the
        // mark.
        ptr["failed"] = "1.0";
        Sandbox.WriteJson(r + "/current.json", ptr);
        plan["retryFailed"] = true;
        Assert.Equal(true, Run(d, "migrate", plan)["retried"]);
        Assert.Null(Sandbox.ReadJson(r + "/current.json")["failed"]);
    }

    [Fact]
    public void DeferredMigrateLeavesTheRootExeForMigrateSwap()
    {
        string d = Sandbox.NewDir(), r = d + "/r";
        Dictionary<string, object> plan = LegacyRoot(d);
        plan["deferSwap"] = true;
        Assert.Equal(true, Run(d, "migrate", plan)["deferred"]);
        Assert.Equal("legacy app", File.ReadAllText(r + "/App.exe"));
        Assert.False(File.Exists(r + "/App.legacy.exe"));
        // migrate-swap takes the root as its second argument and completes the same swap that a
        // direct migrate performs.
        Assert.Equal(true, Sandbox.Launcher(Env(d), "--sxs-migrate-swap", r)["swapped"]);
        AssertSwapped(r);
    }

    static string TrialFile(string d) { return Directory.GetFiles(d + "/appdata", "trial.json", SearchOption.AllDirectories).Single(); }

    [Fact]
    public void MigrateCleanupWaitsForConfirmationThenRemovesTheLegacyFiles()
    {
        string d = Sandbox.NewDir(), r = d + "/r";
        Run(d, "migrate", LegacyRoot(d));
        // Without a confirmed trial, the cleanup refuses and keeps the legacy exe.
        Dictionary<string, object> refused = Sandbox.Launcher(Env(d), "--sxs-migrate-cleanup", r);
        Assert.Equal(new object[] { false, "not-confirmed" }, new[] { refused["ok"], refused["reason"] });
        Assert.True(File.Exists(r + "/App.legacy.exe"));

        Put(TrialFile(d), "{\"version\":\"1.0\",\"attempts\":1,\"confirmed\":true,\"rolledBack\":null}");
        Sandbox.Output("chmod", "u+w", r + "/data/state.db");
        Put(r + "/data/state.db", "state v2");
        // A write time one minute ahead makes the root state.db newer than the version's copy, and
        // the cleanup brings its "state v2" text into versions/1.0.
        File.SetLastWriteTimeUtc(r + "/data/state.db", DateTime.UtcNow.AddMinutes(1));
        Dictionary<string, object> res = Sandbox.Launcher(Env(d), "--sxs-migrate-cleanup", r);
        Assert.Equal(new object[] { true, true }, new[] { res["ok"], res["done"] });
        // After cleanup, the root holds only App.exe, current.json, resources, the uninstaller and
        // versions.
        Assert.Equal(new[] { "App.exe", "current.json", "resources", "unins000.exe", "versions" }, Names(r));
        Assert.Equal(new[] { "main" }, Names(r + "/resources/assets/python"));
        Assert.Equal("state v2", File.ReadAllText(r + "/versions/1.0/data/state.db"));
        Assert.Null(Sandbox.ReadJson(r + "/current.json")["legacyExe"]);
    }

    [Fact]
    public void StageRunsMigrateCleanupWhenThePlanAsks()
    {
        string d = Sandbox.NewDir(), r = d + "/r";
        Run(d, "migrate", LegacyRoot(d));
        Put(TrialFile(d), "{\"version\":\"1.0\",\"attempts\":1,\"confirmed\":true,\"rolledBack\":null}");
        Put(d + "/new/App.exe", "app 1.1");
        Dictionary<string, object> res = Run(d, "stage", new Dictionary<string, object> {
            { "schema", 1 }, { "root", W(r) }, { "from", "1.0" }, { "to", "1.1" }, { "exe", "App.exe" }, { "resultFile", W(d + "/state/stage.json") },
            { "files", new[] { Entry("App.exe", d + "/new/App.exe") } }, { "mutable", new[] { "data/state.db" } }, { "migrateCleanup", true } });
        Assert.Equal("cleaned", ((Dictionary<string, object>)res["migrateCleanup"])["reason"]);
        Assert.False(File.Exists(r + "/App.legacy.exe") || File.Exists(r + "/migrate-journal.json"));
        Assert.Null(Sandbox.ReadJson(r + "/current.json")["legacyExe"]);
    }

    // 0.9 runs its App.exe (a copy of sh) meanwhile, so it stays as in use.
    [Fact]
    public void GcKeepsCurrentPreviousAndVersionsInUseAndRemovesLeftovers()
    {
        // The pointer keeps 1.2 and 1.1, while 1.0, .staging-1.3 and .probe-42 are leftovers under
        // versions.
        string d = Sandbox.NewDir(), r = d + "/r", python = r + "/resources/assets/python";
        foreach (string v in new[] { "1.0", "1.1", "1.2", ".staging-1.3" }) Put(r + "/versions/" + v + "/App.exe", v);
        Directory.CreateDirectory(r + "/versions/0.9");
        File.Copy("/bin/sh", r + "/versions/0.9/App.exe");
        Put(r + "/versions/.probe-42", "probe");
        Put(r + "/current.json", "{\"schema\":1,\"current\":\"1.2\",\"previous\":\"1.1\",\"exe\":\"App.exe\"}");
        foreach (string f in new[] { "App.exe", "current.json.tmp-7", "App.exe.new", "App.exe.new.tmp-8" }) Put(r + "/" + f, f);
        int dead = Sandbox.DeadPid(), live = Process.GetCurrentProcess().Id;
        // Side directories named for a dead pid are removed; the one named for this live test
        // process is kept.
        foreach (string leftover in new[] { "main.new-" + dead, "main.old-" + dead, "main.new-" + live }) Directory.CreateDirectory(python + "/" + leftover);
        Dictionary<string, object> res;
        // The trailing : stops sh from replacing itself with sleep, so the process keeps running
        // from App.exe.
        Process app = Sandbox.Start(r + "/versions/0.9/App.exe", new[] { "-c", "sleep 30; :" });
        try
        {
            System.Threading.Thread.Sleep(500);   // App.exe is running
            res = Sandbox.Launcher(Env(d), "--sxs-gc", r, "--result", d + "/gc.json");
        }
        finally { Sandbox.Kill(app); }
        // ok is true but done is false, because the gc finished yet could not remove 0.9, which is
        // listed as in use.
        Assert.Equal(new object[] { true, false }, new[] { res["ok"], res["done"] });
        Assert.Equal(new object[] { W(r) + @"\versions\0.9 (in use)" }, res["failed"]);
        Assert.Equal(Sandbox.Json.Serialize(res), File.ReadAllText(d + "/gc.json"));
        Assert.Equal(new object[] { "1.1", "1.2", "main.new-" + live }, ((IEnumerable)res["kept"]).Cast<object>().OrderBy(k => k.ToString(), StringComparer.Ordinal).ToArray());
        // Eight entries are removed: 1.0, .staging-1.3, .probe-42, the three root leftovers and
        // the two dead-pid directories.
        Assert.Equal(8, ((ICollection)res["removed"]).Count);
        Assert.Equal(new[] { "0.9", "1.1", "1.2" }, Names(r + "/versions"));
        Assert.Equal(new[] { "App.exe", "current.json", "resources", "versions" }, Names(r));
        Assert.Equal(new[] { "main.new-" + live }, Names(python));
    }

    [Fact]
    public void StageStopsWhenItsParentIsGone()
    {
        string d = Sandbox.NewDir();
        // A parent given as a dead pid with start ticks 0 makes the stage stop before committing
        // anything.
        Dictionary<string, object> res = Run(d, "stage", StageRoot(d), null, "--sxs-parent", Sandbox.DeadPid() + ":0");
        Assert.Equal("parent-gone", res["reason"]);
        Assert.Equal("1.0", Sandbox.ReadJson(d + "/r/current.json")["current"]);
        Assert.Equal(new[] { "0.9", "1.0" }, Names(d + "/r/versions"));
    }

    [Fact]
    public void StageKilledMidwayIsCompletedByTheNextRun()
    {
        string d = Sandbox.NewDir();
        Dictionary<string, object> plan = StageRoot(d);
        // The kill fault, named in both the plan and the environment, ends the launcher halfway
        // through linking, before it prints.
        plan["faultInjection"] = new Dictionary<string, object> { { "spec", "stage.linking-half:kill" } };
        Assert.Null(Run(d, "stage", plan, Env(d, "stage.linking-half:kill")));
        Assert.Equal(new[] { ".stage.lock", ".staging-1.1", "0.9", "1.0" }, Names(d + "/r/versions"));
        object killed = Sandbox.ReadJson(d + "/r/versions/.stage.lock")["pid"];
        // The lock's pid must vanish from /proc before the rerun, within 30 seconds.
        Assert.True(Sandbox.WaitFor(() => !Directory.Exists("/proc/" + killed), 30));
        // The rerun keeps the plan's fault entry but drops the environment variable. It finishes
        // the stage and clears the lock, the staging directory and 0.9.
        Assert.Equal(true, Run(d, "stage", plan)["ok"]);
        Assert.Equal(new[] { "1.0", "1.1" }, Names(d + "/r/versions"));
    }

    [Fact]
    public void UnknownCommandLinesExitWithTwo()
    {
        // With no arguments the count check fails; an unknown command falls through; and
        // brain-fixed-wait with one operand lacks its third argument.
        Assert.Equal(2, Sandbox.LauncherExitCode());
        Assert.Equal(2, Sandbox.LauncherExitCode("--sxs-unknown", "x"));
        Assert.Equal(2, Sandbox.LauncherExitCode("--sxs-brain-fixed-wait", "x"));
    }
}
