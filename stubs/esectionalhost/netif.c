/*
 * Stand-in for the host's adapter list as Mono reads it (libc's getifaddrs), for esectional's device id
 * (DeviceProfile takes the first adapter that is not loopback and has multicast addresses). Windows and
 * CE list each adapter's joined multicast groups with its addresses; Mono on Linux finds them only among
 * the addresses getifaddrs lists, where the host never puts them. This answers getifaddrs as libc does,
 * then adds, for each adapter, the IPv4 groups the host has joined on it (/proc/net/igmp) as further
 * addresses of that adapter; freeifaddrs frees them with the list.
 * Mapped for Mono's own calls by a dllentry of the "libc" dllmap in a copy of Mono's config that
 * MONO_CONFIG names (tests/Shared/ProgramStart.targets builds both).
 * Build: gcc -shared -fPIC -O2 -o libnetif.so netif.c -ldl -lpthread
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct group_addr {
	struct ifaddrs entry;
	struct sockaddr_in addr;
	char name[32];
};

/* Each list handed out, with the block of groups appended to it. */
struct handed_out {
	struct ifaddrs *list;
	struct group_addr *groups;
	struct handed_out *next;
};

static struct handed_out *handed;
static pthread_mutex_t handed_lock = PTHREAD_MUTEX_INITIALIZER;

int getifaddrs(struct ifaddrs **ifap)
{
	int (*real)(struct ifaddrs **) = (int (*)(struct ifaddrs **))dlsym(RTLD_NEXT, "getifaddrs");
	int rc = real(ifap);
	if (rc != 0 || *ifap == NULL)
		return rc;
	FILE *f = fopen("/proc/net/igmp", "r");
	if (f == NULL)
		return rc;
	struct group_addr *groups = NULL;
	int count = 0;
	char line[256], device[32] = "";
	unsigned int group;
	while (fgets(line, sizeof line, f) != NULL) {
		/* "<index>\t<device> : <count> <querier>" starts an adapter; "\t\t\t\t<hex group> ..." follows. */
		if (line[0] != '\t') {
			if (sscanf(line, "%*d %31s", device) != 1)
				device[0] = '\0';
			continue;
		}
		if (device[0] == '\0' || sscanf(line, " %x", &group) != 1)
			continue;
		struct group_addr *more = realloc(groups, (count + 1) * sizeof *groups);
		if (more == NULL)
			break;
		groups = more;
		memset(&groups[count], 0, sizeof *groups);
		strcpy(groups[count].name, device);
		groups[count].addr.sin_family = AF_INET;
		groups[count].addr.sin_addr.s_addr = group; /* the kernel prints the address as it lies in memory */
		count++;
	}
	fclose(f);
	if (count == 0)
		return rc;
	struct ifaddrs *last = *ifap;
	while (last->ifa_next != NULL)
		last = last->ifa_next;
	for (int i = 0; i < count; i++) {
		groups[i].entry.ifa_name = groups[i].name;
		groups[i].entry.ifa_addr = (struct sockaddr *)&groups[i].addr;
		groups[i].entry.ifa_next = i + 1 < count ? &groups[i + 1].entry : NULL;
		for (struct ifaddrs *a = *ifap; a != last->ifa_next; a = a->ifa_next)
			if (strcmp(a->ifa_name, groups[i].name) == 0)
				groups[i].entry.ifa_flags = a->ifa_flags;
	}
	last->ifa_next = &groups[0].entry;
	struct handed_out *h = malloc(sizeof *h);
	if (h == NULL) {
		last->ifa_next = NULL;
		free(groups);
		return rc;
	}
	h->list = *ifap;
	h->groups = groups;
	pthread_mutex_lock(&handed_lock);
	h->next = handed;
	handed = h;
	pthread_mutex_unlock(&handed_lock);
	return rc;
}

void freeifaddrs(struct ifaddrs *ifa)
{
	void (*real)(struct ifaddrs *) = (void (*)(struct ifaddrs *))dlsym(RTLD_NEXT, "freeifaddrs");
	pthread_mutex_lock(&handed_lock);
	for (struct handed_out **p = &handed; *p != NULL; p = &(*p)->next) {
		if ((*p)->list != ifa)
			continue;
		struct handed_out *h = *p;
		*p = h->next;
		for (struct ifaddrs *a = ifa; a != NULL; a = a->ifa_next)
			if (a->ifa_next == &h->groups[0].entry)
				a->ifa_next = NULL;
		free(h->groups);
		free(h);
		break;
	}
	pthread_mutex_unlock(&handed_lock);
	real(ifa);
}
