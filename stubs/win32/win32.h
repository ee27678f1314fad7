/* Stand-in for Windows, used only here (Linux, Mono, Xvfb): the device contexts and DIB
   sections that gdi32.c makes and user32.c's UpdateLayeredWindow reads. */
#include <stdint.h>

typedef struct { int w, h; uint32_t *bits; } Bitmap;   /* 32-bit top-down pixels, premultiplied BGRA */
typedef struct { Bitmap *bmp; } DC;
