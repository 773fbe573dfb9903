/*
 * Builds and retires side-by-side version directories under an install root, driven either by a
 * JSON plan (RunPlan: stage a new version, or migrate a single-directory install into the
 * versioned layout) or by the root alone (RunRootTool: gc, the deferred migrate swap, or
 * post-migration cleanup). Every mode shares static state: the result and timing dictionaries, the
 * root and versions paths, and the lock on the versions directory. The usual order is to take the
 * lock and probe that the root is writable, re-launching an elevated copy of itself when it is
 * not. It then builds under a .staging- name, verifies, sets read-only bits, writes the OK marker,
 * renames into place and writes the pointer last. Each run ends by writing one JSON result to the
 * result file and to standard output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// 在安装根上建第二个版本、装上下一版的事，放在这里。
// 三个模式：stage 建新版本目录；migrate 建第一个版本目录，让版本二能走并排布局；gc 收陈旧目录。

public static class Tools {

// ---------------------------------------------------------------------------
// 其它模块用的公共件
// ---------------------------------------------------------------------------

static readonly Dictionary<string, object> result = new Dictionary<string, object>();
/// <summary>
/// Per-phase durations in milliseconds. Each phase restarts its stopwatch before the next, so every
/// value covers one phase only. WriteResult adds "total" and nests the whole map under
/// result["ms"].
/// </summary>
static readonly Dictionary<string, object> ms = new Dictionary<string, object>();
/// <summary>
/// Injection point name mapped to { action, argument }. InitFault fills it; FaultAt, FaultNum and
/// FaultOn only read it, so with no spec every injection point does nothing.
/// </summary>
static readonly Dictionary<string, string[]> faults = new Dictionary<string, string[]>();
/// <summary>
/// Paths relative to the install root that post-migration cleanup leaves in place, together with
/// everything beneath them. KeptByCleanup and HoldsKept compare them case-insensitively.
/// </summary>
static readonly string[] CleanupKeep = { @"resources\assets\python\main", @"resources\assets\python\main.link.json", @"resources\assets\python\main.pending.json" };
static readonly string CleanupKeepParent = @"resources\assets\python";
/// <summary>
/// Run-wide state set once by RunPlan or RunRootTool and read by every helper below, so one process
/// serves one run in one mode.
/// </summary>
static string mode, root, versions, resultFile, stateDir;
/// <summary>
/// relayed means the result came from an elevated copy and is passed on byte for byte instead of
/// being rebuilt from the result dictionary.
/// </summary>
static bool elevated, allowElevation, relayed;
/// <summary>
/// Set only after this process created the lock file, so ReleaseLock never deletes a lock that
/// belongs to another run.
/// </summary>
static bool lockHeld;
/// <summary>
/// cleanupDir is the half-built directory that RunPlan's finally block deletes on failure. It
/// points at staging while building, at the new version directory after the rename, and is null
/// once the pointer is written.
/// </summary>
static string lockFile, cleanupDir;
/// <summary>
/// Arguments replayed to the elevated copy, so that copy repeats the same mode on the same plan or
/// root.
/// </summary>
static string[] selfArgs;
static Stopwatch total;

// 测试用的故障注入，只认本进程环境变量里的描述，而且描述文本必须一致。
// 父进程把它透传给提权副本。
const string FaultEnv = "ASSIST_SXS_FAULT_INJECTION";
/// <summary>
/// The spec is comma-separated "point:action[:arg]" items. For example
/// "stage.after-build:kill,stage.free-bytes:set:0" gives faults["stage.after-build"] = { "kill", ""
/// } and faults["stage.free-bytes"] = { "set", "0" }. Items without a colon are ignored, and a
/// later item for the same point replaces an earlier one.
/// </summary>
static void InitFault(string spec) {
    if (string.IsNullOrEmpty(spec)) return;
    string mine = Environment.GetEnvironmentVariable(FaultEnv) ?? "";
    if (mine.Trim() != spec) { Common.Log("故障注入描述与本进程环境变量 " + FaultEnv + " 不符，忽略"); return; }
    foreach (string part in spec.Split(',')) {
        string[] kv = part.Trim().Split(':');
        if (kv.Length >= 2) faults[kv[0]] = new[] { kv[1], kv.Length > 2 ? kv[2] : "" };
    }
    Common.Log("⚠ 故障注入已启用（仅单测与演练）：" + spec);
    // "fs.delete-legacy:on" is the only switch that reaches into FileOps.
    FileOps.ForceLegacyDelete = FaultOn("fs.delete-legacy");
}
/// <summary>
/// "kill" ends the process at once, and the endless sleep keeps it from running on while
/// termination completes. "fail" throws a plain Exception, which the run reports as io-error. A
/// "sleep" argument that does not parse sleeps zero milliseconds.
/// </summary>
static void FaultAt(string point) {
    string[] f;
    if (!faults.TryGetValue(point, out f)) return;
    if (f[0] == "kill") { Common.Log("⚠ 故障注入：在 " + point + " 结束自己"); Process.GetCurrentProcess().Kill(); Thread.Sleep(-1); }
    if (f[0] == "fail") throw new Exception("fault injection at " + point);
    if (f[0] == "sleep") { int ms; int.TryParse(f[1], out ms); Common.Log("⚠ 故障注入：在 " + point + " 睡 " + ms + " 毫秒"); Thread.Sleep(ms); }
}

// 父进程一走，工具在下一个检查点停手。
static volatile bool parentGone;
/// <summary>
/// Spec is "pid" or "pid:startTicks". A missing, unparsable or non-positive pid turns watching off.
/// The background thread checks once a second and only raises the flag; the run stops at the next
/// CheckAbort, never in the middle of a step.
/// </summary>
static void WatchParent(string spec) {
    if (string.IsNullOrEmpty(spec)) return;
    string[] parts = spec.Split(':');
    int pid; long ticks = 0;
    if (!int.TryParse(parts[0], out pid) || pid <= 0) return;
    if (parts.Length > 1) long.TryParse(parts[1], out ticks);
    new Thread(() => {
        while (true) {
            if (!PidAlive(pid, ticks)) { parentGone = true; Common.Log("父进程 " + pid + " 已不在，到下一个检查点中止"); return; }
            Thread.Sleep(1000);
        }
    }) { IsBackground = true }.Start();
    Common.Log("看护父进程 " + pid);
}
/// <summary>
/// Called between steps and every 256 items in long loops. The ToolFail it throws goes through the
/// normal failure path, so half-built directories are still removed and the lock is released.
/// </summary>
static void CheckAbort() {
    if (parentGone) throw new ToolFail("parent-gone", "the process that started this run is gone");
}

/// <summary>
/// Only a "set" action with a numeric argument overrides the value. For example
/// "stage.free-bytes:set:0" makes CheckSpace see zero free bytes and fail with no-space.
/// </summary>
static long FaultNum(string point, long fallback) {
    string[] f; long v;
    return faults.TryGetValue(point, out f) && f[0] == "set" && long.TryParse(f[1], out v) ? v : fallback;
}
static bool FaultOn(string point) { string[] f; return faults.TryGetValue(point, out f) && f[0] == "on"; }

/// <summary>
/// A relayed result is read back from the file the elevated copy wrote. If that read fails,
/// standard output gets only the newline. Otherwise the dictionary is completed with total time and
/// the elevated flag, then serialized. A result file that cannot be written is only logged, because
/// standard output still carries the same bytes.
/// </summary>
static void WriteResult() {
    byte[] b;
    if (relayed) {
        // 提权副本已经把最终结果原样写到这里了，父进程转交它。
        try { b = FileOps.ReadAll(resultFile); } catch { b = new byte[0]; }
    } else {
        ms["total"] = total.ElapsedMilliseconds;
        result["elevated"] = elevated;
        result["ms"] = ms;
        b = Common.Bytes(result);
        if (!string.IsNullOrEmpty(resultFile)) {
            try { FileOps.MakeDirs(FileOps.Parent(resultFile)); FileOps.WriteAtomic(resultFile, b); }
            catch (Exception e) { Common.Log("结果文件写不进：" + e.Message); }
        }
        Common.Log("结束 " + mode + "：" + Common.Json.Serialize(result));
    }
    // 结果也写到标准输出。
    try {
        using (Stream so = Console.OpenStandardOutput()) { so.Write(b, 0, b.Length); so.WriteByte((byte)'\n'); }
    } catch { }
}

/// <summary>
/// Only records the failure. RunPlan and RunRootTool still go on to write the result.
/// </summary>
static void Fail(string reason, string detail) {
    result["ok"] = false; result["reason"] = reason; result["detail"] = detail;
}

/// <summary>
/// The start time guards against PID reuse: a process with the same id but a different start time
/// counts as gone. startTicks 0 skips that comparison. A missing process (ArgumentException) or an
/// exited one reads as gone, while any other error, such as denied access to StartTime, reads as
/// alive so a live holder is never taken over by mistake.
/// </summary>
static bool PidAlive(int pid, long startTicks) {
    try {
        using (Process p = Process.GetProcessById(pid)) {
            if (p.HasExited) return false;
            if (startTicks == 0) return true;
            try { return p.StartTime.ToUniversalTime().Ticks == startTicks; } catch { return true; }
        }
    } catch (ArgumentException) { return false; }
    catch (InvalidOperationException) { return false; }
    catch { return true; }
}

// 建名 + 互斥 + 持有者信息一次完成。动 versions 的几个模式不能并发。
// 返回 null 成功，否则是 reason。
static string AcquireLock(out string detail) {
    // Creating the file with create-new is the mutex: only one process can create it. The two
    // passes allow one takeover. The first pass may delete a stale lock, and the second then
    // creates a fresh one. If the second pass also collides, the result is "locked" with "lock
    // contended". Return values are null on success, or "not-writable", "io-error" or "locked".
    detail = null;
    lockFile = FileOps.Join(versions, Common.LockName);
    for (int attempt = 0; attempt < 2; attempt++) {
        Dictionary<string, object> info = new Dictionary<string, object>();
        // pid plus start time lets a competing run test this holder with PidAlive.
        using (Process me = Process.GetCurrentProcess()) { info["pid"] = me.Id; info["startTicks"] = me.StartTime.ToUniversalTime().Ticks; }
        info["mode"] = mode;
        int e = FileOps.Write(lockFile, Common.Bytes(info), true);   // createNew
        if (e == 0) { lockHeld = true; return null; }
        if (e == FileOps.ERR_ACCESS_DENIED) { detail = "cannot create " + lockFile; return "not-writable"; }
        // Besides the file-exists code, already-exists also means the lock is held.
        if (e != FileOps.ERR_FILE_EXISTS && e != FileOps.ERR_ALREADY_EXISTS) { detail = "lock: win32 " + e; return "io-error"; }
        Dictionary<string, object> held = Common.ReadJson(lockFile);
        int heldPid = (int)Common.Num(held, "pid", 0);
        // An unreadable lock younger than ten seconds is treated as being written. An older one
        // falls through and is taken over.
        if (held == null) {
            // 可能是另一方正在写：刚建的空文件。看一眼它有多新。
            try { if ((DateTime.UtcNow - DateTime.FromFileTimeUtc(FileOps.Mtime(lockFile))).TotalSeconds < 10) { detail = "lock is being written"; return "locked"; } }
            catch { }
        } else if (heldPid > 0 && PidAlive(heldPid, Common.Num(held, "startTicks", 0))) {
            detail = "held by pid " + heldPid; return "locked";
        }
        // Reached when the holder is dead, its pid was reused, the file has no positive pid, or
        // the file is old and unreadable.
        Common.Log("锁的持有者已不在（pid " + heldPid + "），接管");
        int d = FileOps.DeleteFile(lockFile);
        if (d == FileOps.ERR_ACCESS_DENIED) { detail = "cannot remove stale " + lockFile; return "not-writable"; }
    }
    detail = "lock contended"; return "locked";
}

/// <summary>
/// The flag is cleared before the delete, so calling this from both Elevate and a finally block
/// deletes the file once.
/// </summary>
static void ReleaseLock() {
    if (!lockHeld) return;
    lockHeld = false;
    FileOps.DeleteFile(lockFile);
}

// ---------------------------------------------------------------------------
// 提权
// ---------------------------------------------------------------------------

static void Elevate(string why) {
    // The elevated copy creates the same lock file. Left in place, it would name this live process
    // and the copy would report "locked".
    ReleaseLock();   // 锁在这个用户手里，提权副本自己能拿
    // An elevated copy never elevates again, so a root it still cannot write ends as not-writable
    // instead of a chain of prompts.
    if (!allowElevation || elevated) throw new ToolFail("not-writable", why);
    Common.Log("安装根不可写（" + why + "），请求提权");
    // 只会被请求提权的父进程自建结果文件：那样启动器自带工具静默运行时不需要写一个没人读的旁路文件。
    List<string> args = new List<string>();
    // Drops "--sxs-elevated" and "--sxs-parent <spec>" from the replayed arguments, because both
    // are appended again with this process's values. For example "--sxs-stage p.json --sxs-parent
    // 12:34" becomes "--sxs-stage p.json".
    for (int i = 0; i < selfArgs.Length; i++) {
        if (selfArgs[i] == "--sxs-elevated") continue;
        if (selfArgs[i] == "--sxs-parent") { i++; continue; }
        args.Add(selfArgs[i]);
    }
    bool mine = false;
    // Only RunRootTool can arrive here without a result file. The parent then names one in
    // stateDir after its own pid and passes it with --result.
    if (string.IsNullOrEmpty(resultFile)) {
        FileOps.MakeDirs(stateDir);
        resultFile = FileOps.Join(stateDir, "elevated-result-" + Process.GetCurrentProcess().Id + ".json");
        args.Add("--result"); args.Add(resultFile);
        mine = true;
    }
    // 不把遗留的旧文件当成本次结果。
    FileOps.DeleteFile(resultFile);
    int ec;
    try {
        ProcessStartInfo si = new ProcessStartInfo();
        si.FileName = Common.SelfPath();
        string parentArg; using (Process me = Process.GetCurrentProcess()) parentArg = me.Id + ":" + me.StartTime.ToUniversalTime().Ticks;
        si.Arguments = Common.QuoteAll(args) + " --sxs-elevated --sxs-parent " + parentArg;
        // The "runas" verb with shell execute asks for elevation. WaitForExit blocks until the
        // copy has finished its whole run.
        si.Verb = "runas"; si.UseShellExecute = true; si.WindowStyle = ProcessWindowStyle.Hidden;
        using (Process p = Process.Start(si)) { p.WaitForExit(); ec = p.ExitCode; }
    } catch (Win32Exception e) {
        throw new ToolFail(e.NativeErrorCode == 1223 ? "elevation-declined" : "elevation-failed",
            "win32 " + e.NativeErrorCode + " " + e.Message);
    }
    // The child's exit code is only reported in detail; success is judged by the result file
    // alone.
    if (!FileOps.IsFile(resultFile)) throw new ToolFail("elevation-failed", "elevated run left no result (exit " + ec + ")");
    Common.Log("提权副本已结束（退出码 " + ec + "），转交它的结果");
    relayed = true;                              // 不重建，直接转交
    // For a result file this process invented, the child's bytes are echoed to standard output now
    // and the file is deleted. "__relayed" then tells RunRootTool to return without writing a
    // second result. When the plan named the file, relayed stays true and RunPlan's final
    // WriteResult forwards it.
    if (mine) { WriteResult(); FileOps.DeleteFile(resultFile); resultFile = null; relayed = false; result["__relayed"] = true; }
}

// ---------------------------------------------------------------------------
// root 与路径
// ---------------------------------------------------------------------------

// 可写 ≠ 读权限：能建一个文件、改名、再删掉它才算可写。
static int ProbeRootWritable() {
    // The pid in the name keeps concurrent runs from probing with the same file. The return value
    // is a Win32 code, 0 on success, and callers elevate on access denied.
    string p = FileOps.Join(root, ".sxs-probe-" + Process.GetCurrentProcess().Id);
    string r = p + ".r";
    int e = FileOps.Write(p, new byte[] { 1 }, false);
    if (e != 0) return e;
    // The rename checks that entries can be renamed in the root, not only created, because the
    // later swaps rely on renames.
    e = FileOps.Move(p, r, FileOps.MOVE_REPLACE);
    // If the rename fails, the first name still exists and is removed before the error is
    // returned.
    if (e != 0) { FileOps.DeleteFile(p); return e; }
    FileOps.DeleteFile(r);
    return 0;
}

/// <summary>
/// Accepts forward or back slashes and returns the backslash form. It rejects anything that could
/// leave the base directory or name no file: a leading or trailing slash, any colon, empty, "." or
/// ".." segments, and wildcard or quote characters. For example "a/b/c.txt" becomes "a\b\c.txt",
/// while "a//b" and "../x" throw bad-plan.
/// </summary>
static string NormRel(string rel) {
    if (string.IsNullOrEmpty(rel)) throw new ToolFail("bad-plan", "empty rel");
    string r = rel.Replace('/', '\\');
    if (r.StartsWith("\\") || r.EndsWith("\\") || r.IndexOf(':') >= 0) throw new ToolFail("bad-plan", "bad rel: " + rel);
    foreach (string part in r.Split('\\')) {
        if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
            throw new ToolFail("bad-plan", "bad rel: " + rel);
    }
    return r;
}

static string Fwd(string rel) { return rel.Replace('\\', '/'); }

/// <summary>
/// Keys are lowercased to match PlanFile.key and the lowercased walk keys. A null, empty or
/// non-string entry fails the whole plan through NormRel.
/// </summary>
static HashSet<string> RelSet(Dictionary<string, object> plan, string key) {
    HashSet<string> s = new HashSet<string>();
    foreach (object o in Common.Arr(plan, key)) s.Add(NormRel(o as string).ToLowerInvariant());
    return s;
}

/// <summary>
/// Empty or non-string patterns are skipped. Callers match the patterns against forward-slash
/// paths.
/// </summary>
static List<Regex> Globs(Dictionary<string, object> plan, string key) {
    List<Regex> rs = new List<Regex>();
    foreach (object o in Common.Arr(plan, key)) {
        string g = o as string;
        if (!string.IsNullOrEmpty(g)) rs.Add(Common.Glob(g));
    }
    return rs;
}

static bool Dropped(List<Regex> drop, string fwdRel) {
    foreach (Regex r in drop) if (r.IsMatch(fwdRel)) return true;
    return false;
}

// 按计划读 rel 与 src。key 是 rel 的小写形式，用来比较。
class PlanFile { public string rel, src, sha256, key; public long size; }
/// <summary>
/// Duplicates are found case-insensitively, so "A/x.dll" and "a\X.DLL" together fail with bad-plan.
/// With needSrc (stage), every entry must name a source and a hash, and the source is resolved
/// against the current directory. Migrate passes false because its sources are the root's own
/// files.
/// </summary>
static List<PlanFile> PlanFiles(Dictionary<string, object> plan, bool needSrc) {
    List<PlanFile> list = new List<PlanFile>();
    HashSet<string> keys = new HashSet<string>();
    foreach (object o in Common.Arr(plan, "files")) {
        Dictionary<string, object> f = o as Dictionary<string, object>;
        if (f == null) throw new ToolFail("bad-plan", "files entry is not an object");
        PlanFile p = new PlanFile();
        p.rel = NormRel(Common.Str(f, "rel"));
        p.key = p.rel.ToLowerInvariant();
        if (!keys.Add(p.key)) throw new ToolFail("bad-plan", "duplicate rel: " + Fwd(p.rel));
        p.src = Common.Str(f, "src"); p.sha256 = Common.Str(f, "sha256");
        if (string.IsNullOrEmpty(p.sha256)) p.sha256 = null;
        p.size = Common.Num(f, "size", -1);
        if (needSrc && (string.IsNullOrEmpty(p.src) || p.sha256 == null)) throw new ToolFail("bad-plan", "files entry needs src and sha256: " + Fwd(p.rel));
        if (needSrc) p.src = Path.GetFullPath(p.src);
        list.Add(p);
    }
    return list;
}

// ---------------------------------------------------------------------------
// 建 / 校 / 只读
// ---------------------------------------------------------------------------

static void AddParents(string rel, Dictionary<string, string> dirs) {
    // Adds every ancestor of rel, nearest first, and stops at the first one already present,
    // because its ancestors went in with it. For example "a\b\c.txt" adds "a\b" and then "a". A
    // top-level file adds nothing.
    int i = rel.LastIndexOf('\\');
    while (i > 0) {
        string d = rel.Substring(0, i);
        string k = d.ToLowerInvariant();
        if (dirs.ContainsKey(k)) return;
        dirs[k] = d;
        i = d.LastIndexOf('\\');
    }
}

/// <summary>
/// Sorting by length puts every parent, being strictly shorter, before its children, so each
/// MakeDir finds its parent already there. For example "a" is created before "a\b", and equal
/// lengths fall back to ordinal order. The first failure throws FsError with the path.
/// </summary>
static void MakeTreeDirs(string baseDir, Dictionary<string, string> dirs) {
    int e = FileOps.MakeDir(baseDir);
    if (e != 0) throw new FsError("mkdir", baseDir, e);
    List<string> rels = new List<string>(dirs.Values);
    rels.Sort(delegate(string a, string b) { return a.Length != b.Length ? a.Length - b.Length : string.CompareOrdinal(a, b); });
    foreach (string rel in rels) {
        e = FileOps.MakeDir(FileOps.Join(baseDir, rel));
        if (e != 0) throw new FsError("mkdir", FileOps.Join(baseDir, rel), e);
    }
}

/// <summary>
/// Rounds up to whole clusters. With a 4096-byte cluster: 1000 becomes 4096, 4097 becomes 8192, and
/// 0 or a negative size becomes 0.
/// </summary>
static long RoundUp(long size, long cluster) { return size <= 0 ? 0 : (size + cluster - 1) / cluster * cluster; }

// NTFS 的 MFT 和索引在真正写满之前会多吃几 MB，而且一个 4KB 簇的磁盘上写 1KB 要吃 4KB。
// 预检得按簇算、按目录数留余量，只报“可用空间”是补不上这个缺口的。
const long SpaceReserve = 16L << 20;
const int MaxExePath = 259;   // MAX_PATH 减一
/// <summary>
/// need = dirCount × cluster + 16 MiB + each copy rounded to clusters. For example, with 4096-byte
/// clusters, 10 directories and copies of 1000 and 5000 bytes: 40960 + 16777216 + 4096 + 8192 =
/// 16830464. If free space cannot be read, the check is skipped rather than failed. point lets
/// injection replace the free-space figure.
/// </summary>
static void CheckSpace(string point, List<long> copySizes, int dirCount) {
    long freeB, cluster;
    if (!FileOps.DiskFree(versions, out freeB, out cluster)) { Common.Log("取不到剩余空间，跳过预检"); return; }
    freeB = FaultNum(point, freeB);
    long need = dirCount * cluster + SpaceReserve;
    foreach (long s in copySizes) need += RoundUp(s, cluster);
    Common.Log("空间预检：需要 " + need + "，可用 " + freeB + "，簇 " + cluster + "，复制 " + copySizes.Count + " 个文件，目录 " + dirCount);
    if (need > freeB) throw new ToolFail("no-space", "need=" + need + " free=" + freeB);
}

// 返回不符项（rel → reason），为空则通过。
// sameAs 非空时：没 sha256 的文件必须是 sameAs 里同名文件的硬链接，而不是拷贝。
// mutable 里的文件会被打开写，内容无从验证，那里存在即可。
static List<string> Verify(string baseDir, List<PlanFile> files) {
    return Verify(baseDir, files, null, null);
}
/// <summary>
/// Runs on up to four threads, or fewer when there are fewer cores. Each file stops at its first
/// problem, checked in order: missing, mutable skip, size, link identity, hash. Every file is still
/// checked, but only the first 20 problems are kept, under a lock on the shared list. Exceptions
/// become the reason text.
/// </summary>
static List<string> Verify(string baseDir, List<PlanFile> files, string sameAs, HashSet<string> mutable) {
    List<string> bad = new List<string>();
    ParallelOptions po = new ParallelOptions();
    po.MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount));
    Parallel.ForEach(files, po, delegate(PlanFile f) {
        string why = null;
        try {
            string p = FileOps.Join(baseDir, f.rel);
            bool isMutable = mutable != null && mutable.Contains(f.key);
            if (!FileOps.IsFile(p)) why = "missing";
            else if (isMutable && sameAs != null) { } // 静默跳过
            else if (f.size >= 0 && FileOps.Size(p) != f.size) why = "size";
            else if (f.sha256 == null && sameAs != null && !FileOps.SameFile(FileOps.Join(sameAs, f.rel), p)) why = "not-linked";
            else if (f.sha256 != null && !string.Equals(FileOps.Sha256(p), f.sha256, StringComparison.OrdinalIgnoreCase)) why = "sha256";
        } catch (Exception e) { why = e.Message; }
        if (why != null) { lock (bad) { if (bad.Count < 20) bad.Add(Fwd(f.rel) + " (" + why + ")"); } }
    });
    return bad;
}

/// <summary>
/// Mutable files end up writable and every other walked entry read-only. Reparse points are
/// skipped. Returns { changed, failed }; entries already in the wanted state count in neither.
/// </summary>
static int[] ApplyReadOnly(string dir, HashSet<string> mutable) {
    List<KeyValuePair<string, FsEntry>> tree = new List<KeyValuePair<string, FsEntry>>();
    FileOps.Walk(dir, tree, null);
    int ok = 0, fail = 0;
    foreach (KeyValuePair<string, FsEntry> kv in tree) {
        FsEntry e = kv.Value;
        if (e.isReparse) continue;
        bool ro = (e.attrs & FileOps.ATTR_READONLY) != 0;
        bool wantWrite = mutable.Contains(kv.Key.ToLowerInvariant());
        if (wantWrite == !ro) continue;   // 已经对了
        uint want = wantWrite ? (e.attrs & ~FileOps.ATTR_READONLY) : (e.attrs | FileOps.ATTR_READONLY);
        if (FileOps.SetAttrs(FileOps.Join(dir, kv.Key), want) == 0) ok++; else fail++;
    }
    return new[] { ok, fail };
}

/// <summary>
/// Records the version, the exe and the time in milliseconds since the Unix epoch. CanReuse and
/// MigrateSwap accept a directory only when these match. Any older marker is deleted first because
/// the write uses create-new, and the new one is made read-only afterwards.
/// </summary>
static void WriteOkMarker(string dir, string version, string exe) {
    Dictionary<string, object> m = new Dictionary<string, object>();
    m["schema"] = 1; m["version"] = version; m["exe"] = exe;
    m["verifiedAt"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    string p = FileOps.Join(dir, Common.OkMarkerName);
    FileOps.DeleteFile(p);
    int e = FileOps.Write(p, Common.Bytes(m), true);
    if (e != 0) throw new FsError("write", p, e);
    FileOps.SetAttrs(p, FileOps.ATTR_READONLY);
}

/// <summary>
/// Ten tries 200 ms apart give the holder roughly two seconds to let go. Only access-denied and
/// sharing-violation failures are worth asking which processes hold files.
/// </summary>
static void RenameDir(string from, string to) {
    // 整棵树刚建成、刚校验，可能正被病毒扫描之类的进程打开：重试十次，每次隔 200 毫秒。
    // 最后一次失败有进程名时附在 detail。这只说明谁开着文件，不说明是不是真凶。
    string hint = ""; int e = 0;
    for (int i = 0; i < 10; i++) {
        // Write-through: the call returns only after the rename has reached the disk.
        e = FaultOn("stage.rename-denied") ? FileOps.ERR_ACCESS_DENIED : FileOps.Move(from, to, FileOps.MOVE_WRITE_THROUGH);
        if (e == 0) return;
        Thread.Sleep(200);
    }
    if (e == FileOps.ERR_ACCESS_DENIED || e == FileOps.ERR_SHARING_VIOLATION) hint = " | " + Holders.SafeSummary(from, true);
    if (hint.Length > 0) Common.Log("改名失败诊断：" + hint);
    throw new FsError("rename", from + " -> " + to + hint, e);
}

/// <summary>
/// A directory that is already gone counts as removed. Deleting the marker first means a partly
/// deleted tree never still carries a marker that CanReuse or MigrateSwap would accept.
/// </summary>
static bool RemoveVersionDir(string dir, List<string> failures) {
    if (!FileOps.Exists(dir)) return true;
    // 先摘校验标记，再删目录树。这个顺序不能反过来。
    FileOps.DeleteFile(FileOps.Join(dir, Common.OkMarkerName));
    return FileOps.DeleteTree(dir, failures);
}

/// <summary>
/// Counters: "linked" for each hard link, "linkFallback" for each non-mutable file that was copied
/// because linking was off or failed, and "copied"/"copiedBytes" for every copy. Mutable files are
/// always copied so writes to them never reach the old version's file. toFlush takes every mutable
/// copy but stops taking other copies at 256.
/// </summary>
static void LinkOrCopy(string src, string dst, long size, bool link, bool keepWritable, List<string> toFlush) {
    if (link && !keepWritable) {
        int le = FileOps.HardLink(dst, src);
        if (le == 0) { result["linked"] = (int)result["linked"] + 1; return; }
        result["linkFallback"] = (int)result["linkFallback"] + 1;
    } else if (!keepWritable) result["linkFallback"] = (int)result["linkFallback"] + 1;
    int e = FileOps.Copy(src, dst, true);
    if (e != 0) throw new FsError("copy", src + " -> " + dst, e);
    // A copy brings the source's read-only bit with it, so that bit is cleared here to keep the
    // mutable file writable.
    if (keepWritable) { uint a = FileOps.Attrs(dst); if (a != FileOps.INVALID_ATTRS && (a & FileOps.ATTR_READONLY) != 0) FileOps.SetAttrs(dst, a & ~FileOps.ATTR_READONLY); }
    result["copied"] = (int)result["copied"] + 1;
    result["copiedBytes"] = (long)result["copiedBytes"] + size;
    if (toFlush != null && (keepWritable || toFlush.Count < 256)) toFlush.Add(dst);
}

// 成批复制只产出缓存写入；落地前拆掉只读位、刷一遍、还原。
static void FlushFiles(List<string> files) {
    foreach (string p in files) {
        uint a = FileOps.Attrs(p);
        if (a == FileOps.INVALID_ATTRS) continue;
        bool w = (a & FileOps.ATTR_READONLY) != 0;
        if (w) FileOps.SetAttrs(p, a & ~FileOps.ATTR_READONLY);
        FileOps.Flush(p);
        if (w) FileOps.SetAttrs(p, a);
    }
}

// ---------------------------------------------------------------------------
// stage：建新版本目录
// ---------------------------------------------------------------------------

// 计划读不出或缺结果文件时返回 2，否则 0；结果写进结果文件和标准输出。
public static int RunPlan(string m, string planPath, bool isElevated, string parentSpec) {
    mode = m;
    elevated = isElevated;
    total = Stopwatch.StartNew();
    Dictionary<string, object> plan;
    try {
        planPath = Path.GetFullPath(planPath);
        plan = Common.ParseObject(FileOps.ReadText(planPath));
    } catch { return 2; }
    if (plan == null) return 2;
    resultFile = Common.Str(plan, "resultFile");
    // 结果文件没有路径就不开工。
    if (string.IsNullOrEmpty(resultFile)) return 2;
    // The elevated copy gets the same mode and absolute plan path, for example "--sxs-stage
    // C:\x\plan.json".
    selfArgs = new string[] { "--sxs-" + mode, planPath };
    Common.SetLog(Common.Str(plan, "logFile"), Common.ToolLogCap);
    Common.Log(Common.Marker + " " + mode + " 开始，计划 " + planPath + (elevated ? "（提权副本）" : ""));
    object fi;
    if (plan.TryGetValue("faultInjection", out fi)) InitFault(Common.Str(fi as Dictionary<string, object>, "spec"));
    // 提权时由父进程事先建好，不在此删除。
    if (!elevated) FileOps.DeleteFile(resultFile);
    WatchParent(parentSpec);

    result["ok"] = false; result["reason"] = null; result["detail"] = null;
    // The counters are boxed int or long on purpose, because LinkOrCopy unboxes them with (int)
    // and (long). copiedBytes must start as 0L, since an int 0 would fail the (long) unbox.
    result["linked"] = 0; result["copied"] = 0; result["copiedBytes"] = 0L; result["linkFallback"] = 0;

    try {
        if (Common.Num(plan, "schema", 0) != 1) throw new ToolFail("bad-plan", "unsupported schema");
        string rootArg = Common.Str(plan, "root");
        if (string.IsNullOrEmpty(rootArg)) throw new ToolFail("bad-plan", "root missing");
        root = Common.NormalizeRoot(rootArg);
        versions = FileOps.Join(root, "versions");
        allowElevation = Common.Flag(plan, "allowElevation");
        stateDir = Common.Str(plan, "stateDir");
        if (string.IsNullOrEmpty(stateDir)) stateDir = Common.DefaultStateDir(root);
        // Any mode other than "stage" runs Migrate.
        if (mode == "stage") Stage(plan); else Migrate(plan);
        if (!relayed) result["ok"] = true;
    } catch (ToolFail tf) {
        Fail(tf.reason, tf.Message);
    } catch (FsError fe) {
        // Two Win32 codes map to no-space; every other file-system error is reported as io-error.
        Fail(fe.code == 0x70 || fe.code == 0x27 ? "no-space" : "io-error", fe.Message);
    } catch (Exception e) {
        Fail("io-error", e.GetType().Name + " " + e.Message);
    } finally {
        // Cleanup happens only while the lock is held, so a directory another run may be using is
        // never touched. The lock is released after cleanup so no other run starts on the same
        // name in between.
        if (cleanupDir != null && lockHeld) {
            List<string> f = new List<string>();
            if (!RemoveVersionDir(cleanupDir, f)) Common.Log("半成品没清干净：" + string.Join("; ", f.ToArray()));
        }
        ReleaseLock();
    }
    WriteResult();
    return 0;
}

/// <summary>
/// from and to must differ and all three names must pass SafeName, because each is joined straight
/// into a path.
/// </summary>
static void Stage(Dictionary<string, object> plan) {
    Stopwatch sw = Stopwatch.StartNew();
    string from = Common.Str(plan, "from"), to = Common.Str(plan, "to"), exe = Common.Str(plan, "exe");
    if (!Common.SafeName(from) || !Common.SafeName(to) || !Common.SafeName(exe) || from == to)
        throw new ToolFail("bad-plan", "from / to / exe invalid");
    string oldDir = FileOps.Join(versions, from);
    string newDir = FileOps.Join(versions, to);
    string staging = FileOps.Join(versions, ".staging-" + to);
    // The new exe path must stay within MAX_PATH - 1; a version name that would push it past is
    // rejected before any work.
    if (FileOps.Join(newDir, exe).Length > MaxExePath) throw new ToolFail("path-too-long", "exe path would be " + FileOps.Join(newDir, exe).Length + " chars");
    if (!FileOps.IsFile(FileOps.Join(oldDir, exe))) throw new ToolFail("bad-layout", "current version not found: " + FileOps.Join(oldDir, exe));

    List<PlanFile> files = PlanFiles(plan, true);
    HashSet<string> deletions = RelSet(plan, "deletions");
    HashSet<string> mutable = RelSet(plan, "mutable");
    // 计划带 brainFixedDir 时，落地之后把它装到新版本上。
    BrainFixed.Spec brainSpec = null;
    object bfd;
    if (plan.TryGetValue("brainFixedDir", out bfd) && bfd != null) {
        Dictionary<string, object> bo = bfd as Dictionary<string, object>;
        if (bo == null) throw new ToolFail("bad-plan", "brainFixedDir is not an object");
        brainSpec = BrainFixed.Parse(bo, NormRel);
    }
    // 计划要求时，落地之后顺带做迁移后清理。
    bool doCleanup = Common.Flag(plan, "migrateCleanup");
    List<Regex> drop = Globs(plan, "drop");

    string lockDetail; string lockWhy = AcquireLock(out lockDetail);
    // Both the lock and the root probe can trigger elevation. In each case Stage returns at once
    // and the elevated copy does the whole job.
    if (lockWhy == "not-writable") { Elevate(lockDetail); return; }   // 这里返回时锁已经还了
    if (lockWhy != null) throw new ToolFail(lockWhy, lockDetail);

    int probeRoot = ProbeRootWritable();
    if (probeRoot == FileOps.ERR_ACCESS_DENIED) { Elevate("install root not writable"); return; }
    if (probeRoot != 0) throw new ToolFail("io-error", "install root write probe: win32 " + probeRoot);
    ms["lock"] = sw.ElapsedMilliseconds; sw.Restart();

    // pointer 在拿到锁之后才读：当前版本已经不是计划里的 from 时，这份计划已经过时。
    string whyP; Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
    if (ptr != null && Common.Str(ptr, "current") != from)
        throw new ToolFail("stale-plan", "pointer.current=" + Common.Str(ptr, "current") + " plan.from=" + from);

    // 探针：在 versions 里建一个指向当前版本主程序的硬链接，确认这里能建链接。
    // 被拒绝且允许提权时走提权；别的失败本次整份复制。
    string probe = FileOps.Join(versions, ".probe-" + Process.GetCurrentProcess().Id);
    FileOps.DeleteFile(probe);
    // "stage.no-link" forces a non-zero code, taking the full-copy path.
    int probeErr = FaultOn("stage.no-link") ? 1 : FileOps.HardLink(probe, FileOps.Join(oldDir, exe));
    if (probeErr == 0) FileOps.DeleteFile(probe);
    // Only access denied while elevation is still possible leads to elevation; any other link
    // failure just turns linking off.
    if (probeErr == FileOps.ERR_ACCESS_DENIED && allowElevation && !elevated) { Elevate("hard link to current version denied"); return; }
    bool canLink = probeErr == 0;
    Common.Log(canLink ? "链接探针通过" : "链接探针失败（win32 " + probeErr + "），本次整份复制");
    ms["probe"] = sw.ElapsedMilliseconds; sw.Restart();

    // 遍历当前版本：计划外、未删、未丢弃的文件原样带到新版本。
    List<KeyValuePair<string, FsEntry>> oldTree = new List<KeyValuePair<string, FsEntry>>();
    List<string> walkFail = new List<string>();
    FileOps.Walk(oldDir, oldTree, walkFail);
    HashSet<string> oldKeys = new HashSet<string>();
    // Lowercased keys let old entries be matched against plan keys, deletions and mutable names
    // without regard to case.
    foreach (KeyValuePair<string, FsEntry> kv in oldTree) oldKeys.Add(kv.Key.ToLowerInvariant());
    // 可写文件可从精简资源包里省略。旧版本已有时一律以它为准，不让计划的新文件成为第二份。
    files = files.FindAll(delegate(PlanFile f) {
        if (!mutable.Contains(f.key) || !oldKeys.Contains(f.key)) return true;
        Common.Log("可写文件 " + Fwd(f.rel) + " 旧版本已有，从旧版本复制，忽略计划里的新文件");
        return false;
    });
    HashSet<string> planKeys = new HashSet<string>();
    foreach (PlanFile pf in files) planKeys.Add(pf.key);
    List<KeyValuePair<string, FsEntry>> carried = new List<KeyValuePair<string, FsEntry>>();
    foreach (KeyValuePair<string, FsEntry> kv in oldTree) {
        string k = kv.Key.ToLowerInvariant();
        // The old OK marker is never carried, since the new directory gets its own after
        // verification.
        if (k == Common.OkMarkerName || deletions.Contains(k) || planKeys.Contains(k) || Dropped(drop, Fwd(kv.Key))) continue;
        carried.Add(kv);
    }
    Dictionary<string, string> dirs = new Dictionary<string, string>();   // lower → rel
    // Directories that could not be walked are recreated empty unless dropped. Each is tested as
    // its path plus "/." so that a pattern for entries inside it also matches it.
    foreach (string rel in walkFail) { if (!Dropped(drop, Fwd(rel) + "/.")) { dirs[rel.ToLowerInvariant()] = rel; AddParents(rel, dirs); } }
    foreach (PlanFile f in files) AddParents(f.rel, dirs);

    // 预检：需要空间（按簇）≥ 复制字节 + 每目录一簇 + 余量。链接模式下 carried 那份链上了不占空间。
    List<long> copySizes = new List<long>();
    // Plan-file sizes go first, in files order, so copySizes[i] in the copy loop below is file i's
    // size. Sources are checked here, before anything is built.
    foreach (PlanFile f in files) { if (!FileOps.IsFile(f.src)) throw new ToolFail("source-missing", f.src); copySizes.Add(FileOps.Size(f.src)); }
    // Carried files cost space only when they will be copied: when linking is off, or when they
    // are mutable.
    foreach (KeyValuePair<string, FsEntry> kv in carried) { if (!canLink || mutable.Contains(kv.Key.ToLowerInvariant())) copySizes.Add(kv.Value.size); }
    // The extra directory is the staging root itself.
    CheckSpace("stage.free-bytes", copySizes, dirs.Count + 1);
    ms["scan"] = sw.ElapsedMilliseconds; sw.Restart();

    // 清理上一次失败留下的半成品。
    List<string> cleanupFail = new List<string>();
    // Both a stale staging directory and a stale target directory must go; otherwise the rename
    // into place could not succeed.
    if (!RemoveVersionDir(staging, cleanupFail) || !RemoveVersionDir(newDir, cleanupFail))
        throw new ToolFail("io-error", "leftover cannot be removed: " + string.Join("; ", cleanupFail.ToArray()));

    cleanupDir = staging;   // 建新版本目录失败时 finally 删掉这一份半成品

    MakeTreeDirs(staging, dirs);

    // 链接：carried 硬链到旧版本。可写文件在这里退化为拷贝（绝不能连到旧版本的那份上）。
    List<string> toFlush = new List<string>();
    int i = 0;
    // The half-way injection point fires after item carried.Count / 2 + 1 (the sixth of ten).
    // CheckAbort runs every 256 items, when the low eight bits of i are zero.
    foreach (KeyValuePair<string, FsEntry> kv in carried) {
        LinkOrCopy(FileOps.Join(oldDir, kv.Key), FileOps.Join(staging, kv.Key), kv.Value.size, canLink, mutable.Contains(kv.Key.ToLowerInvariant()), toFlush);
        if (++i == carried.Count / 2 + 1) FaultAt("stage.linking-half");
        if ((i & 0xff) == 0) CheckAbort();
    }
    // Plan files are always copied from their sources, never linked, and every copy is queued for
    // flushing.
    for (i = 0; i < files.Count; i++) {
        PlanFile f = files[i];
        string dst = FileOps.Join(staging, f.rel);
        int e = FileOps.Copy(f.src, dst, true);
        if (e != 0) throw new FsError("copy", f.src + " -> " + dst, e);
        result["copied"] = (int)result["copied"] + 1;
        result["copiedBytes"] = (long)result["copiedBytes"] + copySizes[i];
        toFlush.Add(dst);
    }
    FaultAt("stage.after-build");
    CheckAbort();
    ms["build"] = sw.ElapsedMilliseconds; sw.Restart();

    // Only plan files are hashed; carried files are trusted as links or copies of the old version.
    // The exe check catches a plan that neither shipped nor carried the main program.
    List<string> bad = Verify(staging, files);
    if (bad.Count == 0 && !FileOps.IsFile(FileOps.Join(staging, exe))) bad.Add(exe + " (missing)");
    if (bad.Count > 0) throw new ToolFail("verify-failed", string.Join("; ", bad.ToArray()));
    FlushFiles(toFlush);
    FaultAt("stage.after-verify");
    ms["verify"] = sw.ElapsedMilliseconds; sw.Restart();

    // Read-only bits go on after verification and flushing, both of which still open files.
    int[] ro = ApplyReadOnly(staging, mutable);
    result["readOnlySet"] = ro[0];
    if (ro[1] > 0) Common.Log("有 " + ro[1] + " 个文件的只读属性没设上");
    // The marker comes last so any directory bearing one has passed every earlier step.
    WriteOkMarker(staging, to, exe);
    ms["readonly"] = sw.ElapsedMilliseconds; sw.Restart();

    // 落地。改名之后、pointer 写好之前的失败删掉新版本目录。
    CheckAbort();
    RenameDir(staging, newDir);
    // From here on a failure removes the published directory, because the pointer still names
    // from.
    cleanupDir = newDir;   // publish 后的失败现在删掉新版本目录
    FaultAt("stage.after-rename");
    CheckAbort();
    // Failures are recorded in launcherNote and launcherUpdated and never fail the stage.
    UpdateRootLauncher(FileOps.Join(root, exe), FileOps.Join(newDir, Common.LauncherRel));
    FaultAt("stage.after-launcher");

    // trial.json 写在 pointer.json 之前。
    Dictionary<string, object> trial = Common.ReadTrial(stateDir);
    Common.WriteTrial(stateDir, to, 0, false, null);
    FaultAt("stage.after-trial");
    CheckAbort();
    // Writing the pointer is the commit: current becomes to, previous becomes from, and legacyExe
    // is carried over from the pointer read earlier.
    Common.WritePointer(root, Common.NewPointer(to, from, exe, null, Common.Str(ptr, "legacyExe")));
    cleanupDir = null;
    ms["commit"] = sw.ElapsedMilliseconds; sw.Restart();
    Common.Log("落地完成 " + from + " -> " + to);

    // 落地之后顺手收 versions 里的其它旧目录。
    SweepOthers(from, to, exe);
    ms["sweep"] = sw.ElapsedMilliseconds; sw.Restart();

    // Cleanup errors are caught into result["migrateCleanup"] and never fail the stage. haveLock
    // is true because the lock from above is still held.
    if (doCleanup) {
        Dictionary<string, object> tc = new Dictionary<string, object>();
        List<object> tcRemoved = new List<object>(), tcFailed = new List<object>();
        try {
            string note = MigrateCleanup(tcRemoved, tcFailed, from, trial, true);
            tc["ok"] = tcFailed.Count == 0; tc["reason"] = note ?? (tcFailed.Count == 0 ? "cleaned" : "partial");
        } catch (ToolFail tfe) { tc["ok"] = false; tc["reason"] = tfe.reason; tc["detail"] = tfe.Message; }
        catch (Exception e) { tc["ok"] = false; tc["reason"] = "io-error"; tc["detail"] = e.Message; }
        tc["removed"] = tcRemoved.Count; tc["failed"] = tcFailed;
        result["migrateCleanup"] = tc;
        ms["migrateCleanup"] = sw.ElapsedMilliseconds; sw.Restart();
    }
    if (brainSpec != null) {
        result["brainFixedDir"] = BrainFixed.Install(root, to, newDir, brainSpec);
        ms["brainFixedDir"] = sw.ElapsedMilliseconds;
    }
}

// 收 versions 里除 from、to 以外的版本目录和残留的 .staging- 半成品。
// 以 . 开头的别的名字不动，正在运行的版本也不动。失败不影响落地。
static void SweepOthers(string from, string to, string exe) {
    List<object> sweptRemoved = new List<object>();
    List<string> sweptFailed = new List<string>();
    try {
        foreach (FsEntry e in FileOps.List(versions)) {
            if (!e.isDir) continue;
            string p = FileOps.Join(versions, e.name); bool staging = e.name.StartsWith(".staging-");
            if (!staging && (e.name.StartsWith(".") || string.Equals(e.name, from, StringComparison.OrdinalIgnoreCase) || string.Equals(e.name, to, StringComparison.OrdinalIgnoreCase))) continue;
            if (!staging && Common.IsRunning(FileOps.Join(p, exe))) { sweptFailed.Add(p + " (in use)"); continue; }
            if (RemoveVersionDir(p, sweptFailed)) sweptRemoved.Add(e.name);
        }
    } catch (Exception e) { sweptFailed.Add(e.Message); }
    result["swept"] = new List<object>(sweptRemoved);
    result["sweepFailed"] = new List<object>(sweptFailed);
    if (sweptFailed.Count > 0) Common.Log("顺手清理没删干净（不影响落地）：" + string.Join("; ", sweptFailed.ToArray()));
}

// 安装根的小启动器是快捷方式和用户入口指向的那份。拿当前版本自带的那份换掉它，
// 用户下一次双击走的就是新的修复通道和新的回退逻辑，而不是当初那份永远不变的克隆。
// 凭内容而不是凭名字认：资源包里主程序和小启动器文件名一样，
// 绝不能把主程序当成启动器换进去。
static void UpdateRootLauncher(string rootExe, string shipped) {
    result["launcherUpdated"] = false;
    try {
        if (!FileOps.IsFile(shipped)) { result["launcherNote"] = "missing-in-version"; return; }
        if (!Common.HasMarker(shipped)) { result["launcherNote"] = "shipped-file-is-not-a-launcher"; return; }
        if (!Common.HasMarker(rootExe)) { result["launcherNote"] = "root-exe-is-not-a-launcher"; return; }
        if (FileOps.Size(shipped) == FileOps.Size(rootExe) && FileOps.Sha256(shipped) == FileOps.Sha256(rootExe)) { result["launcherNote"] = "same"; return; }
        string tmp = rootExe + ".new";
        FileOps.DeleteFile(tmp);
        int e = FileOps.Copy(shipped, tmp, true);
        if (e != 0) { result["launcherNote"] = "copy failed: win32 " + e; return; }
        FileOps.SetAttrs(tmp, FileOps.ATTR_ARCHIVE);
        FileOps.Flush(tmp);
        // 短重试：换不成就放弃，只记在结果里。
        for (int i = 0; i < 10; i++) { e = FileOps.Replace(tmp, rootExe); if (e == 0) break; Thread.Sleep(200); }
        if (e != 0) { FileOps.DeleteFile(tmp); result["launcherNote"] = "replace failed: win32 " + e; Common.Log("安装根小启动器没换成：win32 " + e); return; }
        result["launcherUpdated"] = true;
        Common.Log("安装根小启动器已换成新版本自带的那份");
    } catch (Exception e) { result["launcherNote"] = e.Message; }
}

// ---------------------------------------------------------------------------
// migrate：把旧的单目录安装改成并排布局
// ---------------------------------------------------------------------------

// 上一次留下的版本目录能不能直接用：校验标记对得上，可写文件在，其余文件都还链着安装根（主程序对 exeSource）。
static bool CanReuse(string dir, string version, string exe, List<PlanFile> files, HashSet<string> mutable, string exeKey, string exeSource) {
    Dictionary<string, object> ok = Common.ReadJson(FileOps.Join(dir, Common.OkMarkerName));
    if (Common.Str(ok, "version") != version || Common.Str(ok, "exe") != exe) return false;
    foreach (PlanFile f in files) {
        string p = FileOps.Join(dir, f.rel);
        if (mutable.Contains(f.key)) { if (FileOps.IsFile(p)) continue; return false; }
        if (!FileOps.SameFile(f.key == exeKey ? exeSource : FileOps.Join(root, f.rel), p)) return false;
    }
    return true;
}

// 把安装根现有的文件硬链进 versions\<version>，写清理清单和 pointer，再把安装根的主程序换成小启动器。
static void Migrate(Dictionary<string, object> plan) {
    Stopwatch sw = Stopwatch.StartNew();
    string version = Common.Str(plan, "version"), exe = Common.Str(plan, "exe"), launcherSrc = Common.Str(plan, "launcherSrc");
    // The ".exe" suffix is required because the legacy name is made by cutting those four
    // characters off.
    if (!Common.SafeName(version) || !Common.SafeName(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(launcherSrc))
        throw new ToolFail("bad-plan", "version / exe / launcherSrc invalid");
    launcherSrc = Path.GetFullPath(launcherSrc);
    // For example "App.exe" becomes "App.legacy.exe".
    string legacyName = exe.Substring(0, exe.Length - 4) + ".legacy.exe";
    string rootExe = FileOps.Join(root, exe);
    string legacy = FileOps.Join(root, legacyName);
    string newDir = FileOps.Join(versions, version);
    string staging = FileOps.Join(versions, ".staging-" + version);
    string exeKey = exe.ToLowerInvariant();
    if (FileOps.Join(newDir, exe).Length > MaxExePath) throw new ToolFail("path-too-long", "exe path would be " + FileOps.Join(newDir, exe).Length + " chars");
    if (!FileOps.IsFile(rootExe)) throw new ToolFail("bad-layout", "main program not found: " + rootExe);
    if (!Common.HasMarker(launcherSrc)) throw new ToolFail("bad-plan", "launcherSrc is not a launcher: " + launcherSrc);

    List<Regex> drop = Globs(plan, "drop");
    HashSet<string> mutable = RelSet(plan, "mutable");
    List<PlanFile> allFiles = PlanFiles(plan, false);
    List<PlanFile> files = new List<PlanFile>();
    // Dropped files are neither linked nor verified, but allFiles still feeds the cleanup journal
    // below.
    foreach (PlanFile f in allFiles) if (!Dropped(drop, Fwd(f.rel))) files.Add(f);
    if (!files.Exists(delegate(PlanFile f) { return f.key == exeKey; })) throw new ToolFail("bad-plan", "files must contain the main program");

    string lockDetail;
    // 安装根的主程序已经是小启动器：迁移做过了。只有回退过的版本在要求重试时再试一次。
    if (Common.HasMarker(rootExe)) {
        string whyP;
        Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
        string current = Common.Str(ptr, "current");
        if (ptr == null || !FileOps.IsFile(FileOps.Join(versions, current + "\\" + exe)))
            throw new ToolFail("bad-layout", "install root already has a launcher but the pointer is unusable: " + whyP);
        bool fallback = Common.Str(ptr, "failed") == current;
        result["alreadyMigrated"] = true;
        result["fallback"] = fallback;
        bool retry = fallback && Common.Flag(plan, "retryFailed") && current == version;
        string lockWhy = AcquireLock(out lockDetail);
        if (lockWhy == null) {
            string curExe = FileOps.Join(versions, current + "\\" + exe);
            uint a = FileOps.Attrs(curExe);
            if (a != FileOps.INVALID_ATTRS && (a & FileOps.ATTR_READONLY) == 0) FileOps.SetAttrs(curExe, a | FileOps.ATTR_READONLY);
        }
        if (!retry) return;
        if (!FileOps.IsFile(legacy)) throw new ToolFail("bad-layout", "legacy main program is gone: " + legacy);
        // The legacy file is checked before elevating, so a retry that cannot work fails without
        // asking for elevation.
        if (lockWhy == "not-writable") { Elevate(lockDetail); return; }
        if (lockWhy != null) throw new ToolFail(lockWhy, lockDetail);
        if (!CanReuse(newDir, version, exe, files, mutable, exeKey, legacy)) throw new ToolFail("bad-layout", "version directory no longer matches the install root");
        // The trial is reset before the failed mark is cleared, so the pointer never names a
        // usable current without a fresh trial.
        Common.WriteTrial(stateDir, version, 0, false, null);
        ptr["failed"] = null;
        Common.WritePointer(root, ptr);
        result["retried"] = true;
        return;
    }

    int probeRoot = ProbeRootWritable();
    if (probeRoot == FileOps.ERR_ACCESS_DENIED) { Elevate("install root not writable"); return; }
    if (probeRoot != 0) throw new ToolFail("io-error", "install root write probe: win32 " + probeRoot);
    // madeVersions records that this run created the directory, so a backout can remove it again.
    bool madeVersions = !FileOps.IsDir(versions);
    if (madeVersions) {
        int me = FileOps.MakeDir(versions);
        if (me == FileOps.ERR_ACCESS_DENIED) { Elevate("cannot create " + versions); return; }
        if (me != 0) throw new FsError("mkdir", versions, me);
    }
    string lockReason = AcquireLock(out lockDetail);
    if (lockReason == "not-writable") { if (madeVersions) FileOps.RemoveDir(versions); Elevate(lockDetail); return; }
    if (lockReason != null) throw new ToolFail(lockReason, lockDetail);
    ms["lock"] = sw.ElapsedMilliseconds; sw.Restart();

    // 迁移靠硬链接：主程序链不上就不迁移。
    string probe = FileOps.Join(versions, ".probe-" + Process.GetCurrentProcess().Id);
    FileOps.DeleteFile(probe);
    // "migrate.no-link" forces a failure. A successful link call is also checked with SameFile,
    // because the migration depends on real shared identity.
    int probeErr = FaultOn("migrate.no-link") ? 1 : FileOps.HardLink(probe, rootExe);
    bool linkOk = probeErr == 0 && FileOps.SameFile(probe, rootExe);
    FileOps.DeleteFile(probe);
    if (!linkOk) {
        // The lock file lives inside versions, so it must go before RemoveDir can remove the
        // directory this run created.
        ReleaseLock();
        if (madeVersions) FileOps.RemoveDir(versions);
        if (probeErr == FileOps.ERR_ACCESS_DENIED && allowElevation && !elevated) { Elevate("hard link to main program denied"); return; }
        throw new ToolFail("no-hardlink", "win32 " + probeErr);
    }
    ms["probe"] = sw.ElapsedMilliseconds; sw.Restart();

    // 上一次留下的、校验过且仍链着安装根的版本目录直接复用；versions 里其余的一律清掉。
    bool reuse = CanReuse(newDir, version, exe, files, mutable, exeKey, rootExe);
    List<string> leftoverFail = new List<string>();
    foreach (FsEntry e in FileOps.List(versions)) {
        if (e.name == Common.LockName) continue;
        if (reuse && string.Equals(e.name, version, StringComparison.OrdinalIgnoreCase)) continue;
        string p = FileOps.Join(versions, e.name);
        if (e.isDir) RemoveVersionDir(p, leftoverFail);
        else if (FileOps.DeleteFile(p) != 0) leftoverFail.Add(p);
    }
    // A leftover staging directory, or a target that is not being reused, blocks the rename and
    // fails the run; other leftovers are only logged.
    if (FileOps.Exists(staging) || (!reuse && FileOps.Exists(newDir)))
        throw new ToolFail("io-error", "leftover cannot be removed: " + string.Join("; ", leftoverFail.ToArray()));
    if (leftoverFail.Count > 0) Common.Log("陈旧版本目录没清干净（不影响迁移）：" + string.Join("; ", leftoverFail.ToArray()));
    result["reused"] = reuse;

    if (!reuse) {
        // 只有可写文件要复制，其余都链到安装根。
        Dictionary<string, string> dirs = new Dictionary<string, string>();
        List<long> copySizes = new List<long>();
        foreach (PlanFile f in files) {
            string src = FileOps.Join(root, f.rel);
            if (!FileOps.IsFile(src)) throw new ToolFail("source-missing", Fwd(f.rel));
            AddParents(f.rel, dirs);
            if (mutable.Contains(f.key)) copySizes.Add(FileOps.Size(src));
        }
        CheckSpace("migrate.free-bytes", copySizes, dirs.Count + 1);
        ms["scan"] = sw.ElapsedMilliseconds; sw.Restart();

        cleanupDir = staging;
        MakeTreeDirs(staging, dirs);
        List<string> toFlush = new List<string>();
        int i = 0;
        foreach (PlanFile f in files) {
            bool keepWritable = mutable.Contains(f.key);
            string src = FileOps.Join(root, f.rel);
            // Mutable files count their real size. Linked files count the plan size or 0, since a
            // link copies no bytes.
            LinkOrCopy(src, FileOps.Join(staging, f.rel), keepWritable ? FileOps.Size(src) : (f.size >= 0 ? f.size : 0), true, keepWritable, toFlush);
            if (++i == files.Count / 2 + 1) FaultAt("migrate.linking-half");
            if ((i & 0xff) == 0) CheckAbort();
        }
        // If the main program was copied instead of linked, the link fallback was used and the
        // migration stops.
        if (!FileOps.SameFile(rootExe, FileOps.Join(staging, exe))) throw new ToolFail("no-hardlink", "main program could not be linked");
        FaultAt("migrate.after-link");
        ms["build"] = sw.ElapsedMilliseconds; sw.Restart();

        // With root as sameAs, every file without a hash must be a hard link to its root
        // counterpart, and mutable files only need to exist.
        List<string> bad = Verify(staging, files, root, mutable);
        if (bad.Count > 0) throw new ToolFail("verify-failed", string.Join("; ", bad.ToArray()));
        FlushFiles(toFlush);
        FaultAt("migrate.after-verify");
        CheckAbort();
        ms["verify"] = sw.ElapsedMilliseconds; sw.Restart();

        int[] ro = ApplyReadOnly(staging, mutable);
        result["readOnlySet"] = ro[0];
        WriteOkMarker(staging, version, exe);
        ms["readonly"] = sw.ElapsedMilliseconds; sw.Restart();
    }

    // 清理清单：计划里每个文件的顶层名和 cleanup 里列的名，受保护的除外。
    List<object> entries = new List<object>();
    HashSet<string> seen = new HashSet<string>();
    // Takes each plan file's top-level name, for example "resources\assets\x.dat" gives
    // "resources". Names are deduplicated case-insensitively and protected names are left out.
    // Extra cleanup entries keep their full relative path.
    foreach (PlanFile f in allFiles) {
        int cut = f.rel.IndexOf('\\');
        string top = cut < 0 ? f.rel : f.rel.Substring(0, cut);
        if (seen.Add(top.ToLowerInvariant()) && !Protected(top, exe)) entries.Add(top);
    }
    foreach (object o in Common.Arr(plan, "cleanup")) {
        string rel = NormRel(o as string);
        if (seen.Add(rel.ToLowerInvariant()) && !Protected(rel, exe)) entries.Add(rel);
    }
    Dictionary<string, object> journal = new Dictionary<string, object>();
    journal["schema"] = 1; journal["version"] = version; journal["exe"] = exe; journal["legacyExe"] = legacyName;
    journal["entries"] = entries;
    List<object> mutableRels = new List<object>();
    foreach (PlanFile f in files) if (mutable.Contains(f.key)) mutableRels.Add(Fwd(f.rel));
    journal["mutable"] = mutableRels;
    // The journal is written before the rename and the pointer. MigrateSwap uses it to finish a
    // deferred swap, and MigrateCleanup uses it to know which old entries to delete and which
    // mutable files to carry.
    FileOps.WriteAtomic(FileOps.Join(root, Common.JournalName), Common.Bytes(journal));
    FaultAt("migrate.after-journal");
    CheckAbort();
    // A reused directory already has its final name, so only a fresh build is renamed.
    if (!reuse) { RenameDir(staging, newDir); cleanupDir = null; }
    FaultAt("migrate.after-rename");
    Common.WriteTrial(stateDir, version, 0, false, null);
    Common.WritePointer(root, Common.NewPointer(version, null, exe, null, legacyName));
    FaultAt("migrate.after-pointer");
    // With deferSwap the pointer already names the new version but the root exe is untouched;
    // MigrateSwap later does the second half.
    if (Common.Flag(plan, "deferSwap")) {
        result["deferred"] = true;
        ms["commit"] = sw.ElapsedMilliseconds;
        Common.Log("迁移第一段完成：版本目录 " + version + " 已建好，安装根主程序不动，等下次启动换位");
        return;
    }
    SwapRootExe(exe, rootExe, legacy, newDir, launcherSrc);
    ms["commit"] = sw.ElapsedMilliseconds;
    Common.Log("迁移完成：" + root + " 现在是并排布局，当前版本 " + version);
}

// 把小启动器换到安装根主程序的位置。旧主程序先留一个 .legacy.exe 的硬链接名。
static void SwapRootExe(string exe, string rootExe, string legacy, string newDir, string launcherSrc) {
    string next = rootExe + ".new";
    FileOps.DeleteFile(next);
    string tmp = next + ".tmp-" + Process.GetCurrentProcess().Id;
    FileOps.DeleteFile(tmp);
    int e = FileOps.Copy(launcherSrc, tmp, true);
    if (e != 0) throw new FsError("copy", launcherSrc + " -> " + tmp, e);
    FileOps.SetAttrs(tmp, FileOps.ATTR_ARCHIVE);
    FileOps.Flush(tmp);
    e = FileOps.Replace(tmp, next);
    if (e != 0) { FileOps.DeleteFile(tmp); throw new FsError("rename", tmp + " -> " + next, e); }
    FaultAt("migrate.after-launcher-new");
    if (FileOps.Exists(legacy) && !FileOps.SameFile(legacy, rootExe)) FileOps.DeleteFile(legacy);
    if (!FileOps.Exists(legacy)) {
        int le = FileOps.HardLink(legacy, rootExe);
        if (le != 0) throw new FsError("link", legacy, le);
    }
    FaultAt("migrate.before-swap");
    CheckAbort();
    int se = 0; bool replaced = false;
    for (int i = 0; i < 10; i++) {
        bool r;
        se = FileOps.Replace(next, rootExe, out r);
        // replaced stays true once any try reports the original was moved, even if a later try
        // fails.
        replaced = replaced || r;
        if (se == 0) break;
        Thread.Sleep(200);
    }
    // 替换动过安装根主程序时，给版本目录里的主程序补上只读位。
    if (replaced) {
        string verExe = FileOps.Join(newDir, exe);
        uint a = FileOps.Attrs(verExe);
        if (a != FileOps.INVALID_ATTRS) FileOps.SetAttrs(verExe, a | FileOps.ATTR_READONLY);
    }
    if (se != 0) throw new FsError("swap", next + " -> " + rootExe, se);
    FaultAt("migrate.after-swap");
}

// ---------------------------------------------------------------------------
// 迁移后清理与 gc
// ---------------------------------------------------------------------------

// 清理时要留下的：CleanupKeep 里的项和它们底下的东西，以及 python 目录里 main.new-* / main.old-* 这类名字。
static bool KeptByCleanup(string rel) {
    string r = rel.ToLowerInvariant();
    foreach (string k in CleanupKeep) {
        string lk = k.ToLowerInvariant();
        if (r == lk || r.StartsWith(lk + "\\")) return true;
    }
    string parent = CleanupKeepParent.ToLowerInvariant() + "\\";
    if (r.StartsWith(parent)) {
        string rest = r.Substring(parent.Length);
        if (rest.IndexOf('\\') < 0 && (rest.StartsWith("main.new-") || rest.StartsWith("main.old-"))) return true;
    }
    return false;
}

// rel 是不是某个要留下的项的上级目录。
static bool HoldsKept(string rel) {
    string r = rel.ToLowerInvariant() + "\\";
    foreach (string k in CleanupKeep) if (k.ToLowerInvariant().StartsWith(r)) return true;
    return false;
}

/// <summary>
/// The top-level path is reported as removed only if something inside it was. Paths that failed go
/// to failed individually.
/// </summary>
static void RemoveExceptKept(string rel, List<object> removed, List<object> failed) {
    List<object> inner = new List<object>();
    RemoveExceptKeptInner(rel, inner, failed);
    if (inner.Count > 0) removed.Add(FileOps.Join(root, rel));
}

/// <summary>
/// Descends only into directories that contain kept items; other children are removed whole. The
/// directory itself is removed only if the walk left it empty, which never happens while a kept
/// item remains inside.
/// </summary>
static void RemoveExceptKeptInner(string rel, List<object> removed, List<object> failed) {
    foreach (FsEntry e in FileOps.List(FileOps.Join(root, rel))) {
        string child = rel + "\\" + e.name;
        if (KeptByCleanup(child)) continue;
        if (e.isDir && HoldsKept(child)) RemoveExceptKeptInner(child, removed, failed);
        else Remove(FileOps.Join(root, child), e.isDir, removed, failed);
    }
    if (FileOps.List(FileOps.Join(root, rel)).Count == 0) Remove(FileOps.Join(root, rel), true, removed, failed);
}

// 安装根里绝不清理的顶层名。
static bool Protected(string rel, string exe) {
    string top = rel.Split('\\')[0].ToLowerInvariant();
    return top == "versions" || top == Common.PointerName || top == Common.JournalName || top == exe.ToLowerInvariant()
        || top.StartsWith("unins") || top.StartsWith(".") || top.EndsWith(".legacy.exe") || top.EndsWith(".exe.new");
}

// gc / migrate-swap / 迁移后清理：只凭安装根干活，没有计划文件。
public static int RunRootTool(string m, string rootArg, string[] argv, string resFile, string logArg, string faultArg, bool allowElev, bool isElevated, string parentSpec) {
    mode = m;
    elevated = isElevated;
    allowElevation = allowElev;
    total = Stopwatch.StartNew();
    try {
        root = Common.NormalizeRoot(rootArg);
        versions = FileOps.Join(root, "versions");
        stateDir = Common.DefaultStateDir(root);
        resultFile = string.IsNullOrEmpty(resFile) ? null : Path.GetFullPath(resFile).Replace('/', '\\');
    } catch { return 2; }
    selfArgs = argv;
    Common.SetLog(string.IsNullOrEmpty(logArg) ? FileOps.Join(stateDir, "tool.log") : logArg, Common.ToolLogCap);
    Common.Log(Common.Marker + " " + mode + " 开始，安装根 " + root + (elevated ? "（提权副本）" : ""));
    InitFault(faultArg);
    WatchParent(parentSpec);

    List<object> removed = new List<object>(), failed = new List<object>(), kept = new List<object>();
    result["ok"] = false; result["reason"] = null; result["detail"] = null;
    try {
        if (mode == "gc") Gc(removed, failed, kept);
        else if (mode == "migrate-swap") MigrateSwap();
        else {
            string note = MigrateCleanup(removed, failed, null, Common.ReadTrial(stateDir), false);
            if (note != null) result["detail"] = note;
        }
        // 提权副本的结果已经转交出去了。
        if (result.ContainsKey("__relayed")) return 0;
        if (!relayed) result["ok"] = true;
    } catch (ToolFail tf) {
        Fail(tf.reason, tf.Message);
    } catch (FsError fe) {
        Fail("io-error", fe.Message);
    } catch (Exception e) {
        Fail("io-error", e.GetType().Name + " " + e.Message);
    } finally {
        ReleaseLock();
    }
    result["removed"] = removed;
    result["failed"] = failed;
    result["kept"] = kept;
    // done also requires that no item failed, because gc and cleanup can succeed overall while
    // leaving items behind.
    result["done"] = (bool)result["ok"] && failed.Count == 0;
    WriteResult();
    return 0;
}

// 迁移第二段：版本目录已建好、安装根主程序还没换时，照清理清单把小启动器换进去。
static void MigrateSwap() {
    Stopwatch sw = Stopwatch.StartNew();
    string journalPath = FileOps.Join(root, Common.JournalName);
    Dictionary<string, object> journal = Common.ReadJson(journalPath);
    string version = Common.Str(journal, "version"), exe = Common.Str(journal, "exe");
    if (journal == null || !Common.SafeName(version) || !Common.SafeName(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        throw new ToolFail("not-prepared", "migrate journal missing or invalid");
    result["version"] = version;
    string legacyName = exe.Substring(0, exe.Length - 4) + ".legacy.exe";
    string rootExe = FileOps.Join(root, exe);
    string legacy = FileOps.Join(root, legacyName);
    string newDir = FileOps.Join(versions, version);
    string verExe = FileOps.Join(newDir, exe);
    if (!FileOps.IsFile(rootExe)) throw new ToolFail("bad-layout", "main program not found: " + rootExe);
    string whyP;
    Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
    if (Common.HasMarker(rootExe)) {
        string current = Common.Str(ptr, "current");
        if (ptr == null || !Common.SafeName(current) || !FileOps.IsFile(FileOps.Join(versions, current + "\\" + Common.Str(ptr, "exe"))))
            throw new ToolFail("bad-layout", "install root already has a launcher but the pointer is unusable: " + whyP);
        result["alreadySwapped"] = true;
        return;
    }
    Dictionary<string, object> ok = Common.ReadJson(FileOps.Join(newDir, Common.OkMarkerName));
    string stale = null;
    if (ptr == null) stale = "pointer unusable: " + whyP;
    else if (Common.Str(ptr, "current") != version || !string.Equals(Common.Str(ptr, "exe"), exe, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(Common.Str(ptr, "legacyExe"), legacyName, StringComparison.OrdinalIgnoreCase))
        stale = "pointer does not match the migrate journal";
    else if (ok == null || Common.Str(ok, "version") != version || !FileOps.IsFile(verExe)) stale = "version directory not verified: " + newDir;
    else if (!FileOps.SameFile(rootExe, verExe)) stale = "install root main program is not the prepared one";
    // Deleting the journal drops the preparation, so the next swap fails its first check with
    // not-prepared until a new migrate prepares again.
    if (stale != null) {
        int de = FileOps.DeleteFile(journalPath);
        Common.Log("迁移准备已失效（" + stale + "），" + (de == 0 ? "已删清理清单" : "清理清单删不掉 win32 " + de));
        throw new ToolFail("not-prepared", stale);
    }
    // The launcher shipped in the version directory is used first, and the root's copy is the
    // fallback.
    string launcherSrc = FileOps.Join(newDir, Common.LauncherRel);
    if (!Common.HasMarker(launcherSrc)) launcherSrc = FileOps.Join(root, Common.LauncherRel);
    if (!Common.HasMarker(launcherSrc)) throw new ToolFail("bad-layout", "no launcher to install under " + newDir);

    int probeRoot = ProbeRootWritable();
    if (probeRoot == FileOps.ERR_ACCESS_DENIED) { Elevate("install root not writable"); return; }
    if (probeRoot != 0) throw new ToolFail("io-error", "install root write probe: win32 " + probeRoot);
    string lockDetail; string lockWhy = AcquireLock(out lockDetail);
    if (lockWhy == "not-writable") { Elevate(lockDetail); return; }
    if (lockWhy != null) throw new ToolFail(lockWhy, lockDetail);
    FaultAt("swap.after-lock");
    CheckAbort();
    // The trial is reset before the swap, so the first start through the new launcher runs as a
    // trial of this version.
    Common.WriteTrial(stateDir, version, 0, false, null);
    SwapRootExe(exe, rootExe, legacy, newDir, launcherSrc);
    result["swapped"] = true;
    ms["swap"] = sw.ElapsedMilliseconds;
    Common.Log("换位完成：" + root + " 现在是并排布局，当前版本 " + version);
}

// 删一个文件或目录；失败项最多记 50 条。
static void Remove(string path, bool isDir, List<object> removed, List<object> failed) {
    // Directories go through RemoveVersionDir, so a marker is removed before its tree. Successes
    // are recorded as the full path; each failure reason is recorded separately.
    List<string> why = new List<string>();
    bool ok;
    if (isDir) ok = RemoveVersionDir(path, why);
    else {
        int e = FileOps.DeleteFile(path);
        ok = e == 0;
        if (!ok) why.Add(path + " (win32 " + e + ")");
    }
    if (ok) { removed.Add(path); return; }
    foreach (string w in why) if (failed.Count < 50) failed.Add(w);
}

// versions-gc：留当前和上一个版本，收其余版本目录、半成品、探针，以及安装根里的临时文件。
static void Gc(List<object> removed, List<object> failed, List<object> kept) {
    string whyP;
    Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
    if (ptr == null) throw new ToolFail("bad-layout", whyP);
    if (!FileOps.IsDir(versions)) return;
    string current = Common.Str(ptr, "current"), previous = Common.Str(ptr, "previous"), exe = Common.Str(ptr, "exe");
    string lockDetail; string lockWhy = AcquireLock(out lockDetail);
    if (lockWhy != null) throw new ToolFail(lockWhy, lockDetail);
    foreach (FsEntry e in FileOps.List(versions)) {
        string p = FileOps.Join(versions, e.name);
        if (e.name == Common.LockName) continue;
        if (!e.isDir) { if (e.name.StartsWith(".probe-")) Remove(p, false, removed, failed); }
        else if (e.name.StartsWith(".staging-")) Remove(p, true, removed, failed);
        else if (!e.name.StartsWith(".")) {
            if (string.Equals(e.name, current, StringComparison.OrdinalIgnoreCase) || string.Equals(e.name, previous, StringComparison.OrdinalIgnoreCase)) kept.Add(e.name);
            else if (Common.IsRunning(FileOps.Join(p, exe))) failed.Add(p + " (in use)");
            else { Remove(p, true, removed, failed); FaultAt("gc.after-first"); }
        }
    }
    foreach (FsEntry e in FileOps.List(root)) {
        if (e.isDir) continue;
        bool tmpPointer = e.name.StartsWith("current.json.tmp-", StringComparison.OrdinalIgnoreCase);
        // The prefix also catches SwapRootExe leftovers such as "App.exe.new.tmp-123".
        bool newExe = e.name.StartsWith(exe + ".new", StringComparison.OrdinalIgnoreCase);
        if (tmpPointer || newExe) Remove(FileOps.Join(root, e.name), false, removed, failed);
    }
    // BrainFixed leftovers are checked with a pid alone, with no start time to compare.
    BrainFixed.SweepLeftovers(root, removed, failed, kept, delegate(int pid) { return PidAlive(pid, 0); });
}

// 迁移后清理：当前版本确认可用之后，把安装根里更新过的可写文件带进当前版本，
// 再删掉旧主程序和清理清单里的旧文件。全部删净后才删清单、摘掉 pointer 里的 legacyExe。
static string MigrateCleanup(List<object> removed, List<object> failed, string confirmVersion, Dictionary<string, object> trial, bool haveLock) {
    string whyP;
    Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
    if (ptr == null) throw new ToolFail("bad-layout", whyP);
    string current = Common.Str(ptr, "current"), exe = Common.Str(ptr, "exe"), legacyName = Common.Str(ptr, "legacyExe");
    if (confirmVersion == null) confirmVersion = current;
    string journalPath = FileOps.Join(root, Common.JournalName);
    Dictionary<string, object> journal = Common.ReadJson(journalPath);
    if (string.IsNullOrEmpty(legacyName) && journal == null) return "nothing-to-do";
    if (string.IsNullOrEmpty(legacyName)) legacyName = Common.Str(journal, "legacyExe");
    if (!Common.HasMarker(FileOps.Join(root, exe))) throw new ToolFail("not-migrated", "install root exe is not the launcher");
    if (!FileOps.IsFile(FileOps.Join(versions, current + "\\" + exe))) throw new ToolFail("bad-layout", "current version is missing");
    if (Common.Str(ptr, "failed") == confirmVersion) throw new ToolFail("not-confirmed", confirmVersion + " was rolled back to the legacy layout");
    if (Common.Str(trial, "version") == confirmVersion && (!Common.Flag(trial, "confirmed") || Common.Str(trial, "rolledBack") == confirmVersion))
        throw new ToolFail("not-confirmed", "trial of " + confirmVersion + " is not confirmed");
    if (!haveLock) {
        string lockDetail; string lockWhy = AcquireLock(out lockDetail);
        // From Stage haveLock is true, so elevation is only requested on the RunRootTool path, and
        // the null return ends the run there.
        if (lockWhy == "not-writable") { Elevate(lockDetail); return null; }
        if (lockWhy != null) throw new ToolFail(lockWhy, lockDetail);
    }

    string curDir = FileOps.Join(versions, current);
    // 安装根里比当前版本新的可写文件带过去；带不过去只记日志。
    foreach (object o in Common.Arr(journal, "mutable")) {
        try {
            string rel = NormRel(o as string);
            string src = FileOps.Join(root, rel), dst = FileOps.Join(curDir, rel);
            if (!FileOps.IsFile(src) || (FileOps.IsFile(dst) && FileOps.Mtime(src) <= FileOps.Mtime(dst))) continue;
            string tmp = dst + ".tmp-" + Process.GetCurrentProcess().Id;
            FileOps.DeleteFile(tmp);
            if (FileOps.Copy(src, tmp, true) != 0) continue;
            FileOps.SetAttrs(tmp, FileOps.ATTR_ARCHIVE);
            if (FileOps.Replace(tmp, dst) != 0) FileOps.DeleteFile(tmp);
            else Common.Log("带走了更新的可写文件 " + rel);
        } catch (Exception e) { Common.Log("可写文件没带过去：" + e.Message); }
    }
    // The legacy name is deleted only when it has the expected form, so a bad pointer value cannot
    // name an arbitrary file.
    if (!string.IsNullOrEmpty(legacyName) && Common.SafeName(legacyName) && legacyName.EndsWith(".legacy.exe", StringComparison.OrdinalIgnoreCase))
        Remove(FileOps.Join(root, legacyName), false, removed, failed);

    List<object> entries = Common.Arr(journal, "entries");
    int i = 0;
    // Entries that fail NormRel are skipped instead of failing the cleanup. CheckAbort runs before
    // each deletion, and the half-way injection point fires after entry Count / 2 + 1.
    foreach (object o in entries) {
        string rel;
        try { rel = NormRel(o as string); } catch { continue; }
        if (Protected(rel, exe) || KeptByCleanup(rel)) continue;
        CheckAbort();
        string p = FileOps.Join(root, rel);
        if (FileOps.IsDir(p) && HoldsKept(rel)) RemoveExceptKept(rel, removed, failed);
        else if (FileOps.Exists(p)) Remove(p, FileOps.IsDir(p), removed, failed);
        if (++i == entries.Count / 2 + 1) FaultAt("cleanup.half");
    }
    // Successes here go to a throwaway list, but a failure still counts against finishing.
    Remove(FileOps.Join(root, exe + ".new"), false, new List<object>(), failed);
    // Any failure keeps the journal and legacyExe, so the next run resumes. Only a complete pass
    // deletes the journal and clears legacyExe from the pointer.
    if (failed.Count > 0) { Common.Log("安装根旧文件还有 " + failed.Count + " 项没删掉，下次接着清"); return null; }
    FileOps.DeleteFile(journalPath);
    ptr["legacyExe"] = null;
    Common.WritePointer(root, ptr);
    Common.Log("迁移后清理完成");
    return null;
}

}

// 工具失败：reason 是写进结果的原因码，Message 是 detail。
public class ToolFail : Exception {
    public readonly string reason;
    public ToolFail(string reason, string detail) : base(detail) { this.reason = reason; }
}
