/* Stand-in for the user32.dll and gdi32.dll calls of VideoHost, so that it runs under Mono on X11,
 * where Windows is not. It is not Windows: it holds only the ten functions that VideoHost calls.
 * Regions are libgdiplus regions, as Region.GetHrgn hands out under Mono. Mono's X11 driver breaks
 * when a bare NativeWindow's own X window is moved or resized, so each window's position, size,
 * visibility and region are shown on a black X window of the stand-in's own, made on first use in
 * the same parent, beside Mono's window, which stays where it is. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/shape.h>

typedef struct { int X, Y, Width, Height; } GpRect;
int GdipCreateRegionRectI(const GpRect *rect, void **region);
int GdipCreatePath(int fillMode, void **path);
int GdipAddPathEllipseI(void *path, int x, int y, int width, int height);
int GdipAddPathArcI(void *path, int x, int y, int width, int height, float start, float sweep);
int GdipClosePathFigure(void *path);
int GdipCreateRegionPath(void *path, void **region);
int GdipDeletePath(void *path);
int GdipCombineRegionRegion(void *region, void *other, int mode);
int GdipDeleteRegion(void *region);
int GdipCreateMatrix(void **matrix);
int GdipDeleteMatrix(void *matrix);
int GdipGetRegionScansCount(void *region, unsigned *count, void *matrix);
int GdipGetRegionScansI(void *region, GpRect *rects, int *count, void *matrix);

/* One X connection of the stand-in's own, used by the UI thread and the reader thread in turn. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static struct Surface { intptr_t hwnd; Window window; struct Surface *next; } *surfaces;

static void Open(void)
{
    pthread_mutex_lock(&lock);
    if (!display)
        display = XOpenDisplay(NULL);
}

static void Close(void)
{
    XFlush(display);
    pthread_mutex_unlock(&lock);
}

/* The window that shows hwnd: a child of the parent of Mono's whole window, that is, of the client
 * area of hwnd's parent. */
static Window SurfaceOf(intptr_t hwnd)
{
    struct Surface *surface;
    for (surface = surfaces; surface; surface = surface->next)
        if (surface->hwnd == hwnd)
            return surface->window;
    Window root, whole, parent, *children;
    unsigned count;
    XQueryTree(display, (Window)hwnd, &root, &whole, &children, &count);
    XFree(children);
    XQueryTree(display, whole, &root, &parent, &children, &count);
    XFree(children);
    surface = malloc(sizeof *surface);
    surface->hwnd = hwnd;
    surface->window = XCreateSimpleWindow(display, parent, 0, 0, 1, 1, 0, 0, BlackPixel(display, DefaultScreen(display)));
    surface->next = surfaces;
    surfaces = surface;
    return surface->window;
}

/* X11 coordinates are physical pixels already. */
int SetProcessDpiAwarenessContext(intptr_t value)
{
    return 1;
}

/* Mono's message loop takes this client message, sent to the window, as a posted message. */
int PostMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    XEvent event = { 0 };
    Open();
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)hwnd;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = hwnd;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wParam;
    event.xclient.data.l[3] = lParam;
    Status sent = XSendEvent(display, (Window)hwnd, False, NoEventMask, &event);
    Close();
    return sent != 0;
}

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int width, int height, unsigned flags)
{
    Open();
    Window window = SurfaceOf(hwnd);
    XMoveResizeWindow(display, window, x, y, width, height);
    if (flags & 0x40)
        XMapRaised(display, window);
    Close();
    return 1;
}

/* Returns whether the window was visible before. */
int ShowWindow(intptr_t hwnd, int command)
{
    XWindowAttributes attributes;
    Open();
    Window window = SurfaceOf(hwnd);
    XGetWindowAttributes(display, window, &attributes);
    if (command == 0)
        XUnmapWindow(display, window);
    else
        XMapRaised(display, window);
    Close();
    return attributes.map_state != IsUnmapped;
}

/* Only the region's rectangles, in window coordinates, show. After success the region is the
 * system's, so it is freed here. */
int SetWindowRgn(intptr_t hwnd, void *region, int redraw)
{
    void *matrix;
    unsigned count;
    GdipCreateMatrix(&matrix);
    if (GdipGetRegionScansCount(region, &count, matrix) != 0)
    {
        GdipDeleteMatrix(matrix);
        return 0;
    }
    GpRect *scans = malloc((count + 1) * sizeof *scans);
    XRectangle *rectangles = malloc((count + 1) * sizeof *rectangles);
    int filled = count;
    GdipGetRegionScansI(region, scans, &filled, matrix);
    GdipDeleteMatrix(matrix);
    for (int i = 0; i < filled; i++)
        rectangles[i] = (XRectangle){ scans[i].X, scans[i].Y, scans[i].Width, scans[i].Height };
    Open();
    XShapeCombineRectangles(display, SurfaceOf(hwnd), ShapeBounding, 0, 0, rectangles, filled, ShapeSet, Unsorted);
    Close();
    free(scans);
    free(rectangles);
    GdipDeleteRegion(region);
    return 1;
}

void *CreateRectRgn(int left, int top, int right, int bottom)
{
    GpRect rect = { left, top, right - left, bottom - top };
    void *region = NULL;
    GdipCreateRegionRectI(&rect, &region);
    return region;
}

static void *RegionOfPath(void *path)
{
    void *region = NULL;
    GdipCreateRegionPath(path, &region);
    GdipDeletePath(path);
    return region;
}

void *CreateEllipticRgn(int left, int top, int right, int bottom)
{
    void *path;
    GdipCreatePath(0, &path);
    GdipAddPathEllipseI(path, left, top, right - left, bottom - top);
    return RegionOfPath(path);
}

/* Each corner is a quarter of an ellipse width by height. */
void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
{
    void *path;
    GdipCreatePath(0, &path);
    GdipAddPathArcI(path, left, top, width, height, 180, 90);
    GdipAddPathArcI(path, right - width, top, width, height, 270, 90);
    GdipAddPathArcI(path, right - width, bottom - height, width, height, 0, 90);
    GdipAddPathArcI(path, left, bottom - height, width, height, 90, 90);
    GdipClosePathFigure(path);
    return RegionOfPath(path);
}

/* dest becomes first combined with second; the code passes first as dest. GDI's modes 1 to 4 (and,
 * or, xor, diff) are GDI+'s intersect, union, xor and exclude. Returns the kind of region: 1 empty,
 * 2 one rectangle, 3 more; 0 on error. */
int CombineRgn(void *dest, void *first, void *second, int mode)
{
    void *matrix;
    unsigned count = 0;
    if (GdipCombineRegionRegion(dest, second, mode) != 0)
        return 0;
    GdipCreateMatrix(&matrix);
    GdipGetRegionScansCount(dest, &count, matrix);
    GdipDeleteMatrix(matrix);
    return count == 0 ? 1 : count == 1 ? 2 : 3;
}

int DeleteObject(void *obj)
{
    return GdipDeleteRegion(obj) == 0;
}
