/* Stand-in of Windows' user32.dll for FindWindow: finds a top-level X window by its exact title. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

static Window find(Display *display, Window window, const char *title)
{
    char *name = NULL;
    Window root, parent, *children = NULL, found = 0;
    unsigned int count, i;

    if (XFetchName(display, window, &name) && name)
    {
        found = strcmp(name, title) == 0 ? window : 0;
        XFree(name);
    }
    if (!found && XQueryTree(display, window, &root, &parent, &children, &count))
    {
        for (i = 0; i < count && !found; i++)
            found = find(display, children[i], title);
        if (children)
            XFree(children);
    }
    return found;
}

void *FindWindow(void *cls, const char *title)
{
    Display *display;
    Window found;

    if (!title || !(display = XOpenDisplay(NULL)))
        return NULL;
    found = find(display, DefaultRootWindow(display), title);
    XCloseDisplay(display);
    return (void *)(uintptr_t)found;
}
