/* Stand-in for Windows' gdi32.dll, used only here (Linux, Mono): the memory DC and DIB section
   behind the wheel's layered window. */
#include <stdlib.h>
#include "win32.h"

typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

DC *CreateCompatibleDC(DC *dc) { return calloc(1, sizeof(DC)); }

/* Only the 32-bit top-down DIBs the wheel asks for (negative height). */
Bitmap *CreateDIBSection(DC *dc, const BITMAPINFOHEADER *bi, unsigned usage, void **bits, void *section, unsigned offset)
{
    Bitmap *b = calloc(1, sizeof(Bitmap));
    b->w = bi->biWidth;
    b->h = abs(bi->biHeight);
    b->bits = calloc((size_t)b->w * b->h, 4);
    *bits = b->bits;
    return b;
}

void *SelectObject(DC *dc, Bitmap *obj)
{
    Bitmap *old = dc->bmp;
    dc->bmp = obj;
    return old;
}

int DeleteObject(Bitmap *b)
{
    free(b->bits);
    free(b);
    return 1;
}

int DeleteDC(DC *dc) { free(dc); return 1; }
