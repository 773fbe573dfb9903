using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Win32 file-system access. Paths are presented in \\?\ form so MAX_PATH
/// cannot bite, and every result goes through an API that says what happened,
/// with the Win32 error captured immediately.
///
/// Most operations return 0 on success, otherwise the Win32 code.
/// </summary>
public static class FileOps
{
    // ---- Win32 constants used below ---------------------------------------

    const uint GENERIC_READ = 0x80000000;
    const uint GENERIC_WRITE = 0x40000000;
    const uint ACCESS_DELETE = 0x00010000;
    const uint FILE_READ_ATTRIBUTES = 0x0080;
    const uint FILE_WRITE_ATTRIBUTES = 0x0100;

    const uint SHARE_ALL = 7;          // R+W+D
    const uint SHARE_READ = 1;

    const uint CREATE_NEW = 1;
    const uint CREATE_ALWAYS = 2;
    const uint OPEN_EXISTING = 3;

    const uint FLAG_OPEN_REPARSE_POINT = 0x00200000;
    const uint FLAG_BACKUP_SEMANTICS = 0x02000000;
    const uint FLAG_SEQUENTIAL_SCAN = 0x08000000;

    public const uint ATTR_READONLY = 0x01;
    public const uint ATTR_ARCHIVE = 0x20;
    public const uint ATTR_DIRECTORY = 0x10;
    public const uint ATTR_NORMAL = 0x80;
    public const uint ATTR_REPARSE = 0x400;
    public const uint INVALID_ATTRS = 0xFFFFFFFF;

    public const int MOVE_REPLACE = 1;
    public const int MOVE_WRITE_THROUGH = 8;

    public const int ERR_FILE_NOT_FOUND = 2;
    public const int ERR_PATH_NOT_FOUND = 3;
    public const int ERR_ACCESS_DENIED = 5;
    public const int ERR_SHARING_VIOLATION = 32;
    public const int ERR_FILE_EXISTS = 80;
    public const int ERR_ALREADY_EXISTS = 183;

    // Skips the POSIX-semantics delete and goes straight to the legacy
    // disposition.
    public static bool ForceLegacyDelete;

    // ---- P/Invoke ----------------------------------------------------------
    //
    // Declared once, invoked through the helpers below.

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
                                             IntPtr sec, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateHardLinkW(string newName, string existing, IntPtr sec);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CopyFileW(string src, string dst, bool failIfExists);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileExW(string from, string to, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateDirectoryW(string path, IntPtr sec);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool RemoveDirectoryW(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFileAttributesW(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetFileAttributesW(string path, uint attrs);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr FindFirstFileExW(string pattern, int infoLevel,
                                          out WIN32_FIND_DATA data, int searchOp,
                                          IntPtr filter, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool FindNextFileW(IntPtr h, out WIN32_FIND_DATA data);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FindClose(IntPtr h);

    [StructLayout(LayoutKind.Sequential)]
    struct BY_HANDLE_FILE_INFORMATION
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint dwVolumeSerialNumber;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint nNumberOfLinks;
        public uint nFileIndexHigh;
        public uint nFileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle h,
                                                  out BY_HANDLE_FILE_INFORMATION info);

    [StructLayout(LayoutKind.Sequential)]
    struct FILE_BASIC_INFO
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle h, int cls,
                                                  ref uint info, uint size);

    // Same entry point, typed for FILE_BASIC_INFO.
    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool SetFileBasicInfo(SafeFileHandle h, int cls,
                                        ref FILE_BASIC_INFO info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FlushFileBuffers(SafeFileHandle h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDiskFreeSpaceExW(string dir, out ulong freeAvailable,
                                           out ulong total, out ulong totalFree);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetDiskFreeSpaceW(string root, out uint sectorsPerCluster,
                                         out uint bytesPerSector,
                                         out uint freeClusters, out uint totalClusters);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumePathNameW(string path,
                                          [MarshalAs(UnmanagedType.LPTStr)] StringBuilder volume,
                                          uint len);

    // ---- paths -------------------------------------------------------------

    // Long-path form. Plain drive paths get \\?\ prefixed, UNC becomes the
    // \\?\UNC\ form (dropping the leading backslashes, not the share name, so
    // a network install path resolves). A path already carrying the prefix is
    // returned untouched.
    public static string ToLongPath(string p)
    {
        // A path already carrying the prefix is returned untouched, so repeated calls never stack
        // prefixes.
        if (p.StartsWith("\\\\?\\")) return p;
        // For example, \\srv\share\a becomes \\?\UNC\srv\share\a.
        if (p.StartsWith("\\\\")) return "\\\\?\\UNC\\" + p.Substring(2);
        return "\\\\?\\" + p;
    }

    // Join without ever mangling a UNC root or a \\?\ prefix.
    public static string Join(string a, string b)
    {
        string x = a.TrimEnd('\\');
        return x + "\\" + b.TrimStart('\\');
    }

    public static string Parent(string p)
    {
        string x = p.TrimEnd('\\');
        int i = x.LastIndexOf('\\');
        // With no separator past index 0, the input is returned unchanged. MakeDirs relies on this
        // to stop.
        return i > 0 ? x.Substring(0, i) : p;
    }

    public static string Name(string p)
    {
        string x = p.TrimEnd('\\');
        int i = x.LastIndexOf('\\');
        // A name with no separator comes back whole, with trailing backslashes dropped.
        return i >= 0 ? x.Substring(i + 1) : x;
    }

    public static uint Attrs(string p)
    {
        return GetFileAttributesW(ToLongPath(p));
    }

    public static bool Exists(string p)
    {
        return Attrs(p) != INVALID_ATTRS;
    }

    public static bool IsDir(string p)
    {
        uint a = Attrs(p);
        return a != INVALID_ATTRS && (a & ATTR_DIRECTORY) != 0;
    }

    public static bool IsFile(string p)
    {
        uint a = Attrs(p);
        return a != INVALID_ATTRS && (a & ATTR_DIRECTORY) == 0;
    }

    public static int SetAttrs(string p, uint attrs)
    {
        // Map "no bits" to NORMAL so a caller stripping every bit doesn't get
        // an error.
        if (!SetFileAttributesW(ToLongPath(p), attrs == 0 ? ATTR_NORMAL : attrs))
            return Marshal.GetLastWin32Error();
        return 0;
    }

    // ---- directories -------------------------------------------------------

    public static int MakeDir(string p)
    {
        if (CreateDirectoryW(ToLongPath(p), IntPtr.Zero))
            return 0;
        int e = Marshal.GetLastWin32Error();
        // An existing directory is success, but an existing file with that name still returns
        // error 183.
        if (e == ERR_ALREADY_EXISTS && IsDir(p))
            return 0;
        return e;
    }

    // Create any missing ancestors first. An existing directory at any level
    // is success.
    public static int MakeDirs(string p)
    {
        if (IsDir(p))
            return 0;
        string parent = Parent(p);
        // The length check stops the recursion at a drive root such as "C:". A parent equal to p
        // means no separator was left.
        if (parent != p && parent.Length > 2 && !IsDir(parent))
        {
            int r = MakeDirs(parent);
            if (r != 0)
                return r;
        }
        return MakeDir(p);
    }

    public static int HardLink(string newName, string existing)
    {
        if (!CreateHardLinkW(ToLongPath(newName), ToLongPath(existing), IntPtr.Zero))
            return Marshal.GetLastWin32Error();
        return 0;
    }

    public static int Copy(string src, string dst, bool failIfExists)
    {
        if (!CopyFileW(ToLongPath(src), ToLongPath(dst), failIfExists))
            return Marshal.GetLastWin32Error();
        return 0;
    }

    public static int Move(string from, string to, int flags)
    {
        if (!MoveFileExW(ToLongPath(from), ToLongPath(to), flags))
            return Marshal.GetLastWin32Error();
        return 0;
    }

    // Overwrite-move. When the destination is refused because it is
    // read-only, the bit is cleared once and the move retried, so the move's
    // own error is what reaches the caller.
    public static int Replace(string from, string to, out bool clearedReadOnly)
    {
        clearedReadOnly = false;
        // Replace the destination and flush the rename before returning.
        const int OVERWRITE_FLAGS = MOVE_REPLACE | MOVE_WRITE_THROUGH;
        // Replace plus write-through: an existing destination is overwritten, and the call does
        // not return until the rename is on disk.
        int err = Move(from, to, OVERWRITE_FLAGS);
        // Only access denied is worth a retry. Every other result, success included, goes straight
        // back.
        if (err != ERR_ACCESS_DENIED)
            return err;

        uint attrs = Attrs(to);
        if (attrs == INVALID_ATTRS || (attrs & ATTR_READONLY) == 0)
            return err;
        // If the bit cannot be cleared, the caller gets the original move error, not the attribute
        // error.
        if (SetAttrs(to, attrs & ~ATTR_READONLY) != 0)
            return err;
        clearedReadOnly = true;
        // A second access denied here is returned as is. clearedReadOnly stays true, so the caller
        // knows the destination lost its read-only bit.
        return Move(from, to, OVERWRITE_FLAGS);
    }

    public static int Replace(string from, string to)
    {
        bool unusedCleared;
        return Replace(from, to, out unusedCleared);
    }

    // ---- enumeration -------------------------------------------------------

    // One level of FindFirstFileEx. Throws FsError on a hard failure; an
    // empty directory is success with zero children. Dot entries are skipped.
    public static List<FsEntry> List(string dir)
    {
        List<FsEntry> result = new List<FsEntry>();
        WIN32_FIND_DATA data;
        // 2 = FIND_FIRST_EX_LARGE_FETCH
        IntPtr h = FindFirstFileExW(ToLongPath(Join(dir, "*")), 1 /*FindExInfoBasic*/,
                                    out data, 0 /*FindExSearchNameMatch*/,
                                    IntPtr.Zero, 2);
        // INVALID_HANDLE_VALUE, which is -1, not zero, marks failure for FindFirstFileEx.
        if (h == new IntPtr(-1))
        {
            int e = Marshal.GetLastWin32Error();
            // Code 18 is treated like not-found, so a directory with no matching entries yields an
            // empty list, not an error.
            if (e == ERR_FILE_NOT_FOUND || e == 18 /*ERR_NO_MORE_FILES*/)
                return result;              // nothing matched
            throw new FsError("list", dir, e);
        }
        try
        {
            do
            {
                // The pseudo-entries for the directory itself and its parent would make Walk and
                // DeleteTree loop on the same directory.
                if (data.cFileName == "." || data.cFileName == "..")
                    continue;
                FsEntry entry = new FsEntry();
                entry.name = data.cFileName;
                entry.attrs = data.dwFileAttributes;
                entry.isDir = (data.dwFileAttributes & ATTR_DIRECTORY) != 0;
                entry.isReparse = (data.dwFileAttributes & ATTR_REPARSE) != 0;
                // Size arrives as two 32-bit halves. High 1 and low 5 gives 4294967301.
                entry.size = ((long)data.nFileSizeHigh << 32) | data.nFileSizeLow;
                // The low half is cast to uint before the OR, so a value with the top bit set is
                // not sign-extended across the high half.
                entry.mtime = ((long)data.ftLastWriteTime.dwHighDateTime << 32)
                              | (uint)data.ftLastWriteTime.dwLowDateTime;
                result.Add(entry);
            } while (FindNextFileW(h, out data));
        }
        finally
        {
            // Runs on every exit from the loop, including an exception, so the find handle is
            // never leaked.
            FindClose(h);
        }
        return result;
    }

    // DFS collect of every file under root (relative path, size, mtime) and
    // every directory (both relative). Symlinked directories are recorded but
    // not descended, so an accidental junction cannot steer the walk outside
    // the install tree or loop forever.
    public static void Walk(string root,
                            List<KeyValuePair<string, FsEntry>> files,
                            List<string> dirs)
    {
        Stack<string> stack = new Stack<string>();
        stack.Push("");
        while (stack.Count > 0)
        {
            string rel = stack.Pop();
            // The empty relative path stands for the root itself, which avoids joining a trailing
            // separator.
            List<FsEntry> kids = List(rel.Length == 0 ? root : Join(root, rel));
            foreach (FsEntry k in kids)
            {
                // Children under root are named by the bare name. Deeper ones are joined with a
                // single backslash, giving names like "a\b".
                string child = rel.Length == 0 ? k.name : rel + "\\" + k.name;
                // A reparse directory is not pushed, so the walk never follows a junction. Such an
                // entry lands in the files list.
                if (k.isDir && !k.isReparse)
                {
                    if (dirs != null)
                        dirs.Add(child);
                    stack.Push(child);
                }
                else if (files != null)
                {
                    files.Add(new KeyValuePair<string, FsEntry>(child, k));
                }
            }
        }
    }

    // Opens the file or throws FsError carrying the Win32 code.
    static SafeFileHandle Open(string p, uint access, uint share,
                               uint disposition, uint flags)
    {
        SafeFileHandle h = CreateFileW(ToLongPath(p), access, share, IntPtr.Zero,
                                       disposition, flags, IntPtr.Zero);
        if (h.IsInvalid)
        {
            // The error is read before Dispose, so the close cannot overwrite the code.
            int seen = Marshal.GetLastWin32Error();
            h.Dispose();
            throw new FsError("open", p, seen);
        }
        return h;
    }

    public static long Size(string p)
    {
        using (SafeFileHandle h = Open(p, FILE_READ_ATTRIBUTES,
                                       SHARE_ALL, OPEN_EXISTING, 0))
        {
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(h, out info))
                throw new FsError("stat", p, Marshal.GetLastWin32Error());
            // Same high and low composition as the enumeration size.
            return ((long)info.nFileSizeHigh << 32) | info.nFileSizeLow;
        }
    }

    public static long Mtime(string p)
    {
        using (SafeFileHandle h = Open(p, FILE_READ_ATTRIBUTES,
                                       SHARE_ALL, OPEN_EXISTING, 0))
        {
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(h, out info))
                throw new FsError("stat", p, Marshal.GetLastWin32Error());
            // Raw FILETIME value in 100-nanosecond ticks, the same unit List reports for mtime.
            return ((long)info.ftLastWriteTime.dwHighDateTime << 32)
                   | (uint)info.ftLastWriteTime.dwLowDateTime;
        }
    }

    // File index, volume serial and link count of p; false when it cannot be
    // opened or queried. A reparse point is identified itself, not its target.
    public static bool FileId(string p, out ulong index, out uint volume, out uint links)
    {
        index = 0;
        volume = 0;
        links = 0;
        // The reparse flag identifies a link itself, not its target, so two links to one file do
        // not compare equal. Backup semantics lets a directory or a junction be opened too.
        SafeFileHandle h = CreateFileW(ToLongPath(p), FILE_READ_ATTRIBUTES, SHARE_ALL,
                                       IntPtr.Zero, OPEN_EXISTING,
                                       FLAG_OPEN_REPARSE_POINT | FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
        if (h.IsInvalid)
        {
            h.Dispose();
            return false;
        }
        using (h)
        {
            BY_HANDLE_FILE_INFORMATION info;
            if (!GetFileInformationByHandle(h, out info))
                return false;
            // For example, high 1 and low 2 gives index 4294967298.
            index = ((ulong)info.nFileIndexHigh << 32) | info.nFileIndexLow;
            volume = info.dwVolumeSerialNumber;
            links = info.nNumberOfLinks;
            return true;
        }
    }

    public static bool SameFile(string a, string b)
    {
        ulong ia, ib;
        uint va, vb, la, lb;
        return FileId(a, out ia, out va, out la)
            && FileId(b, out ib, out vb, out lb)
            && ia == ib && va == vb;
    }

    // ---- whole-file io -----------------------------------------------------

    public static byte[] ReadAll(string p)
    {
        using (SafeFileHandle h = Open(p, GENERIC_READ, SHARE_ALL,
                                       OPEN_EXISTING, 0))
        using (FileStream fs = new FileStream(h, FileAccess.Read, 4096))
        using (MemoryStream ms = new MemoryStream())
        {
            fs.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public static string ReadText(string p)
    {
        // Decoding without a BOM, then trimming U+FEFF, drops a leading byte-order mark whether or
        // not the file has one.
        return new UTF8Encoding(false).GetString(ReadAll(p)).TrimStart('\uFEFF');
    }

    public static int Write(string p, byte[] bytes, bool exclusive)
    {
        // Only readers may share the handle while it is being written. CREATE_NEW fails with
        // ERR_FILE_EXISTS when exclusive and the file is present, and CREATE_ALWAYS truncates it.
        SafeFileHandle h = CreateFileW(ToLongPath(p), GENERIC_WRITE, SHARE_READ, IntPtr.Zero,
                                       exclusive ? CREATE_NEW : CREATE_ALWAYS,
                                       ATTR_NORMAL, IntPtr.Zero);
        if (h.IsInvalid)
        {
            int seen = Marshal.GetLastWin32Error();
            h.Dispose();
            return seen;
        }
        using (h)
        using (FileStream fs = new FileStream(h, FileAccess.Write, 4096))
        {
            fs.Write(bytes, 0, bytes.Length);
            // Flush(true) also flushes OS buffers to disk, so data is durable before WriteAtomic
            // renames over the target.
            fs.Flush(true);
        }
        return 0;
    }

    // ---- atomic replace ----------------------------------------------------

    // Write to <p>.tmp-<pid>, flush, then swap with a write-through move.
    public static void WriteAtomic(string p, byte[] bytes)
    {
        // The process id keeps concurrent writers from sharing a temp name. The temp file sits
        // next to the target, so the move stays on one volume.
        string tmp = p + ".tmp-" + Process.GetCurrentProcess().Id;
        int err = Write(tmp, bytes, false);
        if (err != 0)
            throw new FsError("write", tmp, err);
        // Replace overwrites a read-only target too, so an existing file is swapped in one rename.
        err = Replace(tmp, p);
        if (err != 0)
        {
            // Removes the orphan temp file. Its own result is ignored so the replace error is what
            // gets thrown.
            DeleteFile(tmp);
            throw new FsError("replace", p, err);
        }
    }

    // ---- flush -------------------------------------------------------------

    // Flushes an existing file's buffers; false when it cannot be opened or
    // flushed.
    public static bool Flush(string p)
    {
        SafeFileHandle h = CreateFileW(ToLongPath(p), GENERIC_WRITE, SHARE_ALL, IntPtr.Zero,
                                       OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid)
        {
            h.Dispose();
            return false;
        }
        using (h)
        {
            // False when the flush itself fails. The handle still closes.
            return FlushFileBuffers(h);
        }
    }

    // ---- hash --------------------------------------------------------------

    // CNG where available, CSP otherwise.
    static SHA256 NewSha256()
    {
        // SHA256Cng can throw where CNG is unavailable, and the CSP class gives the same digest.
        try { return new SHA256Cng(); } catch { return new SHA256CryptoServiceProvider(); }
    }

    public static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        // Lowercase two-digit hex, so a 32-byte SHA-256 becomes 64 characters.
        foreach (byte x in b)
            sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    public static string Sha256(string p)
    {
        using (SafeFileHandle h = Open(p, GENERIC_READ, SHARE_ALL, OPEN_EXISTING,
                                       FLAG_SEQUENTIAL_SCAN))
        using (FileStream fs = new FileStream(h, FileAccess.Read, 1 << 20))
        using (SHA256 sha = NewSha256())
        {
            return Hex(sha.ComputeHash(fs));
        }
    }

    // ---- deletion ----------------------------------------------------------

    // Returns 0 on success (a missing file included), else the Win32 code.
    public static int DeleteFile(string p)
    {
        uint attrs = Attrs(p);
        if (attrs == INVALID_ATTRS)
        {
            // Read right after the failed attribute query so the code still belongs to that call.
            // Not-found and path-not-found count as already deleted.
            int missing = Marshal.GetLastWin32Error();
            return (missing == ERR_FILE_NOT_FOUND || missing == ERR_PATH_NOT_FOUND) ? 0 : missing;
        }

        // 1) POSIX-semantics delete: the name goes away at once even while
        //    other handles stay open.
        if (!ForceLegacyDelete)
        {
            SafeFileHandle h = CreateFileW(ToLongPath(p), ACCESS_DELETE, SHARE_ALL,
                                           IntPtr.Zero, OPEN_EXISTING,
                                           FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (h.IsInvalid)
            {
                int seen = Marshal.GetLastWin32Error();
                h.Dispose();
                // The file can vanish between the attribute check and this open. That race is
                // treated as a completed delete.
                return seen == ERR_FILE_NOT_FOUND ? 0 : seen;
            }
            using (h)
            {
                // FILE_DISPOSITION_INFO { DeleteFile; DeleteFlags }, flags =
                //   POSIX_SEMANTICS(2) | IGNORE_READONLY(0x10) | SET_DISPOSITION(1)
                uint info = 2 | 0x10 | 1;
                if (SetFileInformationByHandle(h, 21 /*FileDispositionInfoEx*/, ref info, 4))
                    return 0;

                int rc = Marshal.GetLastWin32Error();
                // Access denied on a file that is not read-only would fail the legacy route the
                // same way, so it is returned here. Any other refusal, or a read-only file, falls
                // through to the legacy disposition.
                if (rc == ERR_ACCESS_DENIED && (attrs & ATTR_READONLY) == 0)
                    return rc;
            }
        }

        // 2) Legacy disposition (pre-Win10-1709, or the POSIX route was
        //    refused). It cannot mark a read-only file, so clear the bit
        //    explicitly first.
        bool wasReadOnly = (attrs & ATTR_READONLY) != 0;
        // Write-attributes access is needed for the FileBasicInfo write that clears read-only. The
        // reparse flag makes a link be deleted itself and not its target.
        SafeFileHandle h2 = CreateFileW(ToLongPath(p), ACCESS_DELETE | FILE_WRITE_ATTRIBUTES | FILE_READ_ATTRIBUTES, SHARE_ALL,
                                        IntPtr.Zero, OPEN_EXISTING,
                                        FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        if (h2.IsInvalid)
        {
            int rc2 = Marshal.GetLastWin32Error();
            h2.Dispose();
            return rc2 == ERR_FILE_NOT_FOUND ? 0 : rc2;
        }
        using (h2)
        {
            FILE_BASIC_INFO basic = new FILE_BASIC_INFO();
            uint basicSize = (uint)Marshal.SizeOf(typeof(FILE_BASIC_INFO));
            // FILE_BASIC_INFO times are left at zero, which asks the system to keep the existing
            // timestamps, so only the attributes change.
            if (wasReadOnly)
            {
                // Clearing the only set bit would leave zero, so NORMAL is sent instead to keep
                // the attribute write from being refused.
                basic.FileAttributes = (attrs & ~ATTR_READONLY) == 0 ? ATTR_NORMAL : (attrs & ~ATTR_READONLY);
                if (!SetFileBasicInfo(h2, 0 /*FileBasicInfo*/, ref basic, basicSize))
                    return Marshal.GetLastWin32Error();
            }
            uint flag = 1;
            // FileDispositionInfo is a one-byte boolean, so the size is 1. The delete takes effect
            // when this handle closes, which is why the attributes can still be restored below.
            int rc3 = SetFileInformationByHandle(h2, 4 /*FileDispositionInfo*/, ref flag, 1)
                ? 0 : Marshal.GetLastWin32Error();
            if (wasReadOnly)
            {
                // Put the bit back so a file left on disk does not stay
                // stripped of its read-only attribute.
                basic.FileAttributes = attrs;
                // Runs whether or not the disposition succeeded. If it failed, the file keeps its
                // original attributes. If it succeeded, the file is gone once the handle closes,
                // so the write does no harm.
                SetFileBasicInfo(h2, 0, ref basic, basicSize);
            }
            return rc3;
        }
    }

    // 0 on success. A non-empty directory is 145; callers that want a tree
    // use DeleteTree and get the tally it accumulates.
    public static int RemoveDir(string p)
    {
        if (RemoveDirectoryW(ToLongPath(p)))
            return 0;
        int e = Marshal.GetLastWin32Error();
        // Already gone counts as removed.
        if (e == ERR_FILE_NOT_FOUND || e == ERR_PATH_NOT_FOUND)
            return 0;
        // Only a read-only directory gets a retry. The bit is cleared and the removal tried once
        // more. If that also fails, the first error is returned.
        if (e == ERR_ACCESS_DENIED)
        {
            uint attrs = Attrs(p);
            if (attrs != INVALID_ATTRS && (attrs & ATTR_READONLY) != 0
                && SetAttrs(p, attrs & ~ATTR_READONLY) == 0
                && RemoveDirectoryW(ToLongPath(p)))
                return 0;
        }
        return e;
    }

    // Deletes everything enumerable; every failure is recorded (path plus
    // Win32 code, capped at 50 entries) and the walk continues -- one file
    // that cannot be deleted must never skip the rest of the tree. Returns
    // whether the root was actually removed.
    public static bool DeleteTree(string dir, List<string> failures)
    {
        uint attrs = Attrs(dir);
        // A missing root is success, so calling this twice is harmless.
        if (attrs == INVALID_ATTRS)
            return true;

        // A reparse point is removed as itself even when it carries the directory bit, so deleting
        // a tree never reaches files outside it through a junction.
        if ((attrs & ATTR_DIRECTORY) == 0 || (attrs & ATTR_REPARSE) != 0)
        {
            // A plain file, or a reparse point: delete the point itself, never
            // recurse through it.
            int e = (attrs & ATTR_DIRECTORY) != 0 ? RemoveDir(dir) : DeleteFile(dir);
            // Failures are capped at 50 entries. Once full, further failures still turn the result
            // false but are not listed.
            if (e != 0 && failures != null && failures.Count < 50)
                failures.Add(dir + " (win32 " + e + ")");
            return e == 0;
        }

        bool ok = true;
        List<FsEntry> kids;
        try
        {
            kids = List(dir);
        }
        catch (FsError ex)
        {
            if (failures != null && failures.Count < 50)
                failures.Add(dir + " (win32 " + ex.code + ")");
            // An unlistable directory is reported once and not removed. Its contents are unknown.
            return false;
        }
        foreach (FsEntry k in kids)
        {
            string child = Join(dir, k.name);
            if (k.isDir && !k.isReparse)
            {
                if (!DeleteTree(child, failures))
                    ok = false;
            }
            else
            {
                int e = k.isDir ? RemoveDir(child) : DeleteFile(child);
                if (e != 0)
                {
                    ok = false;
                    if (failures != null && failures.Count < 50)
                        failures.Add(child + " (win32 " + e + ")");
                }
            }
        }
        // The root is only attempted when every child went. Otherwise RemoveDir would just add a
        // not-empty failure to the list.
        if (!ok)
            return false;
        int r = RemoveDir(dir);
        if (r != 0)
        {
            if (failures != null && failures.Count < 50)
                failures.Add(dir + " (win32 " + r + ")");
            return false;
        }
        return true;
    }

    // ---- disk --------------------------------------------------------------

    // Free bytes on (or at the drive root containing) dir, and that volume's
    // bytes-per-cluster. Cluster falls back to 4096 when the volume cannot be
    // resolved.
    public static bool DiskFree(string dir, out long freeBytes, out long cluster)
    {
        freeBytes = 0;
        // The default is set before any call, so every false return leaves cluster at 4096 and
        // freeBytes at 0.
        cluster = 4096;
        ulong avail, total, totalFree;
        if (!GetDiskFreeSpaceExW(ToLongPath(dir), out avail, out total, out totalFree))
            return false;
        // The free byte count is unsigned 64-bit. It is clamped so it never turns negative in a
        // long.
        freeBytes = (long)Math.Min(avail, (ulong)long.MaxValue);

        // 520 characters leaves room for a long-path volume name, and the same count is passed as
        // the buffer length.
        StringBuilder vol = new StringBuilder(520);
        if (GetVolumePathNameW(dir, vol, 520))
        {
            uint sectorsPerCluster, bytesPerSector, free, count;
            if (GetDiskFreeSpaceW(vol.ToString(),
                                  out sectorsPerCluster, out bytesPerSector,
                                  out free, out count)
                && sectorsPerCluster > 0 && bytesPerSector > 0)
            {
                // For example, 8 sectors per cluster times 512 bytes per sector gives a cluster of
                // 4096. A zero factor keeps the 4096 default.
                cluster = (long)sectorsPerCluster * bytesPerSector;
            }
        }
        return true;
    }
}

// One directory entry as List fills it: attributes, size and the last-write
// FILETIME straight from the find data.
public class FsEntry
{
    public string name;
    public uint attrs;
    public bool isDir;
    public bool isReparse;
    public long size;
    public long mtime;
}

// A Win32 failure of one file-system operation; the message names the
// operation, the path and the code.
public class FsError : Exception
{
    public readonly int code;

    public FsError(string op, string path, int code)
        : base(op + " " + path + ": win32 " + code)
    {
        this.code = code;
    }
}
