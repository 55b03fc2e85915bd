/*
 * Stand-in for the one user32.dll call that Cli.Shot makes, PrintWindow, which Mono lacks. Mono's
 * DllImport finds "user32.dll" as libuser32.so on LD_LIBRARY_PATH; stubs/run builds it there.
 * Under Mono a window handle is its X window id and the hdc from Graphics.GetHdc() is libgdiplus's
 * Graphics on the bitmap, so this copies the window's place on the root window (the controls
 * included) out of X11 and draws it through a second Graphics made from that hdc. It returns 0
 * where it can't, so that Cli falls back to DrawToBitmap.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>

/* The libgdiplus calls used here; the library ships no header for them. */
int GdipCreateFromHDC(void *hdc, void **graphics);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);

#define PixelFormat32bppARGB 0x26200A

static int x_failed;

static int on_x_error(Display *display, XErrorEvent *event)
{
    x_failed = 1;
    return 0;
}

int PrintWindow(unsigned long hwnd, void *hdc, unsigned int flags)
{
    Display *display = XOpenDisplay(NULL);
    XWindowAttributes window, root;
    Window child;
    XImage *image = NULL;
    void *graphics = NULL, *bitmap = NULL;
    int x, y, ok = 0;

    if (!display) return 0;
    XSetErrorHandler(on_x_error);
    x_failed = 0;
    if (XGetWindowAttributes(display, (Window)hwnd, &window) && !x_failed
        && XGetWindowAttributes(display, DefaultRootWindow(display), &root)
        && XTranslateCoordinates(display, (Window)hwnd, DefaultRootWindow(display), 0, 0, &x, &y, &child)
        && !x_failed && x >= 0 && y >= 0 && x + window.width <= root.width && y + window.height <= root.height)
        image = XGetImage(display, DefaultRootWindow(display), x, y, window.width, window.height, AllPlanes, ZPixmap);
    if (image && !x_failed && image->bits_per_pixel == 32) {
        for (int row = 0; row < image->height; row++)
            for (int col = 0; col < image->width; col++)
                image->data[row * image->bytes_per_line + col * 4 + 3] = (char)0xff;
        ok = GdipCreateBitmapFromScan0(image->width, image->height, image->bytes_per_line, PixelFormat32bppARGB,
                                       (unsigned char *)image->data, &bitmap) == 0
             && GdipCreateFromHDC(hdc, &graphics) == 0
             && GdipDrawImageI(graphics, bitmap, 0, 0) == 0;
    }
    if (graphics) GdipDeleteGraphics(graphics);
    if (bitmap) GdipDisposeImage(bitmap);
    if (image) XDestroyImage(image);
    XCloseDisplay(display);
    return ok;
}
