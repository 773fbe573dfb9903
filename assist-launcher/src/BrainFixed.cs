/*
 * Installs a version's Python brain into one fixed directory under the install root, so its path
 * stays the same across versions. Install runs InstallInner, which uses Build to make a sibling
 * staging tree from the version directory. Swap then moves the old directory aside, carries user
 * state across, renames staging into place, writes the link marker and deletes the old tree. When
 * the old directory is in use, StartWaiter records the job in the pending file and launches a copy
 * of this program running RunWait, which retries Swap until it succeeds, times out or is replaced.
 * SweepLeftovers removes pending files and staging or old trees whose owning process has exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

// 内部大脑始终指向的固定目录。
//
// 布局：<root>/resources/assets/python/main。新版本先在同级建 main.new-<pid>/ 临时树：
// 白名单（mutable）文件是独立副本并清掉只读属性，其余文件与版本目录 NTFS 硬链接。
// 切换时旧目录挪成 main.old-<pid>，临时树 rename 成正式名，再写标记、删旧目录。
// 旧目录被占用时交给后台副本，等占用解除再换。

/// <summary>
/// 内部大脑始终指向的固定目录。
///
/// 同一分区内用 NTFS 硬链接建 main.new-&lt;pid&gt;/（mutable 白名单文件是独立副本，清掉只读属性），
/// 旧目录挪走、新目录 rename 进正式名，标记 main.link.json 记下固定的版本。
/// 旧目录里的 mutable 文件复制、carry 项搬进新目录一起带过去。
/// 换不下去时起后台副本（--sxs-brain-fixed-wait）慢慢重试，待铺信息记在 main.pending.json。
/// </summary>
public static class BrainFixed
{
    /// <summary>
    /// Settings for one fixed directory, filled by Parse from a plan or from the spec saved in the
    /// pending file. Mutable entries are relative file paths stored lower-case. skipDirs holds bare
    /// directory names, matched at any depth without regard to case.
    /// </summary>
    public class Spec
    {
        public string exe;
        public string src = DefaultSrc;
        public HashSet<string> mutable = new HashSet<string>();
        public List<string> carry = new List<string>();

        public HashSet<string> skipDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "__pycache__", "logs"
        };

        // 换不下去时起后台慢速赛跑
        public bool defer = true;
        /// <summary>
        /// Seven days is 10080 minutes. WritePending turns this into the waiter's deadline, now
        /// plus 10080 minutes, stored in Unix milliseconds.
        /// </summary>
        public double deferMinutes = TimeSpan.FromDays(7).TotalMinutes;
    }

    // spec 没给 src 时的默认位置
    public const string DefaultSrc = "resources\\assets\\python\\main";

    /// <summary>
    /// A move that fails with this code, or with access denied (what Windows gives while a file
    /// under the directory is open), is reported as "busy", and only "busy" leads to a deferred
    /// retry. Every other error code ends the attempt.
    /// </summary>
    private const int ERR_SHARING_VIOLATION = 32;

    //---------------------------------------------------------------- spec

    static string Lower(string rel)
    {
        // Invariant lower-casing makes "Data\State.json" and "data\state.JSON" the same key, so
        // mutable lookups depend neither on case nor on the current culture.
        return rel.ToLowerInvariant();
    }

    public static Spec Parse(Dictionary<string, object> d, Func<string, string> normRel)
    {
        Spec s = new Spec();
        string src = Common.Str(d, "src");
        // An empty or missing src keeps DefaultSrc. normRel converts the plan's path form into the
        // relative backslash form used everywhere else.
        if (!string.IsNullOrEmpty(src)) s.src = normRel(src);
        s.exe = Common.Str(d, "exe");
        // exe must pass SafeName, or the whole plan is rejected with reason bad-plan. Install
        // reports that as a failed result rather than an exception.
        if (!Common.SafeName(s.exe)) throw new ToolFail("bad-plan", "brainFixedDir.exe invalid");
        // Entries are lower-cased so they match the Lower(child) lookup in Build. Carry entries keep
        // their case because FindCI resolves them.
        foreach (object m in Common.Arr(d, "mutable")) s.mutable.Add(Lower(normRel(m as string)));
        foreach (object c in Common.Arr(d, "carry")) s.carry.Add(normRel(c as string));
        object raw;
        // A skipDirs key holding null keeps the defaults, while any list, even an empty one,
        // replaces them. Clear keeps the set's case-insensitive comparer.
        if (d.TryGetValue("skipDirs", out raw) && raw != null)
        {
            // 显式给了 skipDirs 就以它为准
            s.skipDirs.Clear();
            foreach (object k in Common.Arr(d, "skipDirs")) if (!string.IsNullOrEmpty(k as string)) s.skipDirs.Add((string)k);
        }
        // defer changes only when the value is a real boolean, so a string such as "false" leaves
        // it on.
        if (d.TryGetValue("defer", out raw) && raw is bool) s.defer = (bool)raw;
        if (d.TryGetValue("deferMinutes", out raw) && raw != null)
        {
            try { s.deferMinutes = Convert.ToDouble(raw, CultureInfo.InvariantCulture); }
            catch { /* 坏值忽略，保留默认 */ }
        }
        return s;
    }

    /// <summary>
    /// Writes the spec into the pending file with forward slashes, and RunWait parses it back with
    /// a slash-to-backslash normRel. defer and deferMinutes are not written, so the parsed copy has
    /// their defaults; the pending file carries the deadline itself.
    /// </summary>
    static Dictionary<string, object> SpecToJson(Spec s)
    {
        var m = new Dictionary<string, object>();
        m["src"] = s.src.Replace('\\', '/');
        m["exe"] = s.exe;
        var muts = new List<object>();
        foreach (string x in s.mutable) muts.Add(x.Replace('\\', '/'));
        var car = new List<object>();
        foreach (string x in s.carry) car.Add(x.Replace('\\', '/'));
        var skips = new List<object>();
        foreach (string x in s.skipDirs) skips.Add(x);
        m["mutable"] = muts; m["carry"] = car; m["skipDirs"] = skips;
        return m;
    }

    /// <summary>
    /// Base result that every outcome starts from. Install and InstallInner add ms, counts and
    /// defer keys afterwards.
    /// </summary>
    static Dictionary<string, object> Res(bool ok, string reason, string detail)
    {
        var d = new Dictionary<string, object>();
        d["ok"] = ok;
        d["reason"] = reason;
        d["detail"] = detail;
        return d;
    }

    //---------------------------------------------------------------- 路径

    public static string FixedDir(string root, Spec s)
    {
        // With the default src this is <root>\resources\assets\python\main.
        return FileOps.Join(root, s.src);
    }

    public static string MarkerFile(string root, Spec s)
    {
        string fd = FixedDir(root, s);
        // For the fixed directory ...\python\main the marker is ...\python\main.link.json. It is a
        // sibling, so it is not moved when the directory itself is swapped.
        return FileOps.Join(FileOps.Parent(fd), FileOps.Name(fd) + ".link.json");
    }

    public static string PendingFile(string root, Spec s)
    {
        string fd = FixedDir(root, s);
        // Also a sibling, e.g. ...\python\main.pending.json, so the installer and the waiter read
        // the same file whatever happens to the fixed directory.
        return FileOps.Join(FileOps.Parent(fd), FileOps.Name(fd) + ".pending.json");
    }

    /// <summary>建临时树：非 skip 子目录逐个建；mutable 文件 Copy 后清只读；其余 HardLink。返回 [文件数, 复制数]。</summary>
    static int[] Build(string from, string to, Spec s)
    {
        // Depth-first walk with a stack of paths relative to from, starting with "" for the root
        // itself. Each directory is created in to before its children are pushed, so every later
        // copy or link finds its parent. Any failure throws FsError, and InstallInner then deletes
        // the partial staging tree. For a version holding 200 files, 2 of them mutable, the result
        // is [200, 2].
        int files = 0, copied = 0;
        int err = FileOps.MakeDir(to);
        if (err != 0) throw new FsError("mkdir", to, err);
        var stack = new Stack<string>();
        stack.Push("");
        while (stack.Count > 0)
        {
            string rel = stack.Pop();
            foreach (FsEntry e in (rel.Length == 0 ? FileOps.List(from) : FileOps.List(FileOps.Join(from, rel))))
            {
                string child = rel.Length == 0 ? e.name : rel + "\\" + e.name;
                // Directories that are reparse points are neither created nor entered, so links
                // out of the version tree are not followed.
                if (e.isDir && !e.isReparse)
                {
                    // Checked on the bare name, so a "logs" directory is skipped at every depth
                    // along with everything below it.
                    if (s.skipDirs.Contains(e.name)) continue;
                    err = FileOps.MakeDir(FileOps.Join(to, child));
                    if (err != 0) throw new FsError("mkdir", FileOps.Join(to, child), err);
                    stack.Push(child);
                    continue;
                }
                if (e.isDir) continue; // reparse 目录跳过
                files++;
                string src = FileOps.Join(from, child), dest = FileOps.Join(to, child);
                // child is relative and backslash-joined, e.g. "conf\State.json", and is
                // lower-cased to match the lower-cased mutable entries.
                if (s.mutable.Contains(Lower(child)))
                {
                    // 独立副本：真状态文件后续写入不能穿到版本目录
                    err = FileOps.Copy(src, dest, true);
                    if (err != 0) throw new FsError("copy", dest, err);
                    uint a = FileOps.Attrs(dest);
                    // A copy keeps the read-only bit from the version file, and it is cleared here
                    // so the state file stays writable. INVALID_ATTRS means the attributes could
                    // not be read.
                    if (a != FileOps.INVALID_ATTRS && (a & FileOps.ATTR_READONLY) != 0) FileOps.SetAttrs(dest, a & ~FileOps.ATTR_READONLY);
                    copied++;
                }
                else
                {
                    // The new link at dest shares the version file's data, so nothing is copied.
                    // Hard links need both paths on the same volume; otherwise the error ends the
                    // build.
                    err = FileOps.HardLink(dest, src);
                    if (err != 0) throw new FsError("link", dest, err);
                }
            }
        }
        return new int[] { files, copied };
    }

    //---------------------------------------------------------------- 固定目录里的大小写无关查找

    /// <summary>在 baseDir 里逐段大小写无关地找 rel，找到返回 [绝对路径, 实际 relCase]，找不到（或列目录失败、类型不对）返回 null。</summary>
    static string[] FindCI(string baseDir, string rel)
    {
        string cur = baseDir, actual = "";
        string[] seg = rel.Split('\\');
        for (int i = 0; i < seg.Length; i++)
        {
            FsEntry found = null;
            try
            {
                foreach (FsEntry x in FileOps.List(cur))
                    if (string.Equals(x.name, seg[i], StringComparison.OrdinalIgnoreCase)) { found = x; break; }
            }
            catch
            {
                return null;
            }
            if (found == null) return null;
            bool last = i == seg.Length - 1;
            // Because the last segment must be a file, a carry or mutable entry that names a
            // directory is never found, and Swap skips it.
            if (last != !found.isDir) return null; // 最后一段须是文件，中间段须是目录
            cur = FileOps.Join(cur, found.name);
            actual = actual.Length == 0 ? found.name : actual + "\\" + found.name;
        }
        return new string[] { cur, actual };
    }

    //---------------------------------------------------------------- 切换

    /// <summary>挪开旧目录 → rename 新目录 → 写标记 → 删旧目录。旧目录挪不动（ERROR_SHARING_VIOLATION 或 ERROR_ACCESS_DENIED）返回 busy。carried 返回从旧固定目录带过来的文件数。</summary>
    static string Swap(string root, Spec s, string version, string versionDir, string staging, string oldName, out int carried)
    {
        // The order matters. The old directory moves aside first so its files can be read from
        // oldAbs, user state goes into staging before staging takes the fixed name, and the old
        // tree is deleted only after the marker is written. Both failure returns after the old
        // directory moved put it back under fd. Staging is left for the caller to delete.
        carried = 0;
        string fd = FixedDir(root, s), parent = FileOps.Parent(fd);
        string oldAbs = FileOps.Join(parent, oldName);
        bool hasOld = FileOps.IsDir(fd);
        if (hasOld)
        {
            // A leftover at the old name, e.g. main.old-1234 from an earlier process with the same
            // pid, is deleted first. If it cannot be removed, the swap stops before anything is
            // moved.
            if (FileOps.Exists(oldAbs) && !FileOps.DeleteTree(oldAbs, null))
                return "swap-failed:old name taken";
            int oldErr = FileOps.Move(fd, oldAbs, 0);
            if (oldErr == ERR_SHARING_VIOLATION || oldErr == FileOps.ERR_ACCESS_DENIED) return "busy"; // 旧固定目录被占用，交后台赛跑
            if (oldErr != 0) return "swap-failed:rename old win32 " + oldErr;
        }
        // 旧固定目录里的 mutable 文件复制进 staging，carry 项搬进 staging
        List<string[]> carriedIn = new List<string[]>();
        if (hasOld)
        {
            // State files that the user has written in the old fixed directory replace the fresh
            // copies Build made. The new version keeps the user's state. A copy that fails puts
            // the old fixed directory back and ends the swap, so the user's state is not lost.
            foreach (string rel in s.mutable)
            {
                string[] old = FindCI(oldAbs, rel);
                if (old == null) continue;
                string[] cur = FindCI(staging, rel);
                // The copy lands on Build's fresh copy when one exists, keeping the new version's
                // spelling. Otherwise it takes the old directory's spelling under staging.
                string nd = cur != null ? cur[0] : FileOps.Join(staging, old[1]);
                try
                {
                    FileOps.MakeDirs(FileOps.Parent(nd));
                    FileOps.DeleteFile(nd);
                    int cerr = FileOps.Copy(old[0], nd, true);
                    if (cerr != 0) { FileOps.Move(oldAbs, fd, 0); return "swap-failed:copy " + old[1] + " win32 " + cerr; }
                    uint a = FileOps.Attrs(nd);
                    // Cleared as in Build, so the carried state file stays writable.
                    if (a != FileOps.INVALID_ATTRS && (a & FileOps.ATTR_READONLY) != 0) FileOps.SetAttrs(nd, a & ~FileOps.ATTR_READONLY);
                    carried++;
                }
                catch { }
            }
            foreach (string rel in s.carry)
            {
                string[] old = FindCI(oldAbs, rel);
                if (old == null) continue;
                string[] cur = FindCI(staging, rel);
                string nd = cur != null ? cur[0] : FileOps.Join(staging, old[1]);
                FileOps.MakeDirs(FileOps.Parent(nd));
                // Replace moves the item out of the old tree into staging. Only items moved with
                // result 0 are counted and remembered for rollback; an item that fails to move is
                // skipped.
                if (FileOps.Replace(old[0], nd) == 0) { carriedIn.Add(new string[] { old[0], nd }); carried++; }
            }
        }
        int err = FileOps.Move(staging, fd, 0);
        if (err != 0)
        {
            // 新目录换不进去：搬过去的 carry 项退回，旧固定目录退回原名
            foreach (string[] b in carriedIn) FileOps.Move(b[1], b[0], FileOps.MOVE_REPLACE);
            if (hasOld) FileOps.Move(oldAbs, fd, 0);
            return "swap-failed:rename new win32 " + err;
        }
        bool markOk = true;
        try
        {
            var marker = new Dictionary<string, object>();
            marker["schema"] = 1;
            marker["version"] = version;
            marker["exe"] = s.exe;
            marker["versionDir"] = versionDir;
            // Milliseconds since the Unix epoch, in UTC.
            marker["at"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            FileOps.WriteAtomic(MarkerFile(root, s), Common.Bytes(marker));
        }
        catch (Exception e)
        {
            markOk = false;
            Common.Log("固定目录标记没写上：" + e.Message);
        }
        if (hasOld)
        {
            var busy = new List<string>();
            // busy collects the paths that could not be removed. The partial tree keeps its
            // .old-<pid> name, so SweepLeftovers can match it later.
            if (!FileOps.DeleteTree(oldAbs, busy))
                Common.Log("旧固定目录没删干净（留给 --sxs-gc）：" + string.Join("; ", busy.ToArray()));
        }
        // A marker that was not written does not undo the swap, and InstallInner counts
        // marker-write-failed as success.
        return markOk ? "relinked" : "marker-write-failed";
    }

    //---------------------------------------------------------------- 铺设入口

    /// <summary>铺固定目录。返回键：ok, reason, detail, files, copied, carried, deferred, waiterPid, ms。</summary>
    public static Dictionary<string, object> Install(string root, string version, string versionDir, Spec s)
    {
        // Exceptions from the work itself do not escape: a ToolFail keeps its own reason, and
        // anything else becomes io-error with the exception type and message. The elapsed time is
        // added to every result, and the whole result is logged as JSON.
        Stopwatch sw = Stopwatch.StartNew();
        Dictionary<string, object> r;
        try
        {
            r = InstallInner(root, version, versionDir, s);
        }
        catch (ToolFail tf)
        {
            r = Res(false, tf.reason, tf.Message);
        }
        catch (Exception e)
        {
            r = Res(false, "io-error", e.GetType().Name + " " + e.Message);
        }
        r["ms"] = sw.ElapsedMilliseconds;
        Common.Log("内部大脑固定目录：" + Common.Json.Serialize(r));
        return r;
    }

    static Dictionary<string, object> InstallInner(string root, string version, string versionDir, Spec s)
    {
        string whyP;
        Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
        // A pointer that still names legacyExe blocks the install entirely, and nothing on disk is
        // touched.
        if (ptr != null && !string.IsNullOrEmpty(Common.Str(ptr, "legacyExe")))
        {
            // 老布局还没迁移干净，固定目录留给迁移去铺
            return Res(false, "migration-not-cleaned", null);
        }
        string src = FileOps.Join(versionDir, s.src);
        string exe = FileOps.Join(src, s.exe);
        // The brain exe must exist in the version directory, e.g.
        // <versionDir>\resources\assets\python\main\<exe>, before any staging work starts.
        if (!FileOps.IsFile(exe)) return Res(false, "version-brain-missing", exe);

        string fd = FixedDir(root, s), parent = FileOps.Parent(fd), name = FileOps.Name(fd);
        Dictionary<string, object> marker = Common.ReadJson(MarkerFile(root, s));
        // A marker naming this version is not enough on its own. The fixed exe must also be the
        // same file as the version's exe; otherwise the tree is rebuilt.
        if (Common.Str(marker, "version") == version && FileOps.SameFile(FileOps.Join(fd, s.exe), exe))
        {
            // 标记说这版已固定，且固定目录里的 exe 就是版本目录的那个文件
            return Res(true, "marker-hit", null);
        }

        int pid = Process.GetCurrentProcess().Id;
        // Staging and old names carry this process id, e.g. main.new-1234 and main.old-1234, so
        // concurrent installers use distinct names and SweepLeftovers can check whether the owner
        // still runs.
        string staging = FileOps.Join(parent, name + ".new-" + pid);
        int merr = FileOps.MakeDirs(parent);
        if (merr != 0) return Res(false, "link-failed", "mkdir win32 " + merr);
        FileOps.DeleteTree(staging, null); // 本 PID 自己的残壳，缺了跳过
        int[] cnt;
        try
        {
            cnt = Build(src, staging, s);
        }
        catch (Exception e)
        {
            FileOps.DeleteTree(staging, null);
            return Res(false, "link-failed", e.Message);
        }

        int carried;
        string outcome = Swap(root, s, version, versionDir, staging, name + ".old-" + pid, out carried);
        Dictionary<string, object> r;
        if (outcome == "relinked" || outcome == "marker-write-failed")
        {
            // Removing the pending file means a waiter that is still running no longer finds its
            // marker. RunWait then deletes its own staging and exits.
            r = Res(true, outcome, null);
            FileOps.DeleteFile(PendingFile(root, s)); // 旧赛跑作废
        }
        else if (outcome == "busy" && s.defer)
        {
            r = Res(false, "fixed-dir-busy", "the running brain holds the fixed directory; deferred to a background copy");
            // Only the staging directory's name is stored, and RunWait joins it back onto the
            // fixed directory's parent.
            int wp = StartWaiter(root, version, versionDir, s, FileOps.Name(staging));
            r["deferred"] = wp > 0;
            if (wp > 0) r["waiterPid"] = wp;
            else FileOps.DeleteTree(staging, null);
        }
        else
        {
            FileOps.DeleteTree(staging, null);
            // Swap failures carry their detail after the first colon: "swap-failed:rename new
            // win32 5" becomes reason swap-failed with detail "rename new win32 5". A busy result
            // reaches this branch only when defer is off.
            r = outcome == "busy" ? Res(false, "fixed-dir-busy", null) : Res(false, "swap-failed", outcome.Substring(outcome.IndexOf(':') + 1));
            r["deferred"] = false;
        }
        // The counts come from Build and are added to every result that gets past the build step,
        // failures included.
        r["files"] = cnt[0];
        r["copied"] = cnt[1];
        r["carried"] = carried;
        return r;
    }

    static void WritePending(string root, string version, string versionDir, Spec s, string staging, int waiterPid)
    {
        var m = new Dictionary<string, object>();
        m["schema"] = 1;
        m["version"] = version;
        m["versionDir"] = versionDir;
        m["staging"] = staging;
        m["spec"] = SpecToJson(s);
        // Deadline in Unix milliseconds. With the default 10080 minutes it is now plus 604,800,000
        // ms, and the file is rewritten as a whole through WriteAtomic.
        m["deadline"] = (long)(DateTime.UtcNow.AddMinutes(s.deferMinutes) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        m["waiterPid"] = waiterPid;
        FileOps.WriteAtomic(PendingFile(root, s), Common.Bytes(m));
    }

    /// <summary>先落待铺标记再起后台副本，起得来才把 pid 补进去并返回它；起不来返回 0，由调用方清掉 staging。</summary>
    static int StartWaiter(string root, string version, string versionDir, Spec s, string staging)
    {
        try
        {
            // Written first with waiterPid 0 so the file exists before the child starts, then
            // again with the child's pid. RunWait proceeds only once the pid in the file equals
            // its own.
            WritePending(root, version, versionDir, s, staging, 0);
            // The child gets the root and the forward-slash src so it can find the pending file,
            // and it runs from the system directory.
            int pid = Common.StartNoInherit(Common.SelfPath(),
                new string[] { "--sxs-brain-fixed-wait", root, s.src.Replace('\\', '/') },
                Environment.SystemDirectory);
            WritePending(root, version, versionDir, s, staging, pid);
            Common.Log("固定目录被占用，已交给后台副本 pid=" + pid);
            return pid;
        }
        catch (Exception e)
        {
            // 起不来就撤掉待铺标记
            Common.Log("后台副本没起来：" + e.Message);
            FileOps.DeleteFile(PendingFile(root, s));
            return 0;
        }
    }

    //---------------------------------------------------------------- 后台副本

    /// <summary>后台副本入口：等待铺标记写上本 pid，然后每 300 毫秒试一次切换，直到换成功或失败；标记不再属于本副本、超过 deadline、指针已换成别的版本或 staging 没了就放弃。总是返回 0。</summary>
    public static int RunWait(string rootArg, string srcArg)
    {
        // Runs in the background copy. The exit code is always 0 and carries nothing; the outcome
        // goes only to tool.log.
        string root;
        try { root = Common.NormalizeRoot(rootArg); }
        catch { return 0; }
        Common.SetLog(FileOps.Join(Common.DefaultStateDir(root), "tool.log"), Common.ToolLogCap);
        Spec s = new Spec();
        // This default Spec only locates the pending file. The spec used for the swap is parsed
        // from that file.
        if (!string.IsNullOrEmpty(srcArg)) s.src = srcArg.Replace('/', '\\');
        string pendingFile = PendingFile(root, s);
        int mypid = Process.GetCurrentProcess().Id;
        Common.Log(Common.Marker + " 固定目录后台副本开始，安装根 " + root);
        Dictionary<string, object> pend = null;
        // 父进程起好本副本后才把 pid 补进待铺标记，最多等 10 秒
        for (int w = 0; w < 100; w++)
        {
            // Up to 100 polls, 100 ms apart, so about 10 seconds for the parent to write this
            // process's pid.
            pend = Common.ReadJson(pendingFile);
            if (pend != null && Common.Num(pend, "waiterPid", 0) == mypid) break;
            pend = null;
            Thread.Sleep(100);
        }
        if (pend == null) { Common.Log("待铺标记不是给本副本的，退出"); return 0; }
        Dictionary<string, object> pspec = pend["spec"] as Dictionary<string, object>;
        Spec spec;
        try { spec = Parse(pspec, p => p.Replace('/', '\\')); }
        catch { Common.Log("待铺标记读不懂，放弃"); FileOps.DeleteFile(pendingFile); return 0; }
        string version = Common.Str(pend, "version");
        string versionDir = Common.Str(pend, "versionDir");
        // The pending file holds only the staging name, e.g. main.new-1234, which is joined onto
        // the fixed directory's parent.
        string staging = FileOps.Join(FileOps.Parent(FixedDir(root, spec)), Common.Str(pend, "staging"));
        long deadline = Common.Num(pend, "deadline", 0);
        // The old name uses the waiter's own pid, so it differs from the installer's
        // main.old-<pid>.
        string oldName = FileOps.Name(FixedDir(root, spec)) + ".old-" + mypid;
        int carriedSum;
        string r;
        do
        {
            // Each round sleeps 300 ms first, then confirms the pending file still names this
            // waiter before trying the swap.
            Thread.Sleep(300);
            Dictionary<string, object> latest = Common.ReadJson(pendingFile);
            if (latest == null || Common.Num(latest, "waiterPid", 0) != mypid)
            {
                // 标记被别的进程换了就别删 staging
                if (latest == null || Common.Str(latest, "staging") != FileOps.Name(staging)) FileOps.DeleteTree(staging, null);
                Common.Log("待铺标记已不是本副本的，退出");
                return 0;
            }
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            string whyP;
            Dictionary<string, object> ptr = Common.ReadPointer(root, out whyP);
            // The give-up checks run in order: deadline passed, pointer now names another current
            // version, staging gone. A missing pointer does not count as superseded.
            string gone = null;
            if (now > deadline) gone = "deadline";
            else if (ptr != null && Common.Str(ptr, "current") != version) gone = "superseded";
            else if (!FileOps.IsDir(staging)) gone = "staging-missing";
            if (gone != null)
            {
                FileOps.DeleteTree(staging, null);
                FileOps.DeleteFile(pendingFile);
                Common.Log("固定目录后台副本放弃：" + gone);
                return 0;
            }
            // A busy result repeats the loop, and any other result ends it.
            r = Swap(root, spec, version, versionDir, staging, oldName, out carriedSum);
        } while (r == "busy");
        // A failed swap leaves staging behind, so it is deleted here. The pending file is removed
        // in every case.
        if (r != "relinked" && r != "marker-write-failed") FileOps.DeleteTree(staging, null);
        FileOps.DeleteFile(pendingFile);
        Common.Log("固定目录后台副本结束：" + r + "，带过去 " + carriedSum + " 个文件");
        return 0;
    }

    //---------------------------------------------------------------- 残壳清扫（进 --sxs-gc）

    /// <summary>清扫遗留：后台副本已不在时删待铺标记；.new-/.old- 残壳在其 pid 已死且不是活着的后台副本的 staging 时删掉，否则记进 kept。</summary>
    public static void SweepLeftovers(string root, List<object> removed, List<object> failed, List<object> kept, Func<int, bool> alive)
    {
        // Only the default src location is swept. A pending file whose waiter is alive is kept,
        // together with that waiter's staging; otherwise the pending file is deleted and added to
        // removed.
        Spec s = new Spec(); // 默认位置
        string fd = FixedDir(root, s);
        string parent = FileOps.Parent(fd), name = FileOps.Name(fd);
        if (!FileOps.IsDir(parent)) return;
        string pendingFile = PendingFile(root, s);
        Dictionary<string, object> pend = Common.ReadJson(pendingFile);
        int wp = (int)Common.Num(pend, "waiterPid", 0);
        bool pbusy = wp > 0 && alive(wp);
        string ps = pbusy ? Common.Str(pend, "staging") : null;
        if (pend != null && !pbusy && FileOps.DeleteFile(pendingFile) == 0) removed.Add(pendingFile);
        // Matches e.g. main.new-1234 or MAIN.old-77, ignoring case. The pid is the second group.
        Regex rx = new Regex("^" + Regex.Escape(name) + @"\.(new|old)-(\d+)$", RegexOptions.IgnoreCase);
        foreach (FsEntry e in FileOps.List(parent))
        {
            if (!e.isDir) continue;
            Match m = rx.Match(e.name);
            if (!m.Success) continue;
            int pid;
            // Digits too large for int leave pid at 0, so such a directory counts as unowned and
            // is deleted.
            int.TryParse(m.Groups[2].Value, out pid);
            // ps is compared exactly, so the waiter's staging is kept only under the exact name
            // the pending file recorded.
            if (e.name == ps || (pid > 0 && alive(pid))) { kept.Add(e.name); continue; }
            var busy = new List<string>();
            // Adds nothing once failed already holds 50 entries, counting entries put there before
            // this call.
            if (FileOps.DeleteTree(FileOps.Join(parent, e.name), busy)) removed.Add(FileOps.Join(parent, e.name));
            else foreach (string b in busy) if (failed.Count < 50) failed.Add(b);
        }
    }
}
