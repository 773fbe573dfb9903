/*
 * Process.GetProcessesByName supplies candidates for the exe name and its .legacy form. For each
 * one, ImagePath and CommandLine open a limited-information handle and read the image path and
 * command line. The first candidate that passes every check is returned as a pid/exe string; null
 * means none passed or a failure occurred.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

// 找出同一安装根下的另一实例：枚举同名进程（含 .legacy），映像路径须是现行 exe、
// legacy exe 或 versions 下某版本目录里的同名 exe，命令行里不带 type= 参数，且不是自己。
public static class Instances
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(IntPtr h, int cls, IntPtr buf, int len, out int ret);

    /// <summary>
    /// Limited query access is enough for both the image name and the command-line queries.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const int ProcessCommandLineInformation = 60;

    /// <summary>
    /// Matches --type=, -type= or /type= at the start or after whitespace or a quote, so
    /// "--subtype=x" does not match.
    /// </summary>
    private static readonly Regex TypeArg = new Regex(@"(^|[\s""])(--|-|/)type=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// An exe name that is not .exe-suffixed returns null. A failure on one process skips it, and a
    /// failure elsewhere returns null.
    /// </summary>
    public static string OtherInstance(string root, string exe, string selfName)
    {
        try
        {
            if (!Common.SafeName(exe)) exe = selfName;
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
            string name = exe.Substring(0, exe.Length - 4);
            string live = FileOps.Join(root, exe);
            string legacy = FileOps.Join(root, name + ".legacy.exe");
            string versions = FileOps.Join(root, "versions");
            long selfSize = -1;
            int myPid;
            using (Process me = Process.GetCurrentProcess()) myPid = me.Id;
            foreach (string procName in new string[] { name, name + ".legacy" })
            {
                Process[] list;
                try { list = Process.GetProcessesByName(procName); } catch { continue; }
                foreach (Process p in list)
                {
                    using (p)
                    {
                        try
                        {
                            if (p.Id == myPid) continue;
                            string imgFull = ImagePath(p.Id);
                            if (imgFull == null) continue;
                            bool isLive = Same(imgFull, live);
                            bool belongs = isLive || Same(imgFull, legacy) ||
                                (string.Equals(FileOps.Name(imgFull), exe, StringComparison.OrdinalIgnoreCase) && Same(FileOps.Parent(FileOps.Parent(imgFull)), versions));
                            if (!belongs) continue;
                            string cmd = CommandLine(p.Id);
                            // An unreadable command line does not exclude a process.
                            if (cmd != null && TypeArg.IsMatch(cmd)) continue;
                            // 现行 exe 的进程若映像大小与本进程一致，不算另一实例。
                            if (isLive)
                            {
                                // The own size is read once, lazily; theirs must be positive, so a
                                // failed read (-1) never counts as a match.
                                if (selfSize < 0) using (Process me = Process.GetCurrentProcess()) selfSize = ImageSize(me);
                                long theirs = ImageSize(p);
                                if (theirs > 0 && theirs == selfSize) continue;
                            }
                            return "pid=" + p.Id + " exe=" + imgFull;
                        }
                        catch { }
                    }
                }
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Ignores trailing backslashes and case; . and .. segments are not resolved.
    /// </summary>
    private static bool Same(string a, string b)
    {
        return a != null && b != null && string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
    private static long ImageSize(Process p)
    {
        try { return p.MainModule.ModuleMemorySize; }
        catch { return -1; }
    }

    private static string ImagePath(int pid)
    {
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // size goes in as the capacity and comes back as the character count written; flag 0
            // asks for a Win32 path.
            StringBuilder sb = new StringBuilder(32768);
            uint size = (uint)sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, (int)size) : null;
        }
        finally { CloseHandle(h); }
    }

    // 读另一进程的命令行；读失败返回 null。
    private static string CommandLine(int pid)
    {
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        IntPtr buf = IntPtr.Zero;
        try
        {
            // NtQueryInformationProcess(ProcessCommandLineInformation) 一次返回 UNICODE_STRING + 字符数据。
            int size = 4096;
            // After a failure, the call is retried with retLen only if retLen is larger than the
            // current buffer and at most 1 MiB.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                buf = Marshal.AllocHGlobal(size);
                int retLen;
                int st = NtQueryInformationProcess(h, ProcessCommandLineInformation, buf, size, out retLen);
                if (st == 0)
                {
                    // Length is in bytes at offset 0, and the Buffer pointer sits at IntPtr.Size
                    // because of alignment, so len/2 is the character count.
                    int len = (ushort)Marshal.ReadInt16(buf, 0);
                    IntPtr data = Marshal.ReadIntPtr(buf, IntPtr.Size);
                    return data == IntPtr.Zero ? "" : Marshal.PtrToStringUni(data, len / 2);
                }
                Marshal.FreeHGlobal(buf); buf = IntPtr.Zero;
                if (retLen <= size || retLen > 1 << 20) return null;
                size = retLen;
            }
            return null;
        }
        catch { return null; }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            CloseHandle(h);
        }
    }
}
