/*
 * Stand-in for Windows' user32.dll on the X server (Mono maps DllImport("user32.dll") to
 * libuser32.so): GetForegroundWindow, GetWindowThreadProcessId and GetWindowPlacement. With no
 * window manager, the foreground window is the top viewable top-level window in the root's
 * stacking order; its process comes from the X-Resource extension.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXRes
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { unsigned int length, flags, showCmd; POINT ptMinPosition, ptMaxPosition; RECT rcNormalPosition; } WINDOWPLACEMENT;

static Display *display;
static int failed;
static int (*previous_handler)(Display *, XErrorEvent *);

/* Errors on this library's own connection (a window that is gone) only mark the call failed. */
static int on_error(Display *d, XErrorEvent *e)
{
	if (d == display) { failed = 1; return 0; }
	return previous_handler ? previous_handler(d, e) : 0;
}

/* A connection of its own, so the program's own X connection is left alone. */
static Display *open_display(void)
{
	if (!display) {
		display = XOpenDisplay(NULL);
		previous_handler = XSetErrorHandler(on_error);
	}
	return display;
}

/* The child of the root that holds the window. */
static Window top_level(Display *d, Window w)
{
	Window root, parent, *children;
	unsigned int count;
	for (;;) {
		failed = 0;
		if (!XQueryTree(d, w, &root, &parent, &children, &count) || failed) return 0;
		if (children) XFree(children);
		if (parent == root || parent == 0) return w;
		w = parent;
	}
}

void *GetForegroundWindow(void)
{
	Display *d = open_display();
	Window root, parent, *children;
	unsigned int count;
	uintptr_t found = 0;
	if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &count)) return 0;
	for (int i = (int)count - 1; i >= 0 && !found; i--) {
		XWindowAttributes a;
		failed = 0;
		if (XGetWindowAttributes(d, children[i], &a) && !failed && a.map_state == IsViewable
			&& !a.override_redirect && a.width > 1 && a.height > 1)
			found = children[i];
	}
	if (children) XFree(children);
	return (void *)found;
}

unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *processId)
{
	Display *d = open_display();
	XResClientIdSpec spec = { (XID)(uintptr_t)hwnd, XRES_CLIENT_ID_PID_MASK };
	long count = 0;
	XResClientIdValue *ids = NULL;
	unsigned int pid = 0;
	if (d && hwnd && XResQueryClientIds(d, 1, &spec, &count, &ids) == Success) {
		for (long i = 0; i < count; i++)
			if (XResGetClientPid(&ids[i]) > 0) pid = (unsigned int)XResGetClientPid(&ids[i]);
		XResClientIdsDestroy(count, ids);
	}
	if (processId) *processId = pid;
	return pid;
}

int GetWindowPlacement(void *hwnd, WINDOWPLACEMENT *placement)
{
	Display *d = open_display();
	Window w = d && hwnd ? top_level(d, (Window)(uintptr_t)hwnd) : 0;
	XWindowAttributes a;
	if (!w) return 0;
	failed = 0;
	if (!XGetWindowAttributes(d, w, &a) || failed) return 0;
	placement->flags = 0;
	placement->showCmd = a.map_state == IsViewable ? 1 /* SW_SHOWNORMAL */ : 2 /* SW_SHOWMINIMIZED */;
	placement->ptMinPosition.x = placement->ptMinPosition.y = -1;
	placement->ptMaxPosition.x = placement->ptMaxPosition.y = -1;
	placement->rcNormalPosition.left = a.x;
	placement->rcNormalPosition.top = a.y;
	placement->rcNormalPosition.right = a.x + a.width;
	placement->rcNormalPosition.bottom = a.y + a.height;
	return 1;
}
