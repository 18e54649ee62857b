/*
 * Stand-in for Windows' user32.dll and gdi32.dll, which don't exist off Windows; built as libuser32.so and
 * libgdi32.so beside Lumeview.exe (stubs.targets). It holds only the calls that Native declares. Nothing orders
 * windows here, so SetWindowPos just succeeds. UpdateLayeredWindow stands in for the screen: it prints the
 * window's place and size to standard error and, when LUMEVIEW_FRAME names a file, saves the bitmap selected
 * into the source DC there as PNG. Under Mono, Bitmap.GetHbitmap hands out libgdiplus images.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { void *obj; } DC; /* remembers the object selected into it */
static DC screen;

static void *gdip(const char *name) {
  static void *lib;
  if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW);
  return lib ? dlsym(lib, name) : NULL;
}

void *GetDC(void *wnd) { return &screen; }
int ReleaseDC(void *wnd, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *obj) { void *old = ((DC *)dc)->obj; ((DC *)dc)->obj = obj; return old; }
int DeleteObject(void *obj) {
  int (*dispose)(void *) = (int (*)(void *))gdip("GdipDisposeImage");
  return obj && dispose && dispose(obj) == 0;
}
int SetWindowPos(void *wnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

int UpdateLayeredWindow(void *wnd, void *dst, POINT *pos, SIZE *size, void *src, POINT *srcPos, unsigned key,
                        void *blend, unsigned flags) {
  static const unsigned char png[16] = { 0x06, 0xf4, 0x7c, 0x55, 0x04, 0x1a, 0xd3, 0x11,
                                         0x9a, 0x73, 0x00, 0x00, 0xf8, 0x1e, 0xf3, 0x2e }; /* PNG encoder CLSID */
  const char *file = getenv("LUMEVIEW_FRAME");
  int (*save)(void *, const unsigned short *, const void *, const void *) =
    (int (*)(void *, const unsigned short *, const void *, const void *))gdip("GdipSaveImageToFile");
  fprintf(stderr, "UpdateLayeredWindow %d,%d %dx%d\n", pos->x, pos->y, size->cx, size->cy);
  if (file && *file && save && src && ((DC *)src)->obj) {
    unsigned short name[4096]; int i = 0; /* UTF-16 file name */
    for (; file[i] && i < 4095; i++) name[i] = (unsigned char)file[i];
    name[i] = 0;
    if (save(((DC *)src)->obj, name, png, NULL) != 0) return 0;
  }
  return 1;
}
