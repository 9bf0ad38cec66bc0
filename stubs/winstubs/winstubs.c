/*
 * Stand-ins, for Mono on Linux, of the six Windows functions ManageSharesForm, FTPStatusBar and
 * FTPFileList call (uxtheme SetWindowTheme, shell32 SHGetFileInfo, user32 WindowFromPoint,
 * GetWindowLong, SetWindowLong, SendMessage). ObroVo.exe.config maps those DLLs to this library;
 * the build compiles it next to ObroVo.exe.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

#define SHGFI_SMALLICON 0x1
#define SHGFI_ICON 0x100

/* Visual styles don't exist under Mono; the call changes nothing and reports success (S_OK). */
int SetWindowTheme(void *hwnd, const void *subAppName, const void *subIdList)
{
    return 0;
}

/*
 * Fills in a file's icon: under Mono an icon handle is a GDI+ bitmap, so a blank one of the
 * asked size (16 or 32 pixels) is made. The struct begins with the icon handle.
 */
void *SHGetFileInfo(const void *path, unsigned attributes, void *info, unsigned infoSize, unsigned flags)
{
    typedef int (*CreateBitmap)(int, int, int, int, void *, void **);
    static CreateBitmap create;
    void *bitmap = NULL;
    if (info == NULL || infoSize < sizeof(void *))
        return 0;
    memset(info, 0, infoSize);
    if (!(flags & SHGFI_ICON))
        return (void *)1;
    if (create == NULL) {
        void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
        if (gdiplus != NULL)
            create = (CreateBitmap)dlsym(gdiplus, "GdipCreateBitmapFromScan0");
    }
    int size = (flags & SHGFI_SMALLICON) ? 16 : 32;
    /* 0x26200A is PixelFormat32bppARGB; a null buffer gives a transparent bitmap. */
    if (create == NULL || create(size, size, 0, 0x26200A, NULL, &bitmap) != 0)
        return 0;
    memcpy(info, &bitmap, sizeof(void *));
    return (void *)1;
}

/*
 * The top-level window at a screen point, as Mono's forms know it: the client window inside the
 * top-level X window under the point (a Form's Handle), or 0 where no window is.
 */
typedef struct _XDisplay Display;
typedef unsigned long Window;

void *WindowFromPoint(int x, int y)
{
    static Display *(*openDisplay)(const char *);
    static Window (*rootWindow)(Display *, int);
    static int (*defaultScreen)(Display *);
    static int (*translate)(Display *, Window, Window, int, int, int *, int *, Window *);
    static Display *display;
    if (display == NULL) {
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
        if (x11 == NULL)
            return 0;
        openDisplay = (Display *(*)(const char *))dlsym(x11, "XOpenDisplay");
        rootWindow = (Window (*)(Display *, int))dlsym(x11, "XRootWindow");
        defaultScreen = (int (*)(Display *))dlsym(x11, "XDefaultScreen");
        translate = (int (*)(Display *, Window, Window, int, int, int *, int *, Window *))dlsym(x11, "XTranslateCoordinates");
        if (!openDisplay || !rootWindow || !defaultScreen || !translate || (display = openDisplay(NULL)) == NULL)
            return 0;
    }
    Window root = rootWindow(display, defaultScreen(display)), window = root, child;
    int wx, wy;
    for (int depth = 0; depth < 2; depth++) {
        if (!translate(display, root, window, x, y, &wx, &wy, &child) || child == 0)
            break;
        window = child;
    }
    return window == root ? 0 : (void *)(uintptr_t)window;
}

/*
 * FTPStatusBar switches its progress bar to marquee through the window style and a message. Mono's
 * progress bar has no native window style, so there is nothing to change: no style bits are
 * set, and the message is not handled.
 */
int GetWindowLong(void *hwnd, int index)
{
    return 0;
}

int SetWindowLong(void *hwnd, int index, int newLong)
{
    return 0;
}

int SendMessage(void *hwnd, int msg, int wParam, int lParam)
{
    return 0;
}
