/*
 * Shared by the CE stand-ins libtoolhelp.so and libcoredll.so: how a Linux process is named the
 * way CE names it, by its .exe. A program run by Mono (mono navi.exe, mono \sdmmcdisk\x.exe) is
 * named by its first *.exe argument; any other program by its executable file's name.
 */
#ifndef CE_PROC_H
#define CE_PROC_H

#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static const char *ce_base_name(const char *p)
{
	const char *b = p;
	for (; *p; p++)
		if (*p == '/' || *p == '\\')
			b = p + 1;
	return b;
}

static int ce_ends_with_exe(const char *s)
{
	size_t n = strlen(s);
	return n > 4 && strcasecmp(s + n - 4, ".exe") == 0;
}

/* A program run by Mono: its runtime is named mono*, or (a runtime under another name, as
 * stubs/device/prepare.sh makes for navia.exe) it has the Mono class library mapped. */
static int ce_is_mono(const char *pid, const char *exe)
{
	char f[64], line[512];
	int found = strncmp(ce_base_name(exe), "mono", 4) == 0;
	snprintf(f, sizeof f, "/proc/%s/maps", pid);
	FILE *m = found ? NULL : fopen(f, "r");
	while (m && !found && fgets(line, sizeof line, m))
		found = strstr(line, "/mscorlib.dll") != NULL;
	if (m)
		fclose(m);
	return found;
}

/* Writes to path the program file of process pid ("self" allowed): for Mono, its first *.exe
 * argument as given; otherwise the executable. Returns 0 when the process can't be read. */
static int ce_program_path(const char *pid, char *path, size_t size)
{
	char f[64], exe[PATH_MAX], args[8192];
	snprintf(f, sizeof f, "/proc/%s/exe", pid);
	ssize_t n = readlink(f, exe, sizeof exe - 1);
	if (n <= 0)
		return 0;
	exe[n] = 0;
	if (ce_is_mono(pid, exe)) {
		snprintf(f, sizeof f, "/proc/%s/cmdline", pid);
		FILE *c = fopen(f, "r");
		if (c) {
			size_t len = fread(args, 1, sizeof args - 1, c);
			fclose(c);
			args[len] = 0;
			for (size_t i = strlen(args) + 1; i < len; i += strlen(args + i) + 1) {
				if (ce_ends_with_exe(args + i)) {
					snprintf(path, size, "%s", args + i);
					return 1;
				}
			}
		}
	}
	snprintf(path, size, "%s", exe);
	return 1;
}

#endif
