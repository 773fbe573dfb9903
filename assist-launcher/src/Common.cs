/*
 * Shared helpers for the launcher: a size-capped append log, lenient accessors over
 * JavaScriptSerializer dictionaries, single-segment name checks, a per-install-root identity and
 * state directory, the current.json pointer and trial.json record, version and glob matching, and
 * a CreateProcessW wrapper. The log path and cap are static state set by SetLog, and Log does
 * nothing until then. The JSON readers return null, false, a fallback or an empty list instead of
 * throwing, so callers branch on missing data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// 共用的基础：JSON、日志、指针、版本比较，以及不继承句柄的子进程启动。
public static class Common
{
    // 写进本地产物的标记串；HasMarker 按其前缀识别。
    public const string Marker = "assist-sxs-launcher:1";

    public const string LauncherRel = @"resources\assets\launcher\assist-launcher.exe";
    public const string PointerName = "current.json";
    public const string OkMarkerName = ".sxs-ok.json";
    public const string JournalName = "migrate-journal.json";
    public const string LockName = ".stage.lock";

    // 日志大小上限。
    public const long LauncherLogCap = 256 * 1024;
    public const long ToolLogCap = 512 * 1024;

    /// <summary>
    /// The length limit is raised so large documents are not rejected; Utf8 writes no byte-order
    /// mark.
    /// </summary>
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// Mirrors the Win32 STARTUPINFOW layout; only cb is filled in, so no STARTF flags are set and
    /// the handle fields are ignored.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr procAttrs, IntPtr threadAttrs,
        bool inheritHandles, uint flags, IntPtr env, string cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    // ---------------- 日志 ----------------
    private static string logFile;
    /// <summary>
    /// An empty path turns logging off, and a cap of zero or less turns folding off; a failure
    /// creating the parent directory is ignored.
    /// </summary>
    private static long logCap;
    public static void SetLog(string file, long cap) { logFile = file; logCap = cap; if (string.IsNullOrEmpty(file)) return; try { FileOps.MakeDirs(FileOps.Parent(file)); } catch { } }
    public static void Log(string m)
    {
        if (string.IsNullOrEmpty(logFile)) return;
        try
        {
            // With the 256 KiB launcher cap, a 300 KiB file is cut to its last 128 KiB, and then
            // everything through the first newline in that slice is dropped; if there is no
            // newline, nl is -1 and all 128 KiB are kept.
            if (logCap > 0 && FileOps.IsFile(logFile) && FileOps.Size(logFile) > logCap)
            {
                // 折叠：留后半，丢掉开头不完整的那一行。
                byte[] all = FileOps.ReadAll(logFile);
                int keep = (int)(logCap / 2);
                byte[] tail = new byte[keep];
                Array.Copy(all, all.Length - keep, tail, 0, keep);
                int nl = Array.IndexOf(tail, (byte)10);
                byte[] trimmed = new byte[keep - nl - 1];
                Array.Copy(tail, nl + 1, trimmed, 0, trimmed.Length);
                File.WriteAllBytes(logFile, trimmed);
            }
            // The pid on each line separates output from several processes that share one file;
            // any I/O error is swallowed.
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" +
                Process.GetCurrentProcess().Id + "] " + m + "\r\n", Utf8);
        }
        catch { }
    }

    // ---------------- JSON ----------------
    public static byte[] Bytes(object value) { return Utf8.GetBytes(Json.Serialize(value)); }

    /// <summary>
    /// Null text is treated as empty and a leading BOM is stripped; a top-level value that is not
    /// an object yields null, while malformed JSON throws.
    /// </summary>
    public static Dictionary<string, object> ParseObject(string text)
    {
        return Json.DeserializeObject((text ?? "").TrimStart('\uFEFF')) as Dictionary<string, object>;
    }
    /// <summary>
    /// A missing file and a read or parse failure both give null.
    /// </summary>
    public static Dictionary<string, object> ReadJson(string file)
    {
        try { return FileOps.IsFile(file) ? ParseObject(FileOps.ReadText(file)) : null; }
        catch { return null; }
    }
    /// <summary>
    /// Non-strings are formatted with the invariant culture, so the number 3 gives "3" and true
    /// gives "True".
    /// </summary>
    public static string Str(Dictionary<string, object> d, string key)
    {
        object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
        string s = v as string;
        return s != null ? s : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only a real JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    public static bool Flag(Dictionary<string, object> d, string key)
    {
        object v; return d != null && d.TryGetValue(key, out v) && v is bool && (bool)v;
    }
    public static long Num(Dictionary<string, object> d, string key, long fallback)
    {
        object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
        try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }
    /// <summary>
    /// Never returns null; a string is not split into characters, and a scalar gives an empty list.
    /// </summary>
    public static List<object> Arr(Dictionary<string, object> d, string key)
    {
        List<object> list = new List<object>();
        object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return list;
        IEnumerable seq = v as IEnumerable;
        if (seq == null || v is string) return list;
        foreach (object item in seq) list.Add(item);
        return list;
    }

    // ---------------- 路径与版本 ----------------
    // 检查是否为安全的单段文件或目录名。
    public static bool SafeName(string s)
    {
        // A leading dot rules out "." and ".."; the character set covers separators, the drive
        // colon and wildcards, so the name cannot leave the directory it is joined to.
        if (string.IsNullOrEmpty(s) || s.Length > 120) return false;
        if (s[0] == '.' || s.EndsWith(".") || s.EndsWith(" ")) return false;
        return s.IndexOfAny(new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0;
    }

    // 本进程映像路径取自入口程序集，不读环境变量。
    public static string SelfPath()
    {
        return Assembly.GetEntryAssembly().Location;
    }

    // 规范化安装根：补全路径、统一反斜杠，盘符根以外去掉尾部反斜杠。
    public static string NormalizeRoot(string root)
    {
        // "D:/apps/x/" becomes "D:\apps\x", while "C:\" keeps its backslash.
        string full = Path.GetFullPath(root).Replace('/', '\\');
        return full.Length <= 3 ? full : full.TrimEnd('\\');
    }

    // 安装根 → 身份：ASCII 小写后的 UTF-8 哈希取前 16 个十六进制。
    public static string RootId(string root)
    {
        // Only A–Z are lowered, so the result does not depend on culture; "C:\App\" and "c:/app"
        // give the same id. The value is the first 16 hex digits of SHA-1.
        char[] chars = root.Replace('/', '\\').TrimEnd('\\').ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] >= 'A' && chars[i] <= 'Z') chars[i] = (char)(chars[i] + 32);
        }
        string s = new string(chars);
        using (SHA1 sha = SHA1.Create()) { return FileOps.Hex(sha.ComputeHash(Utf8.GetBytes(s))).Substring(0, 16); }
    }

    /// <summary>
    /// APPDATA wins over the shell folder when it is set; each root gets its own directory named by
    /// RootId.
    /// </summary>
    public static string DefaultStateDir(string root)
    {
        string appdata = Environment.GetEnvironmentVariable("APPDATA");
        if (string.IsNullOrEmpty(appdata)) appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return FileOps.Join(appdata, @"assist\update\sxs\" + RootId(root));
    }

    /// <summary>
    /// Searches the raw bytes for the marker prefix encoded as UTF-16LE, so any suffix after the
    /// colon matches; empty files, files over 8 MiB and unreadable files give false.
    /// </summary>
    public static bool HasMarker(string file)
    {
        try
        {
            if (!FileOps.IsFile(file)) return false;
            long size = FileOps.Size(file);
            if (size <= 0 || size > 8 * 1024 * 1024) return false;
            byte[] data = FileOps.ReadAll(file);
            byte[] needle = Encoding.Unicode.GetBytes("assist-sxs-launcher:");
            for (int i = 0; i + needle.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && data[i + j] == needle[j]) j++;
                if (j == needle.Length) return true;
            }
            return false;
        }
        catch { return false; }
    }

    // ---------------- 指针 ----------------
    public static Dictionary<string, object> ReadPointer(string root, out string why)
    {
        // When null is returned, why holds a short reason; on success it stays null.
        why = null;
        string file = FileOps.Join(root, PointerName);
        Dictionary<string, object> p;
        try
        {
            if (!FileOps.IsFile(file)) { why = "pointer missing"; return null; }
            p = ParseObject(FileOps.ReadText(file));
        }
        catch (Exception e) { why = "pointer unreadable: " + e.GetType().Name + " " + e.Message; return null; }
        if (p == null) { why = "pointer is not an object"; return null; }
        if (!SafeName(Str(p, "current")) || !SafeName(Str(p, "exe"))) { why = "pointer incomplete"; return null; }
        // 可选字段的名字不安全时当作未填。
        string previous = Str(p, "previous");
        if (!string.IsNullOrEmpty(previous) && !SafeName(previous)) p["previous"] = null;
        string legacy = Str(p, "legacyExe");
        if (!string.IsNullOrEmpty(legacy) && !SafeName(legacy)) p["legacyExe"] = null;
        return p;
    }
    /// <summary>
    /// Empty optional names are stored as JSON null; schema is fixed at 1.
    /// </summary>
    public static Dictionary<string, object> NewPointer(string current, string previous, string exe, string failed, string legacyExe)
    {
        Dictionary<string, object> p = new Dictionary<string, object>();
        p["schema"] = 1;
        p["current"] = current;
        p["previous"] = string.IsNullOrEmpty(previous) ? null : previous;
        p["exe"] = exe;
        p["failed"] = string.IsNullOrEmpty(failed) ? null : failed;
        p["legacyExe"] = string.IsNullOrEmpty(legacyExe) ? null : legacyExe;
        return p;
    }
    public static void WritePointer(string root, Dictionary<string, object> p)
    {
        FileOps.WriteAtomic(FileOps.Join(root, PointerName), Bytes(p));
    }

    // 试用记账：trial.json 记 version、attempts、confirmed、rolledBack。
    public static Dictionary<string, object> ReadTrial(string stateDir)
    {
        return ReadJson(FileOps.Join(stateDir, "trial.json"));
    }
    /// <summary>
    /// If stateDir cannot be created, it throws FsError with the native code; each call rewrites
    /// the whole record.
    /// </summary>
    public static void WriteTrial(string stateDir, string version, long attempts, bool confirmed, string rolledBack)
    {
        Dictionary<string, object> t = new Dictionary<string, object>();
        t["version"] = version;
        t["attempts"] = attempts;
        t["confirmed"] = confirmed;
        t["rolledBack"] = string.IsNullOrEmpty(rolledBack) ? null : rolledBack;
        int rc = FileOps.MakeDirs(stateDir);
        if (rc != 0) throw new FsError("mkdir", stateDir, rc);
        FileOps.WriteAtomic(FileOps.Join(stateDir, "trial.json"), Bytes(t));
    }

    // 点分数字比较，缺失段当 0；同号再比 -repairN 后缀（N 至少为 1），最后按序数比。
    private static int[] VersionKey(string v)
    {
        // A part that is not an integer becomes 0 because TryParse zeroes its output, so
        // "1.2.0-beta" gives [1,2,0,0].
        string[] parts = v.Split(new char[] { '.', '-', '+' });
        int[] key = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++) int.TryParse(parts[i], out key[i]);
        return key;
    }
    /// <summary>
    /// "2.1-repair3" gives "2.1" and 3; "2.1-repair0" gives 1; no suffix gives 0, so a repair build
    /// sorts above its base.
    /// </summary>
    private static string SplitRepair(string dir, out long repair)
    {
        repair = 0;
        Match m = RepairSuffix.Match(dir ?? "");
        if (!m.Success) return dir ?? "";
        long.TryParse(m.Groups[1].Value, out repair);
        if (repair < 1) repair = 1;
        return dir.Substring(0, m.Index);
    }
    /// <summary>
    /// Returns a signed difference. Example: for "1.2" and "1.2.0-repair2", [1,2] ties with
    /// [1,2,0], then repair 0 &lt; 2 gives a negative result; the final ordinal compare means
    /// distinct strings never compare equal.
    /// </summary>
    public static int CompareVersion(string a, string b)
    {
        long ra, rb;
        string ca = SplitRepair(a, out ra), cb = SplitRepair(b, out rb);
        int[] ka = VersionKey(ca), kb = VersionKey(cb);
        for (int i = 0; i < Math.Max(ka.Length, kb.Length); i++)
        {
            int d = (i < ka.Length ? ka[i] : 0) - (i < kb.Length ? kb[i] : 0);
            if (d != 0) return d;
        }
        if (ra != rb) return ra < rb ? -1 : 1;
        return string.CompareOrdinal(a, b);
    }

    // 通配符匹配：/ 与 \ 等价，大小写不敏感，** 跨段 * ? 单段。
    public static Regex Glob(string pattern)
    {
        string p = pattern.Replace('\\', '/');
        StringBuilder re = new StringBuilder("^");
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (c == '*' && i + 1 < p.Length && p[i + 1] == '*')
            {
                if (i + 2 < p.Length && p[i + 2] == '/') { re.Append("(?:.*/)?"); i += 2; }
                else { re.Append(".*"); i += 1; }
            }
            else if (c == '*') re.Append("[^/]*");
            else if (c == '?') re.Append("[^/]");
            else re.Append(Regex.Escape(c.ToString()));
        }
        re.Append("$");
        return new Regex(re.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    // 判断本机是否有进程正从该映像文件运行。
    public static bool IsRunning(string exePath)
    {
        // The main module path is compared case-insensitively with exePath as given, so exePath
        // must be a full backslash path; processes whose module cannot be read are skipped.
        string name;
        try
        {
            name = FileOps.Name(exePath);
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            foreach (Process p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    try { if (string.Equals(p.MainModule.FileName.Replace('/', '\\'), exePath, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { }
                }
            }
        }
        catch { }
        return false;
    }

    // ---------------- 子进程 ----------------
    // 按 CommandLineToArgvW 的规则给参数加引号。
    public static string Quote(string a)
    {
        // An empty argument becomes "". Backslashes are doubled only before a quote or the closing
        // quote: C:\my dir\ becomes "C:\my dir\\" and a\"b becomes "a\\\"b".
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        StringBuilder sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in a)
        {
            if (c == '\\') slashes++;
            else if (c == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); slashes = 0; }
            else { sb.Append('\\', slashes); slashes = 0; sb.Append(c); }
        }
        sb.Append('\\', slashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
    public static string QuoteAll(IEnumerable<string> args)
    {
        List<string> q = new List<string>();
        foreach (string a in args) q.Add(Quote(a));
        return string.Join(" ", q.ToArray());
    }

    // 以不继承任何句柄的方式起子进程，不等待，返回其进程号。
    public static int StartNoInherit(string exe, string[] args, string cwd)
    {
        // The exe is quoted again as argv[0] because the child parses this line itself. A null
        // environment gives the child a copy of this one; both handles are closed at once, so only
        // the pid remains and it cannot be waited on.
        StringBuilder cmd = new StringBuilder(Quote(exe));
        string rest = QuoteAll(args);
        if (rest.Length > 0) cmd.Append(' ').Append(rest);
        STARTUPINFO si = new STARTUPINFO();
        si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
        PROCESS_INFORMATION pi;
        if (!CreateProcessW(exe, cmd, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, cwd, ref si, out pi))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        CloseHandle(pi.hThread);
        CloseHandle(pi.hProcess);
        return pi.dwProcessId;
    }

    /// <summary>
    /// The match is case-sensitive and anchored at the end.
    /// </summary>
    private static readonly Regex RepairSuffix = new Regex(@"-repair(\d+)$", RegexOptions.CultureInvariant);
}
