/*
 * Stand-in for the Windows CE coredll.dll calls that Process.cs makes, mapped by a dllmap in
 * <exe>.config. Process handles are process IDs; window handles are X11 window IDs (libX11 is
 * loaded when a window call is made).
 * Build: gcc -shared -fPIC -O2 -o libcoredll.so coredll.c -ldl
 */
#include <dlfcn.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include "ce_proc.h"

/* OpenProcess: a handle to a running process is its ID; NULL when there is no such process. */
intptr_t OpenProcess(int flags, int inherit, int pid)
{
	return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM) ? pid : 0;
}

int TerminateProcess(intptr_t handle, uint32_t exitCode)
{
	return handle > 0 && kill((pid_t)handle, SIGKILL) == 0;
}

/* Nothing is held open for a process handle; a NULL handle is an error as on CE. */
int CloseHandle(intptr_t handle)
{
	return handle != 0;
}

/* GetModuleFileName(NULL): the running program's .exe as UTF-16, nSize characters at most. */
int GetModuleFileName(intptr_t module, uint16_t *buf, int nSize)
{
	char path[PATH_MAX], full[PATH_MAX * 2];
	if (module != 0 || nSize <= 0 || !ce_program_path("self", path, sizeof path))
		return 0;
	if (path[0] != '/' && getcwd(full, PATH_MAX))
		strcat(strcat(full, "/"), path);
	else
		strcpy(full, path);
	int n;
	for (n = 0; full[n] && n < nSize - 1; n++)
		buf[n] = (unsigned char)full[n];
	buf[n] = 0;
	return n;
}

/* The few libX11 calls used, loaded on first use. */
typedef unsigned long Window;
static struct {
	void *(*XOpenDisplay)(const char *);
	int (*XCloseDisplay)(void *);
	Window (*XDefaultRootWindow)(void *);
	int (*XQueryTree)(void *, Window, Window *, Window *, Window **, unsigned int *);
	int (*XFetchName)(void *, Window, char **);
	int (*XFree)(void *);
	int (*XMapRaised)(void *, Window);
	int (*XSetInputFocus)(void *, Window, int, unsigned long);
	int (*XSync)(void *, int);
	void *(*XSetErrorHandler)(int (*)(void *, void *));
} x;
static int x_failed;

static int x_error(void *display, void *event)
{
	x_failed = 1;
	return 0;
}

static void *x_open(void)
{
	static void *lib;
	if (!lib) {
		lib = dlopen("libX11.so.6", RTLD_NOW);
		if (!lib)
			return NULL;
		const char *names[] = { "XOpenDisplay", "XCloseDisplay", "XDefaultRootWindow", "XQueryTree", "XFetchName",
					"XFree", "XMapRaised", "XSetInputFocus", "XSync", "XSetErrorHandler" };
		void **f = (void **)&x;
		for (int i = 0; i < 10; i++)
			if (!(f[i] = dlsym(lib, names[i])))
				return NULL;
	}
	void *d = x.XOpenDisplay(NULL);
	if (d)
		x.XSetErrorHandler(x_error);
	x_failed = 0;
	return d;
}

/* Brings the window forward and gives it the input focus; FALSE for a NULL or unknown window. */
int SetForegroundWindow(intptr_t hwnd)
{
	void *d;
	if (hwnd == 0 || !(d = x_open()))
		return 0;
	x.XMapRaised(d, (Window)hwnd);
	x.XSetInputFocus(d, (Window)hwnd, 2 /* RevertToParent */, 0 /* CurrentTime */);
	x.XSync(d, 0);
	int ok = !x_failed;
	x.XCloseDisplay(d);
	return ok;
}

static Window find_named(void *d, Window w, const char *name)
{
	char *title = NULL;
	Window root, parent, *children = NULL, found = 0;
	unsigned int n = 0;
	if (x.XFetchName(d, w, &title) && title) {
		found = strcmp(title, name) == 0 ? w : 0;
		x.XFree(title);
	}
	if (!found && x.XQueryTree(d, w, &root, &parent, &children, &n)) {
		for (unsigned int i = 0; i < n && !found; i++)
			found = find_named(d, children[i], name);
		if (children)
			x.XFree(children);
	}
	return found;
}

/* FindWindow(NULL, title): the first window with that exact title. Window classes are not
 * known on this host, so a class name never matches. */
intptr_t FindWindow(const char *className, const char *windowName)
{
	void *d;
	if (className || !windowName || !(d = x_open()))
		return 0;
	Window w = find_named(d, x.XDefaultRootWindow(d), windowName);
	x.XCloseDisplay(d);
	return (intptr_t)w;
}
