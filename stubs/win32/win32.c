/*
 * Stand-in for kernel32.dll and ntdll.dll on Linux, for assist-launcher.exe and assist-updater
 * running under Mono. Windows can't be had on these machines; this library does the same work
 * with POSIX calls and /proc, and holds only the functions the two programs call. Mono reaches it
 * through the dllmaps the build writes beside each program (see README).
 *
 * Conventions: strings arrive as UTF-16; paths drop a leading \\?\ and turn every \ into /, and
 * paths handed back use \ the same way. errno carries the Win32 error code, set last before
 * returning, because Mono reads it as the last error. The Windows read-only attribute is the lack
 * of the owner write bit, and what Windows refuses on read-only files is refused here too.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/loader.h>
#include <mono/metadata/metadata.h>
#include <mono/metadata/object.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;
typedef intptr_t HANDLE;

#define INVALID_ATTRS 0xFFFFFFFFu
#define ERR_FILE_NOT_FOUND 2
#define ERR_PATH_NOT_FOUND 3
#define ERR_ACCESS_DENIED 5
#define ERR_NO_MORE_FILES 18
#define ERR_SHARING_VIOLATION 32
#define ERR_FILE_EXISTS 80
#define ERR_INVALID_PARAMETER 87
#define ERR_INSUFFICIENT_BUFFER 122
#define ERR_DIR_NOT_EMPTY 145
#define ERR_ALREADY_EXISTS 183
#define ERR_DIRECTORY 267
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_INVALID_HANDLE 0xC0000008u

typedef struct { DWORD low, high; } FILETIME;

/* ---------------------------------------------------------------- strings, paths, errors */

/* UTF-16 to UTF-8 into out (cap bytes); 0 when it does not fit. */
static int utf8_of(const WCHAR *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; w && *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (n + 5 > cap) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 into out (cap units, NUL included); returns the units written without the NUL,
   or -1 when it does not fit. With slashes set, / becomes \. */
static long utf16_of(const char *s, WCHAR *out, size_t cap, int slashes)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0xF) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (slashes && c == '/') c = '\\';
        if (n + (c >= 0x10000 ? 2 : 1) + 1 > cap) return -1;
        if (c >= 0x10000) { out[n++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[n++] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
        else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return (long)n;
}

/* A path from the caller: drop \\?\, turn \ into /. */
static int path_of(const WCHAR *w, char *out)
{
    if (!utf8_of(w, out, PATH_MAX)) return 0;
    if (strncmp(out, "\\\\?\\", 4) == 0) memmove(out, out + 4, strlen(out + 4) + 1);
    for (char *p = out; *p; p++) if (*p == '\\') *p = '/';
    return 1;
}

/* Windows tells a missing name (2) from a missing folder on the way to it (3). */
static int missing_code(const char *p)
{
    char parent[PATH_MAX];
    struct stat st;
    snprintf(parent, sizeof parent, "%s", p);
    char *cut = strrchr(parent, '/');
    if (!cut) return ERR_FILE_NOT_FOUND;
    if (cut == parent) cut[1] = 0; else *cut = 0;
    return stat(parent, &st) == 0 && S_ISDIR(st.st_mode) ? ERR_FILE_NOT_FOUND : ERR_PATH_NOT_FOUND;
}

static int win32_code(int e, const char *p)
{
    switch (e) {
    case ENOENT: return p ? missing_code(p) : ERR_FILE_NOT_FOUND;
    case ENOTDIR: return ERR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EROFS: case EISDIR: return ERR_ACCESS_DENIED;
    case EEXIST: return ERR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERR_DIR_NOT_EMPTY;
    case EXDEV: return 17;              /* ERROR_NOT_SAME_DEVICE */
    case ENOSPC: case EDQUOT: return 112; /* ERROR_DISK_FULL */
    case EBUSY: case ETXTBSY: return ERR_SHARING_VIOLATION;
    case ENAMETOOLONG: return 206;      /* ERROR_FILENAME_EXCED_RANGE */
    default: return ERR_INVALID_PARAMETER;
    }
}

/* Fail with a Win32 code: errno is set last. */
static BOOL fail(int code) { errno = code; return 0; }
static BOOL fail_errno(const char *p) { return fail(win32_code(errno, p)); }

static int read_only(const struct stat *st) { return !S_ISLNK(st->st_mode) && !(st->st_mode & S_IWUSR); }

static DWORD attrs_of(const struct stat *st)
{
    DWORD a = S_ISLNK(st->st_mode) ? 0x400 : S_ISDIR(st->st_mode) ? 0x10 : 0x20;
    return read_only(st) ? a | 0x01 : a;
}

static FILETIME filetime_of(struct timespec t)
{
    uint64_t v = (uint64_t)t.tv_sec * 10000000u + (uint64_t)t.tv_nsec / 100 + 116444736000000000ull;
    FILETIME f = { (DWORD)v, (DWORD)(v >> 32) };
    return f;
}

static int read_link(const char *link, char *out)
{
    ssize_t n = readlink(link, out, PATH_MAX - 1);
    if (n < 0) return 0;
    out[n] = 0;
    return 1;
}

/* The path behind an open handle (a file descriptor). */
static int fd_path(HANDLE h, char *out)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    return read_link(link, out);
}

/* ---------------------------------------------------------------- /proc */

/* Calls visit(pid, path, arg) for the cwd, the image and every open file of every process but this
   one, until visit returns non-zero; returns that value. path is the /proc link. */
static int each_held(int (*visit)(int, const char *, void *), void *arg)
{
    DIR *proc = opendir("/proc");
    struct dirent *e;
    int found = 0;
    if (!proc) return 0;
    while (!found && (e = readdir(proc))) {
        int pid = atoi(e->d_name);
        char link[PATH_MAX];
        if (pid <= 0 || pid == getpid()) continue;
        snprintf(link, sizeof link, "/proc/%d/cwd", pid);
        if ((found = visit(pid, link, arg))) break;
        snprintf(link, sizeof link, "/proc/%d/exe", pid);
        if ((found = visit(pid, link, arg))) break;
        snprintf(link, sizeof link, "/proc/%d/fd", pid);
        DIR *fds = opendir(link);
        struct dirent *f;
        while (fds && !found && (f = readdir(fds))) {
            if (f->d_name[0] == '.') continue;
            snprintf(link, sizeof link, "/proc/%d/fd/%s", pid, f->d_name);
            found = visit(pid, link, arg);
        }
        if (fds) closedir(fds);
    }
    closedir(proc);
    return found;
}

/* Something under dir (or dir itself) is held through this link. */
static int held_under(int pid, const char *link, void *dir)
{
    char target[PATH_MAX];
    size_t n = strlen((const char *)dir);
    (void)pid;
    return read_link(link, target) && strncmp(target, (const char *)dir, n) == 0 && (target[n] == 0 || target[n] == '/');
}

/* dir itself is held through this link. */
static int held_at(int pid, const char *link, void *dir)
{
    char target[PATH_MAX];
    (void)pid;
    return read_link(link, target) && strcmp(target, (const char *)dir) == 0;
}

/* ---------------------------------------------------------------- kernel32: files */

static MonoMethod *mono_io_open;

/* Opens through Mono's own file layer, so that FileStream and SafeFileHandle accept the handle. */
HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sec, DWORD disposition, DWORD flags, HANDLE templ)
{
    char p[PATH_MAX];
    struct stat st;
    (void)sec; (void)flags; (void)templ;
    if (!path_of(name, p)) { fail(206); return -1; }
    int exists = stat(p, &st) == 0, isDir = exists && S_ISDIR(st.st_mode);
    int wantRead = (access & 0x80000001u) != 0, wantWrite = !isDir && (access & 0x40000006u) != 0;
    if (exists && !isDir && wantWrite && read_only(&st)) { fail(ERR_ACCESS_DENIED); return -1; }
    if (!mono_io_open) {
        MonoClass *k = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
        void *it = NULL;
        MonoMethod *m;
        while (k && (m = mono_class_get_methods(k, &it))) {
            void *pit = NULL;
            MonoType *first;
            if (strcmp(mono_method_get_name(m), "Open") != 0) continue;
            first = mono_signature_get_params(mono_method_signature(m), &pit);
            if (first && mono_type_get_type(first) == MONO_TYPE_STRING) { mono_io_open = m; break; }
        }
        if (!mono_io_open) { fail(ERR_INVALID_PARAMETER); return -1; }
    }
    /* The Win32 dispositions 1-5 have the FileMode values 1-5. */
    int mode = (int)disposition, fileAccess = wantWrite ? (wantRead ? 3 : 2) : 1, fileShare = (int)(share & 7), options = 0, error = 0;
    void *args[6] = { mono_string_new(mono_domain_get(), p), &mode, &fileAccess, &fileShare, &options, &error };
    MonoObject *exc = NULL;
    MonoObject *ret = mono_runtime_invoke(mono_io_open, NULL, args, &exc);
    HANDLE h = exc || !ret ? -1 : *(HANDLE *)mono_object_unbox(ret);
    if (h == -1) fail(error ? error : ERR_INVALID_PARAMETER);
    return h;
}

BOOL CreateHardLinkW(const WCHAR *newName, const WCHAR *existing, void *sec)
{
    char n[PATH_MAX], x[PATH_MAX];
    struct stat st;
    (void)sec;
    if (!path_of(newName, n) || !path_of(existing, x)) return fail(206);
    if (lstat(x, &st) != 0) return fail_errno(x);
    return link(x, n) == 0 ? 1 : fail_errno(n);
}

/* Copies the data, the mode bits and the times, as Windows copies attributes and times. */
BOOL CopyFileW(const WCHAR *src, const WCHAR *dst, BOOL failIfExists)
{
    char s[PATH_MAX], d[PATH_MAX], buf[1 << 16];
    struct stat st, dt;
    if (!path_of(src, s) || !path_of(dst, d)) return fail(206);
    int in = open(s, O_RDONLY | O_CLOEXEC);
    if (in < 0) return fail_errno(s);
    fstat(in, &st);
    int code = 0;
    if (S_ISDIR(st.st_mode)) code = ERR_ACCESS_DENIED;
    else if (lstat(d, &dt) == 0) code = failIfExists ? ERR_FILE_EXISTS : (S_ISDIR(dt.st_mode) || read_only(&dt)) ? ERR_ACCESS_DENIED : 0;
    int out = code ? -1 : open(d, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC | (failIfExists ? O_EXCL : 0), 0666);
    if (!code && out < 0) code = win32_code(errno, d);
    ssize_t r = 0;
    while (!code && (r = read(in, buf, sizeof buf)) > 0)
        for (ssize_t w = 0, k; w < r; w += k)
            if ((k = write(out, buf + w, (size_t)(r - w))) < 0) { code = win32_code(errno, d); break; }
    if (!code && r < 0) code = win32_code(errno, s);
    if (!code) {
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        fchmod(out, st.st_mode & 07777);
        futimens(out, times);
    }
    if (out >= 0) { close(out); if (code) unlink(d); }
    close(in);
    return code ? fail(code) : 1;
}

/* Flags: 1 replace an existing file, 8 write through. A directory that another process holds
   something under (an open file, its current directory, its image) can't be renamed: 32 when it
   holds the directory itself, 5 when it holds something inside it, as Windows answers. */
BOOL MoveFileExW(const WCHAR *from, const WCHAR *to, int flags)
{
    char f[PATH_MAX], t[PATH_MAX], real[PATH_MAX];
    struct stat fs, ts;
    if (!path_of(from, f) || !path_of(to, t)) return fail(206);
    if (lstat(f, &fs) != 0) return fail_errno(f);
    if (lstat(t, &ts) == 0) {
        if (!(flags & 1)) return fail(ERR_ALREADY_EXISTS);
        if (S_ISDIR(ts.st_mode) || S_ISDIR(fs.st_mode) || read_only(&ts)) return fail(ERR_ACCESS_DENIED);
    }
    if (S_ISDIR(fs.st_mode) && realpath(f, real) && each_held(held_under, real))
        return fail(each_held(held_at, real) ? ERR_SHARING_VIOLATION : ERR_ACCESS_DENIED);
    if (rename(f, t) != 0) return fail_errno(t);
    if (flags & 8) {
        char *cut = strrchr(t, '/');
        if (cut) *cut = 0;
        int dfd = open(cut == t ? "/" : t, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
        if (dfd >= 0) { fsync(dfd); close(dfd); }
    }
    return 1;
}

BOOL CreateDirectoryW(const WCHAR *path, void *sec)
{
    char p[PATH_MAX];
    (void)sec;
    if (!path_of(path, p)) return fail(206);
    return mkdir(p, 0777) == 0 ? 1 : fail_errno(p);
}

BOOL RemoveDirectoryW(const WCHAR *path)
{
    char p[PATH_MAX];
    struct stat st;
    if (!path_of(path, p)) return fail(206);
    if (lstat(p, &st) != 0) return fail_errno(p);
    if (!S_ISDIR(st.st_mode)) return fail(ERR_DIRECTORY);
    if (read_only(&st)) return fail(ERR_ACCESS_DENIED);
    if (rmdir(p) != 0) return fail(errno == EEXIST ? ERR_DIR_NOT_EMPTY : win32_code(errno, p));
    return 1;
}

DWORD GetFileAttributesW(const WCHAR *path)
{
    char p[PATH_MAX];
    struct stat st;
    if (!path_of(path, p)) { fail(206); return INVALID_ATTRS; }
    if (lstat(p, &st) != 0) { fail_errno(p); return INVALID_ATTRS; }
    return attrs_of(&st);
}

/* Only the read-only bit has a meaning here; the other attributes are accepted. */
static mode_t with_attrs(mode_t m, DWORD attrs) { return (attrs & 1 ? m & ~(mode_t)0222 : m | S_IWUSR) & 07777; }

BOOL SetFileAttributesW(const WCHAR *path, DWORD attrs)
{
    char p[PATH_MAX];
    struct stat st;
    if (!path_of(path, p)) return fail(206);
    return stat(p, &st) == 0 && chmod(p, with_attrs(st.st_mode, attrs)) == 0 ? 1 : fail_errno(p);
}

/* ---------------------------------------------------------------- kernel32: enumeration */

typedef struct {
    DWORD attrs;
    FILETIME created, accessed, written;
    DWORD sizeHigh, sizeLow, reserved0, reserved1;
    WCHAR name[260];
    WCHAR altName[14];
} FIND_DATA;

typedef struct { DIR *dir; } FIND;

static BOOL next_entry(FIND *f, FIND_DATA *data)
{
    struct dirent *e;
    struct stat st;
    while ((e = readdir(f->dir))) {
        if (fstatat(dirfd(f->dir), e->d_name, &st, AT_SYMLINK_NOFOLLOW) != 0) continue;
        memset(data, 0, sizeof *data);
        data->attrs = attrs_of(&st);
        data->created = filetime_of(st.st_ctim);
        data->accessed = filetime_of(st.st_atim);
        data->written = filetime_of(st.st_mtim);
        uint64_t size = S_ISDIR(st.st_mode) ? 0 : (uint64_t)st.st_size;
        data->sizeHigh = (DWORD)(size >> 32);
        data->sizeLow = (DWORD)size;
        if (utf16_of(e->d_name, data->name, 260, 0) < 0) continue;
        return 1;
    }
    return fail(ERR_NO_MORE_FILES);
}

/* pattern is <dir>\*: every entry of dir, "." and ".." included as on Windows. */
HANDLE FindFirstFileExW(const WCHAR *pattern, int infoLevel, FIND_DATA *data, int searchOp, void *filter, int flags)
{
    char p[PATH_MAX];
    (void)infoLevel; (void)searchOp; (void)filter; (void)flags;
    if (!path_of(pattern, p)) { fail(206); return -1; }
    char *cut = strrchr(p, '/');
    if (cut) { if (cut == p) cut[1] = 0; else *cut = 0; }
    DIR *d = opendir(p);
    if (!d) { int code = errno == ENOENT || errno == ENOTDIR ? ERR_PATH_NOT_FOUND : win32_code(errno, p); fail(code); return -1; }
    FIND *f = malloc(sizeof *f);
    f->dir = d;
    if (!next_entry(f, data)) { closedir(d); free(f); fail(ERR_FILE_NOT_FOUND); return -1; }
    return (HANDLE)f;
}

BOOL FindNextFileW(HANDLE h, FIND_DATA *data) { return next_entry((FIND *)h, data); }

BOOL FindClose(HANDLE h)
{
    FIND *f = (FIND *)h;
    closedir(f->dir);
    free(f);
    return 1;
}

/* ---------------------------------------------------------------- kernel32: handles */

typedef struct {
    DWORD attrs;
    FILETIME created, accessed, written;
    DWORD volumeSerial, sizeHigh, sizeLow, links, indexHigh, indexLow;
} BY_HANDLE_INFO;

BOOL GetFileInformationByHandle(HANDLE h, BY_HANDLE_INFO *info)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) return fail_errno(NULL);
    info->attrs = attrs_of(&st);
    info->created = filetime_of(st.st_ctim);
    info->accessed = filetime_of(st.st_atim);
    info->written = filetime_of(st.st_mtim);
    info->volumeSerial = (DWORD)st.st_dev;
    info->sizeHigh = (DWORD)((uint64_t)st.st_size >> 32);
    info->sizeLow = (DWORD)st.st_size;
    info->links = (DWORD)st.st_nlink;
    info->indexHigh = (DWORD)((uint64_t)st.st_ino >> 32);
    info->indexLow = (DWORD)st.st_ino;
    return 1;
}

/* Classes: 0 FileBasicInfo (attributes at byte 32), 4 FileDispositionInfo (delete unless
   read-only), 21 FileDispositionInfoEx (flags: 1 delete, 0x10 ignore read-only). The name goes at
   once. */
BOOL SetFileInformationByHandle(HANDLE h, int cls, void *info, DWORD size)
{
    char p[PATH_MAX];
    struct stat st;
    (void)size;
    if (cls == 0) {
        DWORD attrs = *(DWORD *)((char *)info + 32);
        return attrs == 0 || (fstat((int)h, &st) == 0 && fchmod((int)h, with_attrs(st.st_mode, attrs)) == 0) ? 1 : fail_errno(NULL);
    }
    if (cls != 4 && cls != 21) return fail(ERR_INVALID_PARAMETER);
    int del = cls == 4 ? *(unsigned char *)info != 0 : (*(DWORD *)info & 1) != 0;
    int ignoreReadOnly = cls == 21 && (*(DWORD *)info & 0x10) != 0;
    if (!del) return 1;
    if (!fd_path(h, p) || lstat(p, &st) != 0) return fail(ERR_FILE_NOT_FOUND);
    if (read_only(&st) && !ignoreReadOnly) return fail(ERR_ACCESS_DENIED);
    if ((S_ISDIR(st.st_mode) ? rmdir(p) : unlink(p)) != 0) return fail(errno == EEXIST ? ERR_DIR_NOT_EMPTY : win32_code(errno, p));
    return 1;
}

BOOL FlushFileBuffers(HANDLE h) { return fsync((int)h) == 0 ? 1 : fail_errno(NULL); }

/* ---------------------------------------------------------------- kernel32: volumes */

BOOL GetDiskFreeSpaceExW(const WCHAR *dir, uint64_t *freeAvailable, uint64_t *total, uint64_t *totalFree)
{
    char p[PATH_MAX];
    struct statvfs v;
    if (!path_of(dir, p)) return fail(206);
    if (statvfs(p, &v) != 0) return fail_errno(p);
    *freeAvailable = (uint64_t)v.f_bavail * v.f_frsize;
    *total = (uint64_t)v.f_blocks * v.f_frsize;
    *totalFree = (uint64_t)v.f_bfree * v.f_frsize;
    return 1;
}

static DWORD clamp32(uint64_t v) { return v > 0xFFFFFFFFu ? 0xFFFFFFFFu : (DWORD)v; }

BOOL GetDiskFreeSpaceW(const WCHAR *root, DWORD *sectorsPerCluster, DWORD *bytesPerSector, DWORD *freeClusters, DWORD *totalClusters)
{
    char p[PATH_MAX];
    struct statvfs v;
    if (!path_of(root, p)) return fail(206);
    if (statvfs(p, &v) != 0) return fail_errno(p);
    *bytesPerSector = v.f_frsize < 512 ? (DWORD)v.f_frsize : 512;
    *sectorsPerCluster = (DWORD)(v.f_frsize / *bytesPerSector);
    *freeClusters = clamp32(v.f_bavail);
    *totalClusters = clamp32(v.f_blocks);
    return 1;
}

/* The mount point holding path, with \ and a trailing \. Mono hands this buffer over as UTF-8. */
BOOL GetVolumePathNameW(const WCHAR *path, char *volume, DWORD len)
{
    char p[PATH_MAX], up[PATH_MAX];
    struct stat st, ps;
    if (!path_of(path, p) || !realpath(p, up)) return fail_errno(p);
    if (stat(up, &st) != 0) return fail_errno(up);
    while (strcmp(up, "/") != 0) {
        char parent[PATH_MAX];
        snprintf(parent, sizeof parent, "%s", up);
        char *cut = strrchr(parent, '/');
        if (cut == parent) cut[1] = 0; else *cut = 0;
        if (stat(parent, &ps) != 0 || ps.st_dev != st.st_dev) break;
        memcpy(up, parent, strlen(parent) + 1);
    }
    size_t n = strlen(up);
    if (n + 2 > len) return fail(206);
    for (char *c = up; *c; c++) if (*c == '/') *c = '\\';
    snprintf(volume, len, "%s%s", up, up[n - 1] == '\\' ? "" : "\\");
    return 1;
}

/* ---------------------------------------------------------------- kernel32: processes */

/* A process handle is the pid; -1 is this process, as GetCurrentProcess gives it. */
static int pid_of(HANDLE h) { return h == -1 ? getpid() : (int)h; }

static int alive(int pid)
{
    char statPath[64], line[512];
    snprintf(statPath, sizeof statPath, "/proc/%d/stat", pid);
    FILE *f = fopen(statPath, "re");
    if (!f) return 0;
    char *got = fgets(line, sizeof line, f);
    fclose(f);
    char *state = got ? strrchr(line, ')') : NULL;
    return state && state[1] && state[2] != 'Z' && state[2] != 'X';
}

/* Splits a command line by the CommandLineToArgvW rules (the inverse of Common.Quote). */
static char **split_command_line(const char *s, char **storage)
{
    size_t cap = strlen(s) + 2, count = 0;
    char **argv = calloc(cap, sizeof *argv), *o = *storage = malloc(strlen(s) + cap);
    while (*s) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        argv[count++] = o;
        int quoted = 0;
        for (; *s && (quoted || (*s != ' ' && *s != '\t')); s++) {
            size_t slashes = 0;
            while (*s == '\\') { slashes++; s++; }
            if (*s == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *o++ = '\\';
                if (slashes % 2) *o++ = '"';
                else if (quoted && s[1] == '"') { *o++ = '"'; s++; }
                else quoted = !quoted;
            } else {
                for (size_t i = 0; i < slashes; i++) *o++ = '\\';
                if (!*s) break;
                if (!quoted && (*s == ' ' || *s == '\t')) { s--; continue; }
                *o++ = *s;
            }
        }
        *o++ = 0;
    }
    argv[count] = NULL;
    return argv;
}

typedef struct { HANDLE process, thread; DWORD processId, threadId; } PROCESS_INFORMATION;

/* Starts the image (app, else the first argument): a .NET image ("MZ") under mono, anything else
   directly. The child inherits no handle beyond 0-2 and is not left as this process's child, so it
   outlives the caller as on Windows. Creation flags and the environment block have nothing to do
   here; an empty cwd means the caller's. */
BOOL CreateProcessW(const WCHAR *app, const WCHAR *cmd, void *procAttrs, void *threadAttrs, BOOL inheritHandles,
                    DWORD flags, void *env, const WCHAR *cwd, void *startupInfo, PROCESS_INFORMATION *pi)
{
    char image[PATH_MAX], dir[PATH_MAX] = "", mz[2] = { 0, 0 }, *line = malloc(1 << 16);
    struct stat st;
    (void)procAttrs; (void)threadAttrs; (void)inheritHandles; (void)flags; (void)env; (void)startupInfo;
    if (!utf8_of(cmd, line, 1 << 16)) { free(line); return fail(206); }
    char *storage;
    char **argv = split_command_line(line, &storage);
    free(line);
    int ok = app && *app ? path_of(app, image) : argv[0] && snprintf(image, sizeof image, "%s", argv[0]) > 0;
    if (ok && !(app && *app)) for (char *c = image; *c; c++) if (*c == '\\') *c = '/';
    int code = !ok ? ERR_FILE_NOT_FOUND : stat(image, &st) != 0 ? win32_code(errno, image) : 0;
    if (!code && cwd && *cwd && (!path_of(cwd, dir) || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))) code = ERR_DIRECTORY;
    int in = code ? -1 : open(image, O_RDONLY | O_CLOEXEC);
    if (in >= 0) { if (read(in, mz, 2) < 0) mz[0] = 0; close(in); }
    size_t argc = 0;
    while (argv[argc]) argc++;
    int managed = mz[0] == 'M' && mz[1] == 'Z';
    char **run = calloc(argc + 3, sizeof *run);
    run[0] = managed ? "mono" : argc ? argv[0] : image;
    if (managed) run[1] = image;
    if (argc) memcpy(run + 1 + managed, argv + 1, sizeof *run * (argc - 1));
    int report[2] = { -1, -1 };
    pid_t pid = -1;
    if (!code && pipe2(report, O_CLOEXEC) != 0) code = win32_code(errno, NULL);
    if (!code) {
        pid_t middle = fork();
        if (middle == 0) {
            pid_t child = fork();
            if (child == 0) {
                for (int fd = 3; fd < report[1]; fd++) close(fd);
                close_range((unsigned)report[1] + 1, ~0u, 0);
                if (*dir && chdir(dir) != 0) _exit(127);
                if (managed) execvp("mono", run); else execv(image, run);
                int e = errno;
                if (write(report[1], &e, sizeof e) < 0) _exit(127);
                _exit(127);
            }
            if (write(report[1], &child, sizeof child) < 0) _exit(1);
            _exit(0);
        }
        close(report[1]);
        int e = 0;
        if (middle < 0 || read(report[0], &pid, sizeof pid) != sizeof pid) code = win32_code(errno, NULL);
        else if (read(report[0], &e, sizeof e) == sizeof e) code = win32_code(e, image);
        if (middle > 0) waitpid(middle, NULL, 0);
        close(report[0]);
    }
    free(run);
    free(storage);
    free(argv);
    if (code) return fail(code);
    pi->process = pi->thread = (HANDLE)pid;
    pi->processId = pi->threadId = (DWORD)pid;
    return 1;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, int pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || !alive(pid)) { fail(ERR_INVALID_PARAMETER); return 0; }
    return (HANDLE)pid;
}

/* /proc/<pid>/cmdline as a list of NUL-terminated arguments; returns the byte count, or -1. */
static ssize_t read_cmdline(int pid, char *buf, size_t cap)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return -1;
    ssize_t n = 0, r;
    while (n < (ssize_t)cap - 1 && (r = read(fd, buf + n, cap - 1 - (size_t)n)) > 0) n += r;
    close(fd);
    buf[n] = 0;
    return n;
}

/* The image of the process; for Mono running an .exe, that .exe, made absolute against the
   process's current directory. */
BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *name, DWORD *size)
{
    char link[64], image[2 * PATH_MAX], cwd[PATH_MAX], *args = malloc(1 << 16);
    int pid = pid_of(h);
    (void)flags;
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    if (!read_link(link, image)) { free(args); return fail(ERR_ACCESS_DENIED); }
    const char *base = strrchr(image, '/') ? strrchr(image, '/') + 1 : image;
    ssize_t n;
    if (strncmp(base, "mono", 4) == 0 && (n = read_cmdline(pid, args, 1 << 16)) > 0) {
        for (char *a = args + strlen(args) + 1; a < args + n; a += strlen(a) + 1) {
            size_t len = strlen(a);
            if (a[0] == '-' || len < 4 || strcasecmp(a + len - 4, ".exe") != 0) continue;
            snprintf(link, sizeof link, "/proc/%d/cwd", pid);
            if (a[0] == '/') snprintf(image, sizeof image, "%s", a);
            else if (read_link(link, cwd)) snprintf(image, sizeof image, "%s/%s", cwd, a);
            break;
        }
    }
    free(args);
    long w = utf16_of(image, name, *size, 1);
    if (w < 0) return fail(ERR_INSUFFICIENT_BUFFER);
    *size = (DWORD)w;
    return 1;
}

BOOL CloseHandle(HANDLE h) { (void)h; return 1; }

HANDLE GetCurrentProcess(void) { return -1; }

BOOL TerminateProcess(HANDLE h, DWORD exitCode)
{
    if (h == -1) _exit((int)exitCode);
    return kill(pid_of(h), SIGKILL) == 0 ? 1 : fail(ERR_ACCESS_DENIED);
}

/* Linux has no Job objects: never in one. */
BOOL IsProcessInJob(HANDLE process, HANDLE job, BOOL *result)
{
    (void)process; (void)job;
    *result = 0;
    return 1;
}

/* ---------------------------------------------------------------- ntdll */

/* Class 60 ProcessCommandLineInformation: a UNICODE_STRING followed by its UTF-16 text, the
   arguments quoted as Common.Quote does. */
uint32_t NtQueryInformationProcess(HANDLE h, int cls, void *buf, int len, int *retLen)
{
    if (cls != 60) return STATUS_INVALID_INFO_CLASS;
    char *args = malloc(1 << 16), *line = malloc(3 << 16), *o = line;
    WCHAR *text = malloc(sizeof(WCHAR) * (3 << 16));
    ssize_t n = read_cmdline(pid_of(h), args, 1 << 16);
    for (char *a = args; a < args + n; a += strlen(a) + 1) {
        if (o != line) *o++ = ' ';
        if (*a && !strpbrk(a, " \t\"")) { o += sprintf(o, "%s", a); continue; }
        size_t slashes = 0;
        *o++ = '"';
        for (char *c = a; *c; c++) {
            if (*c == '\\') { slashes++; continue; }
            for (size_t i = 0; i < (*c == '"' ? slashes * 2 + 1 : slashes); i++) *o++ = '\\';
            *o++ = *c;
            slashes = 0;
        }
        for (size_t i = 0; i < slashes * 2; i++) *o++ = '\\';
        *o++ = '"';
    }
    *o = 0;
    long units = n < 0 ? 0 : utf16_of(line, text, 3 << 16, 0);
    if (units > 0x7FFE) units = 0x7FFE;
    int header = 2 * (int)sizeof(void *), needed = header + (int)(units + 1) * 2;
    uint32_t status = n < 0 ? STATUS_INVALID_HANDLE : len < needed ? STATUS_INFO_LENGTH_MISMATCH : 0;
    if (retLen) *retLen = needed;
    if (status == 0) {
        uint16_t *lengths = buf;
        lengths[0] = (uint16_t)(units * 2);
        lengths[1] = (uint16_t)(units * 2 + 2);
        WCHAR *data = (WCHAR *)((char *)buf + header);
        memcpy(data, text, (size_t)units * 2);
        data[units] = 0;
        *(void **)((char *)buf + sizeof(void *)) = data;
    }
    free(args);
    free(line);
    free(text);
    return status;
}

typedef struct { dev_t dev; ino_t ino; uintptr_t *pids; int count, cap; } HOLDERS;

static int same_file(int pid, const char *link, void *arg)
{
    HOLDERS *hs = arg;
    struct stat st;
    if (stat(link, &st) != 0 || st.st_dev != hs->dev || st.st_ino != hs->ino) return 0;
    for (int i = 0; i < hs->count; i++) if (hs->pids[i] == (uintptr_t)pid) return 0;
    if (hs->count == hs->cap) hs->pids = realloc(hs->pids, sizeof *hs->pids * (size_t)(hs->cap = hs->cap * 2 + 8));
    hs->pids[hs->count++] = (uintptr_t)pid;
    return 0;
}

typedef struct { intptr_t status, information; } IO_STATUS_BLOCK;

/* Class 47 FileProcessIdsUsingFileInformation: every process that has the file or folder open, as
   its current directory or as its image; a ULONG count, then one pointer-wide pid per entry from
   one pointer past the start. The caller is among them, through the handle it asks with. */
uint32_t NtQueryInformationFile(HANDLE h, IO_STATUS_BLOCK *io, void *buf, int len, int cls)
{
    struct stat st;
    if (cls != 47) return STATUS_INVALID_INFO_CLASS;
    if (fstat((int)h, &st) != 0) return STATUS_INVALID_HANDLE;
    HOLDERS hs = { st.st_dev, st.st_ino, NULL, 0, 0 };
    char self[64];
    snprintf(self, sizeof self, "/proc/self/fd/%d", (int)h);
    same_file(getpid(), self, &hs);
    each_held(same_file, &hs);
    int needed = (int)sizeof(void *) * (hs.count + 1);
    io->status = 0;
    io->information = needed;
    uint32_t status = 0;
    if (len < needed) status = STATUS_INFO_LENGTH_MISMATCH;
    else {
        *(uint32_t *)buf = (uint32_t)hs.count;
        memcpy((char *)buf + sizeof(void *), hs.pids, sizeof *hs.pids * (size_t)hs.count);
    }
    free(hs.pids);
    return status;
}
