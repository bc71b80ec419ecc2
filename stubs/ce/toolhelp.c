/*
 * Stand-in for the Windows CE toolhelp.dll (process list), mapped by a dllmap in <exe>.config.
 * The device's processes are the ones running in the same device folder (current folder) as the
 * caller; each is named by its .exe (see ce_proc.h). Entries are CE PROCESSENTRY32 records.
 * Build: gcc -shared -fPIC -O2 -o libtoolhelp.so toolhelp.c
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdlib.h>
#include "ce_proc.h"

#define MAX_SNAPSHOTS 64
#define TH32CS_SNAPPROCESS 2

struct entry {
	uint32_t pid, ppid, threads;
	char name[260];
};

struct snapshot {
	struct entry *entries;
	int count, next;
};

static struct snapshot snapshots[MAX_SNAPSHOTS];

static void read_status(const char *pid, struct entry *e)
{
	char f[64], line[256];
	snprintf(f, sizeof f, "/proc/%s/status", pid);
	FILE *s = fopen(f, "r");
	if (!s)
		return;
	while (fgets(line, sizeof line, s)) {
		if (strncmp(line, "PPid:", 5) == 0)
			e->ppid = strtoul(line + 5, NULL, 10);
		else if (strncmp(line, "Threads:", 8) == 0)
			e->threads = strtoul(line + 8, NULL, 10);
	}
	fclose(s);
}

/* Returns a handle (1..MAX_SNAPSHOTS) to the list of the device's processes, or -1. */
intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t processid)
{
	char cwd[PATH_MAX], theirs[PATH_MAX], f[64], path[PATH_MAX];
	int slot;
	if (!(flags & TH32CS_SNAPPROCESS) || !getcwd(cwd, sizeof cwd))
		return -1;
	for (slot = 0; slot < MAX_SNAPSHOTS && snapshots[slot].entries; slot++)
		;
	DIR *proc = opendir("/proc");
	if (slot == MAX_SNAPSHOTS || !proc) {
		if (proc)
			closedir(proc);
		return -1;
	}
	struct snapshot *s = &snapshots[slot];
	int size = 64;
	s->entries = calloc(size, sizeof *s->entries);
	s->count = s->next = 0;
	struct dirent *d;
	while ((d = readdir(proc))) {
		if (!isdigit((unsigned char)d->d_name[0]))
			continue;
		snprintf(f, sizeof f, "/proc/%s/cwd", d->d_name);
		ssize_t n = readlink(f, theirs, sizeof theirs - 1);
		if (n <= 0)
			continue;
		theirs[n] = 0;
		if (strcmp(theirs, cwd) != 0 || !ce_program_path(d->d_name, path, sizeof path))
			continue;
		if (s->count == size)
			s->entries = realloc(s->entries, (size *= 2) * sizeof *s->entries);
		struct entry *e = &s->entries[s->count++];
		memset(e, 0, sizeof *e);
		e->pid = strtoul(d->d_name, NULL, 10);
		snprintf(e->name, sizeof e->name, "%s", ce_base_name(path));
		read_status(d->d_name, e);
	}
	closedir(proc);
	return slot + 1;
}

static struct snapshot *find(intptr_t handle)
{
	if (handle < 1 || handle > MAX_SNAPSHOTS || !snapshots[handle - 1].entries)
		return NULL;
	return &snapshots[handle - 1];
}

/* Fills a CE PROCESSENTRY32 (564 bytes; name as UTF-16 at offset 36) with the next entry. */
static int fill(struct snapshot *s, uint8_t *pe)
{
	if (!s || s->next >= s->count)
		return 0;
	struct entry *e = &s->entries[s->next++];
	uint32_t fields[9] = { 564, 1, e->pid, 0, 0, e->threads, e->ppid, 0, 0 };
	memcpy(pe, fields, sizeof fields);
	uint16_t *name = (uint16_t *)(pe + 36);
	int i;
	for (i = 0; e->name[i] && i < 259; i++)
		name[i] = (unsigned char)e->name[i];
	for (; i < 260; i++)
		name[i] = 0;
	memset(pe + 556, 0, 8);
	return 1;
}

int Process32First(intptr_t handle, uint8_t *pe)
{
	struct snapshot *s = find(handle);
	if (s)
		s->next = 0;
	return fill(s, pe);
}

int Process32Next(intptr_t handle, uint8_t *pe)
{
	return fill(find(handle), pe);
}

int CloseToolhelp32Snapshot(intptr_t handle)
{
	struct snapshot *s = find(handle);
	if (!s)
		return 0;
	free(s->entries);
	s->entries = NULL;
	return 1;
}
