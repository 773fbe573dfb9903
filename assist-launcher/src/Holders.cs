/*
 * Diagnoses why a path cannot be moved or deleted: which other processes hold it open, and whether
 * this process can open it for delete or add to and delete from its parent. Describe runs these
 * probes and, for a directory tree, asks the kernel through PidsUsing which processes use each
 * entry, stopping at 30000 entries or 8 seconds. Summary squeezes the result into one line, and
 * SafeSummary turns any diagnosis error into a one-line text instead. RunWhoHolds emits the full
 * result as JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

// 换壳失败诊断：谁拿着目录 + 这个目录自己有没有删的资格。
//
// PidsUsing：NtQueryInformationFile(FileProcessIdsUsingFileInformation)，只用 FILE_READ_ATTRIBUTES 打开。
// Describe 扫目录树时有条目数和耗时上限，不会让换壳整个停摆。
public static class Holders
{
    /// <summary>
    /// This process is dropped from every holder list, since the handle opened for each query
    /// belongs to it.
    /// </summary>
    private static readonly long SelfPid = Process.GetCurrentProcess().Id;

    /// <summary>
    /// Information class 47 returns a count followed by an array of pointer-sized process ids.
    /// </summary>
    private const int FileProcessIdsUsingFileInformation = 47;
    private const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint ACCESS_DELETE = 0x00010000;
    private const uint FILE_ADD_FILE = 0x0002;
    private const uint FILE_ADD_SUBDIRECTORY = 0x0004;
    private const uint FILE_DELETE_CHILD = 0x0040;
    private const uint SHARE_ALL = 0x7;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// Backup semantics let CreateFileW open directories, and open-reparse-point makes a link
    /// itself the subject rather than its target.
    /// </summary>
    private const uint FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FLAG_OPEN_REPARSE_POINT = 0x00200000;
    public const int TreeMaxItems = 30000;
    public const int TreeMaxMs = 8000;

    [StructLayout(LayoutKind.Sequential)]
    private struct IO_STATUS_BLOCK { public IntPtr Status, Information; }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationFile(
        SafeFileHandle h, out IO_STATUS_BLOCK io, IntPtr buf, int len, int cls);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);

    /// <summary>返回占用 path 的进程 pid 列表（已剔除本进程）；失败时返回 null、err 为 Win32 错误码或 NT 状态码。</summary>
    public static List<long> PidsUsing(string path, out int err)
    {
        err = 0;
        // Only FILE_READ_ATTRIBUTES is requested, an access right that other handles' sharing
        // modes do not restrict.
        SafeFileHandle h = CreateFileW(FileOps.ToLongPath(path), FILE_READ_ATTRIBUTES,
            SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
            FLAG_BACKUP_SEMANTICS | FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        if (h.IsInvalid) { err = Marshal.GetLastWin32Error(); h.Dispose(); return null; }
        try
        {
            // The buffer grows 1024, 4096, 16384, 65536, then 262144 bytes. After five length
            // mismatches the query gives up with that status as err.
            int cap = 1024;
            for (int tries = 0; tries < 5; tries++)
            {
                IntPtr buf = Marshal.AllocHGlobal(cap);
                try
                {
                    IO_STATUS_BLOCK io;
                    int r = NtQueryInformationFile(h, out io, buf, cap, FileProcessIdsUsingFileInformation);
                    if (r == STATUS_INFO_LENGTH_MISMATCH) { cap *= 4; continue; }
                    if (r < 0) { err = r; return null; }
                    // NumberOfProcessIdsInList 之后，ProcessIdList[] 从指针宽度处开始
                    int n = Marshal.ReadInt32(buf);
                    var list = new List<long>();
                    for (int i = 0, o = IntPtr.Size; i < n && o + IntPtr.Size <= cap; i++, o += IntPtr.Size)
                    {
                        long pid = Marshal.ReadIntPtr(buf, o).ToInt64();
                        if (pid != SelfPid && !list.Contains(pid)) list.Add(pid);
                    }
                    return list;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            err = STATUS_INFO_LENGTH_MISMATCH; // 几次扩容仍不够就放弃
            return null;
        }
        finally { h.Dispose(); }
    }

    /// <summary>按某访问权打开一次再关掉，返回 Win32 错误码（0=通）。</summary>
    public static int OpenProbe(string path, uint access)
    {
        SafeFileHandle h = CreateFileW(FileOps.ToLongPath(path), access, SHARE_ALL, IntPtr.Zero, OPEN_EXISTING,
            FLAG_BACKUP_SEMANTICS | FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        // The handle is closed straight away. Only whether the open worked is kept, with 0 for
        // success.
        int err = h.IsInvalid ? Marshal.GetLastWin32Error() : 0;
        h.Dispose();
        return err;
    }

    public static string ProcessName(long pid)
    {
        // Returns "?" when the process has exited or cannot be read.
        try { using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName + ".exe"; }
        catch { return "?"; }
    }

    /// <summary>
    /// Per-process tally: count is how many scanned entries the process holds, and sample is the
    /// first relative path seen, "." for the root.
    /// </summary>
    private class Holder { public long pid; public int count; public string sample; }

    /// <summary>诊断成一行摘要；出错时只返回一行说明，绝不让换壳流程崩掉。</summary>
    public static string SafeSummary(string path, bool tree)
    {
        try { return Summary(Describe(path, tree)); }
        catch (Exception e) { return "diag{failed " + e.GetType().Name + ": " + e.Message + "}"; }
    }

    public static Dictionary<string, object> Describe(string path, bool tree)
    {
        Stopwatch sw = Stopwatch.StartNew();
        var d = new Dictionary<string, object>();
        // A missing path still yields a result: exists is false, and attrs is -1 through the
        // unchecked cast of ulong.MaxValue.
        uint attrs = FileOps.Attrs(path);
        d["path"] = path;
        d["exists"] = attrs != FileOps.INVALID_ATTRS;
        d["attrs"] = (long)(attrs == FileOps.INVALID_ATTRS ? ulong.MaxValue : attrs);
        d["readOnly"] = attrs != FileOps.INVALID_ATTRS && (attrs & FileOps.ATTR_READONLY) != 0;
        // Each probe stores a Win32 error code, with 0 meaning the open worked: delete access on
        // the path, then add-file/add-subdirectory and delete-child on the parent.
        d["deleteOpen"] = OpenProbe(path, ACCESS_DELETE);
        d["parentAdd"] = OpenProbe(FileOps.Parent(path), FILE_ADD_FILE | FILE_ADD_SUBDIRECTORY);
        d["parentDeleteChild"] = OpenProbe(FileOps.Parent(path), FILE_DELETE_CHILD);

        var agg = new Dictionary<long, Holder>();
        // "" stands for path itself, so the root is always queried first, even when no walk
        // happens.
        var names = new List<string> { "" };
        bool truncated = false;
        // The tree is walked only when the path exists and has the directory attribute.
        if (tree && attrs != FileOps.INVALID_ATTRS && (attrs & FileOps.ATTR_DIRECTORY) != 0)
        {
            var dirs = new List<KeyValuePair<string, FsEntry>>();
            var errs = new List<string>();
            try { FileOps.Walk(path, dirs, errs); }
            catch (Exception e) { d["walkError"] = e.Message; }
            names.AddRange(errs);
            // Walk's error strings and directory keys are all joined onto path and queried the
            // same way.
            foreach (var kv in dirs) names.Add(kv.Key);
        }
        int items = 0, failed = 0, firstErr = 0;
        foreach (string rel in names)
        {
            // The limits are checked before each query, so one slow query can carry the time past
            // 8000 ms. truncated is then set, and total still reports every collected name.
            if (items >= TreeMaxItems || sw.ElapsedMilliseconds > TreeMaxMs) { truncated = true; break; }
            items++;
            int err;
            List<long> pids = PidsUsing(rel.Length == 0 ? path : FileOps.Join(path, rel), out err);
            // Failed queries are counted, and only the first error code is kept.
            if (pids == null) { failed++; if (firstErr == 0) firstErr = err; continue; }
            foreach (long pid in pids)
            {
                Holder h;
                if (!agg.TryGetValue(pid, out h))
                    agg[pid] = h = new Holder { pid = pid, sample = (rel.Length == 0 ? "." : rel) };
                h.count++;
            }
        }
        var holders = new List<object>();
        foreach (Holder h in agg.Values)
        {
            var m = new Dictionary<string, object>();
            m["pid"] = h.pid; m["name"] = ProcessName(h.pid); m["count"] = h.count; m["sample"] = h.sample;
            holders.Add(m);
        }
        d["holders"] = holders;
        d["scanned"] = items;
        d["total"] = names.Count;
        d["truncated"] = truncated;
        d["queryFailed"] = failed;
        d["queryFirstError"] = firstErr;
        d["ms"] = sw.ElapsedMilliseconds;
        return d;
    }

    public static string Summary(Dictionary<string, object> d)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("diag{delete=").Append(d["deleteOpen"]);
        sb.Append(" parentAdd=").Append(d["parentAdd"]);
        sb.Append(" parentDeleteChild=").Append(d["parentDeleteChild"]);
        sb.Append(" readOnly=").Append((bool)d["readOnly"] ? 1 : 0);
        sb.Append(" holders=");
        var hs = (List<object>)d["holders"];
        if (hs.Count == 0) sb.Append("none");
        // At most six holders are printed, and the rest appear as ",+N". A sample longer than 60
        // characters keeps its last 59 behind an ellipsis, 60 in all.
        for (int i = 0; i < hs.Count && i < 6; i++)
        {
            var h = (Dictionary<string, object>)hs[i];
            if (i > 0) sb.Append(',');
            string s = (string)h["sample"];
            if (s.Length > 60) s = "…" + s.Substring(s.Length - 59);
            sb.Append(h["name"]).Append('#').Append(h["pid"]).Append('x').Append(h["count"]).Append('(').Append(s).Append(')');
        }
        if (hs.Count > 6) sb.Append(",+").Append(hs.Count - 6);
        sb.Append(" scanned=").Append(d["scanned"]).Append('/').Append(d["total"]);
        if ((bool)d["truncated"]) sb.Append(" truncated");
        if ((int)d["queryFailed"] > 0) sb.Append(" queryFailed=").Append(d["queryFailed"]).Append("(").Append(d["queryFirstError"]).Append(")");
        sb.Append(" ms=").Append(d["ms"]).Append('}');
        return sb.ToString();
    }

    public static int RunWhoHolds(string path, bool tree, string resultFile)
    {
        Dictionary<string, object> r;
        try
        {
            // The path is made absolute with backslashes before the probes.
            r = Describe(Path.GetFullPath(path).Replace('/', '\\'), tree);
            r["ok"] = true;
        }
        catch (Exception e)
        {
            r = new Dictionary<string, object>();
            r["ok"] = false;
            r["path"] = path;
            r["error"] = e.GetType().Name + ": " + e.Message;
        }
        // The same JSON bytes go to resultFile when one is given and to standard output followed
        // by a newline. The exit code is 0 even when ok is false.
        byte[] b = Common.Bytes(r);
        if (!string.IsNullOrEmpty(resultFile)) FileOps.Write(resultFile, b, true);
        using (Stream o = Console.OpenStandardOutput()) { o.Write(b, 0, b.Length); o.WriteByte(10); }
        return 0;
    }
}
