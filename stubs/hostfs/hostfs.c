/*
 * Stand-in for the Windows CE / Windows file system, loaded with LD_PRELOAD under Mono.
 * The programs name files the CE way: backslashes, any letter case, and rooted paths such as
 * \sdmmcdisk\navi\ where the current folder plays the device's root. Each path given to the
 * calls below is mapped to the host before the real call:
 *   - '\' becomes '/';
 *   - where the exact path is missing, each name part is matched ignoring case;
 *   - a rooted path whose first part is not in the host's / is taken under the current folder
 *     (Mono's Process.Start hands \sdmmcdisk\x.exe on as /sdmmcdisk/x.exe);
 *   - a missing path under the current folder (its name matched ignoring case, as a program that
 *     lower-cases its own folder names it) that continues with a host path from / is taken from /
 *     (a file:/// CodeBase with its leading / cut off, made absolute again);
 *   - mkdir first creates missing parent folders (CE's CreateDirectory of \a\b\ on a host where
 *     Mono sees "\a\b\" as one name).
 * Windows' drive C (the desktop build's default disk, asked for by DriveInfo("C")) is the device
 * folder: the mount table Mono reads for its drives (/proc/self/mountinfo) gets a line for a drive
 * "C", and statfs/statvfs of that name look at the current folder.
 * Build: gcc -shared -fPIC -O2 -o libhostfs.so hostfs.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <sys/types.h>
#include <unistd.h>
#include <utime.h>

#define BUF (PATH_MAX * 2)

static int exists(const char *p)
{
	return syscall(SYS_faccessat, AT_FDCWD, *p ? p : ".", F_OK, 0) == 0;
}

/* Finds in folder dir the entry whose name equals name ignoring case; copies it to out. */
static int find_ci(const char *dir, const char *name, size_t len, char *out)
{
	char d[8192];
	int found = 0;
	int fd = syscall(SYS_openat, AT_FDCWD, *dir ? dir : ".", O_RDONLY | O_DIRECTORY | O_CLOEXEC);
	if (fd < 0)
		return 0;
	for (;;) {
		long n = syscall(SYS_getdents64, fd, d, sizeof d);
		if (n <= 0)
			break;
		for (long off = 0; off < n && !found;) {
			unsigned short reclen = *(unsigned short *)(d + off + 16);
			const char *entry = d + off + 19;
			if (strlen(entry) == len && strncasecmp(entry, name, len) == 0) {
				strcpy(out, entry);
				found = 1;
			}
			off += reclen;
		}
		if (found)
			break;
	}
	close(fd);
	return found;
}

/* Walks path part by part from base (folder path ending in '/' or empty for the current
 * folder); returns the number of parts left unmatched and writes the result to out. */
static int walk(const char *base, const char *path, char *out)
{
	char part[NAME_MAX + 1];
	int missing = 0;
	strcpy(out, base);
	const char *s = path;
	while (*s) {
		while (*s == '/')
			s++;
		if (!*s)
			break;
		const char *e = strchr(s, '/');
		size_t len = e ? (size_t)(e - s) : strlen(s);
		size_t ol = strlen(out);
		if (ol + len + 2 >= BUF || len > NAME_MAX)
			return -1;
		memcpy(out + ol, s, len);
		out[ol + len] = 0;
		if (!missing && !exists(out)) {
			out[ol] = 0;
			if (find_ci(out, s, len, part) && strlen(part) == len)
				memcpy(out + ol, part, len);
			else
				memcpy(out + ol, s, len), missing = 1;
			out[ol + len] = 0;
		} else if (missing) {
			missing++;
		}
		if (e)
			strcat(out, "/");
		s = e ? e : s + len;
	}
	return missing;
}

static int first_part_in_root(const char *p)
{
	char part[NAME_MAX + 1];
	while (*p == '/')
		p++;
	const char *e = strchr(p, '/');
	size_t len = e ? (size_t)(e - p) : strlen(p);
	if (len == 0 || len > NAME_MAX)
		return 1;
	memcpy(part, p, len);
	part[len] = 0;
	char root[NAME_MAX + 2] = "/";
	strcat(root, part);
	return exists(root) || find_ci("/", part, len, part);
}

/* Maps a CE-style path to the host; returns path itself when nothing needs changing. */
static const char *map(const char *path, char *out)
{
	char tmp[BUF], alt[BUF], cwd[PATH_MAX];
	if (!path || strlen(path) >= PATH_MAX)
		return path;
	int changed = strchr(path, '\\') != NULL;
	strcpy(tmp, path);
	for (char *c = tmp; *c; c++)
		if (*c == '\\')
			*c = '/';
	if (exists(tmp))
		return changed ? strcpy(out, tmp) : path;

	int left = walk(tmp[0] == '/' ? "/" : "", tmp, out);
	if (left < 0)
		return path;
	if (left > 0 && tmp[0] == '/' && getcwd(cwd, sizeof cwd)) {
		size_t cl = strlen(cwd);
		if (!first_part_in_root(tmp)) {
			/* \sdmmcdisk\... : the device's root is the current folder */
			strcat(cwd, "/");
			walk(cwd, tmp, out);
		} else if (strncasecmp(tmp, cwd, cl) == 0 && tmp[cl] == '/' && cl > 1) {
			/* <cwd>/tmp/dev/... : a host path from / that lost its leading / */
			int l2 = walk("/", tmp + cl, alt);
			if (l2 >= 0 && l2 < left)
				strcpy(out, alt);
		}
	}
	return out;
}

#define REAL(ret, name, ...) \
	static ret (*real)(__VA_ARGS__); \
	if (!real) real = (ret (*)(__VA_ARGS__))dlsym(RTLD_NEXT, name)

/* calls whose first argument is the path and that take one more argument */
#define PATH1(ret, name, T1)                           \
	ret name(const char *p, T1 a)                  \
	{                                              \
		char b[BUF];                           \
		REAL(ret, #name, const char *, T1);    \
		return real(map(p, b), a);             \
	}

/* calls whose only argument is the path */
#define PATH0(ret, name)                               \
	ret name(const char *p)                        \
	{                                              \
		char b[BUF];                           \
		REAL(ret, #name, const char *);        \
		return real(map(p, b));                \
	}

static int open_mode(int flags, va_list ap)
{
	return (flags & O_CREAT) || (flags & __O_TMPFILE) == __O_TMPFILE ? va_arg(ap, int) : 0;
}

/* The host's mount table with the device's drive C added (Mono lists drives from it). */
static int open_mounts(int fd)
{
	static const char line[] = "9999 1 0:0 / C rw - ext4 /dev/C rw\n";
	char d[4096];
	ssize_t n;
	int out = syscall(SYS_memfd_create, "mountinfo", 0);
	if (out < 0)
		return fd;
	while ((n = read(fd, d, sizeof d)) > 0)
		if (write(out, d, n) != n)
			break;
	if (write(out, line, sizeof line - 1) < 0 || lseek(out, 0, SEEK_SET) < 0) {
		close(out);
		lseek(fd, 0, SEEK_SET);
		return fd;
	}
	close(fd);
	return out;
}

int open(const char *p, int flags, ...)
{
	char b[BUF];
	va_list ap;
	va_start(ap, flags);
	int mode = open_mode(flags, ap);
	va_end(ap);
	REAL(int, "open", const char *, int, int);
	int fd = real(map(p, b), flags, mode);
	if (fd >= 0 && strcmp(p, "/proc/self/mountinfo") == 0)
		return open_mounts(fd);
	return fd;
}

int open64(const char *p, int flags, ...)
{
	char b[BUF];
	va_list ap;
	va_start(ap, flags);
	int mode = open_mode(flags, ap);
	va_end(ap);
	REAL(int, "open64", const char *, int, int);
	return real(map(p, b), flags, mode);
}

int openat(int fd, const char *p, int flags, ...)
{
	char b[BUF];
	va_list ap;
	va_start(ap, flags);
	int mode = open_mode(flags, ap);
	va_end(ap);
	REAL(int, "openat", int, const char *, int, int);
	return real(fd, fd == AT_FDCWD ? map(p, b) : p, flags, mode);
}

int openat64(int fd, const char *p, int flags, ...)
{
	char b[BUF];
	va_list ap;
	va_start(ap, flags);
	int mode = open_mode(flags, ap);
	va_end(ap);
	REAL(int, "openat64", int, const char *, int, int);
	return real(fd, fd == AT_FDCWD ? map(p, b) : p, flags, mode);
}

int __open_2(const char *p, int flags)
{
	char b[BUF];
	REAL(int, "__open_2", const char *, int);
	return real(map(p, b), flags);
}

int __open64_2(const char *p, int flags)
{
	char b[BUF];
	REAL(int, "__open64_2", const char *, int);
	return real(map(p, b), flags);
}

PATH1(int, creat, mode_t)
PATH1(int, creat64, mode_t)
PATH1(int, stat, struct stat *)
PATH1(int, lstat, struct stat *)
PATH1(int, stat64, struct stat64 *)
PATH1(int, lstat64, struct stat64 *)
PATH1(int, access, int)
PATH1(int, chmod, mode_t)
PATH1(int, utime, const struct utimbuf *)
PATH1(int, utimes, const struct timeval *)
PATH0(DIR *, opendir)
PATH1(FILE *, fopen, const char *)
PATH1(FILE *, fopen64, const char *)
PATH1(char *, realpath, char *)
PATH1(int, truncate, off_t)
PATH0(int, chdir)

int __xstat(int v, const char *p, struct stat *st)
{
	char b[BUF];
	REAL(int, "__xstat", int, const char *, struct stat *);
	return real(v, map(p, b), st);
}

int __lxstat(int v, const char *p, struct stat *st)
{
	char b[BUF];
	REAL(int, "__lxstat", int, const char *, struct stat *);
	return real(v, map(p, b), st);
}

int __xstat64(int v, const char *p, struct stat64 *st)
{
	char b[BUF];
	REAL(int, "__xstat64", int, const char *, struct stat64 *);
	return real(v, map(p, b), st);
}

int __lxstat64(int v, const char *p, struct stat64 *st)
{
	char b[BUF];
	REAL(int, "__lxstat64", int, const char *, struct stat64 *);
	return real(v, map(p, b), st);
}

int fstatat(int fd, const char *p, struct stat *st, int flags)
{
	char b[BUF];
	REAL(int, "fstatat", int, const char *, struct stat *, int);
	return real(fd, fd == AT_FDCWD ? map(p, b) : p, st, flags);
}

int fstatat64(int fd, const char *p, struct stat64 *st, int flags)
{
	char b[BUF];
	REAL(int, "fstatat64", int, const char *, struct stat64 *, int);
	return real(fd, fd == AT_FDCWD ? map(p, b) : p, st, flags);
}

int faccessat(int fd, const char *p, int mode, int flags)
{
	char b[BUF];
	REAL(int, "faccessat", int, const char *, int, int);
	return real(fd, fd == AT_FDCWD ? map(p, b) : p, mode, flags);
}

/* drive C (a bare "C" not in the current folder) is the current folder */
static const char *drive(const char *p, char *b)
{
	if (p && (p[0] == 'C' || p[0] == 'c') && p[1] == 0 && !exists(p))
		return ".";
	return map(p, b);
}

int statfs(const char *p, struct statfs *st)
{
	char b[BUF];
	REAL(int, "statfs", const char *, struct statfs *);
	return real(drive(p, b), st);
}

int statvfs(const char *p, struct statvfs *st)
{
	char b[BUF];
	REAL(int, "statvfs", const char *, struct statvfs *);
	return real(drive(p, b), st);
}

PATH0(int, rmdir)
PATH0(int, unlink)

int mkdir(const char *p, mode_t mode)
{
	char b[BUF];
	REAL(int, "mkdir", const char *, mode_t);
	const char *m = map(p, b);
	if (m == b) {
		/* create the missing parents, one folder at a time */
		for (char *s = b + 1; *s; s++) {
			if (*s != '/')
				continue;
			*s = 0;
			if (!exists(b))
				real(b, mode);
			*s = '/';
		}
	}
	return real(m, mode);
}

int rename(const char *from, const char *to)
{
	char b1[BUF], b2[BUF];
	REAL(int, "rename", const char *, const char *);
	return real(map(from, b1), map(to, b2));
}

int link(const char *from, const char *to)
{
	char b1[BUF], b2[BUF];
	REAL(int, "link", const char *, const char *);
	return real(map(from, b1), map(to, b2));
}

int symlink(const char *target, const char *to)
{
	char b[BUF];
	REAL(int, "symlink", const char *, const char *);
	return real(target, map(to, b));
}

ssize_t readlink(const char *p, char *out, size_t n)
{
	char b[BUF];
	REAL(ssize_t, "readlink", const char *, char *, size_t);
	return real(map(p, b), out, n);
}

FILE *freopen(const char *p, const char *mode, FILE *f)
{
	char b[BUF];
	REAL(FILE *, "freopen", const char *, const char *, FILE *);
	return real(map(p, b), mode, f);
}

int utimensat(int fd, const char *p, const struct timespec t[2], int flags)
{
	char b[BUF];
	REAL(int, "utimensat", int, const char *, const struct timespec *, int);
	return real(fd, fd == AT_FDCWD ? map(p, b) : p, t, flags);
}

/* A program that Mono starts on its runtime (runtime \sdmmcdisk\navi\x.exe) is handed on by its host
 * path, so the runtime takes the program's folder (where its assemblies are) from it. */
int execve(const char *p, char *const argv[], char *const envp[])
{
	char b[BUF], b1[BUF];
	REAL(int, "execve", const char *, char *const *, char *const *);
	int n = 0;
	while (argv[n])
		n++;
	char *args[n + 1];
	memcpy(args, argv, (n + 1) * sizeof *args);
	if (n > 1 && strchr(args[1], '\\') && map(args[1], b1) == b1 && exists(b1))
		args[1] = b1;
	return real(map(p, b), args, envp);
}

int execv(const char *p, char *const argv[])
{
	char b[BUF];
	REAL(int, "execv", const char *, char *const *);
	return real(map(p, b), argv);
}
