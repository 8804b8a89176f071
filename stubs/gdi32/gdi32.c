/*
 * Stand-in for the Windows GDI text calls (gdi32.dll) that ClassicNfoRenderer makes, for running
 * it under Mono on Linux: CreateFontIndirect, SelectObject, DeleteObject, SetTextColor, SetBkMode,
 * SetTextCharacterExtra, TextOutA and TextOutW, and no others. A font handle remembers the
 * LOGFONT's height and underline flag; the drawing is handed on to libgdiplus, which Mono's
 * System.Drawing uses and whose graphics Mono's Graphics.GetHdc() hands out as the "HDC".
 * Text is drawn with the generic monospace family, not the requested face.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;
typedef struct { float x, y, width, height; } RectF;

/* The libgdiplus calls used here; each returns a status, 0 on success. */
int GdipCreateFromHDC(void *hdc, void **graphics);
int GdipDeleteGraphics(void *graphics);
int GdipGetGenericFontFamilyMonospace(void **family);
int GdipCreateFont(const void *family, float emSize, int style, int unit, void **font);
int GdipDeleteFont(void *font);
int GdipCreateSolidFill(uint32_t argb, void **brush);
int GdipDeleteBrush(void *brush);
int GdipStringFormatGetGenericTypographic(void **format);
int GdipDrawString(void *graphics, const WCHAR *text, int length, const void *font,
                   const RectF *layout, const void *format, const void *brush);

#define UNIT_PIXEL 2
#define FONT_STYLE_UNDERLINE 4

/* The start of LOGFONT, up to the fields read here; the rest is left unread. */
typedef struct {
    int32_t lfHeight, lfWidth, lfEscapement, lfOrientation, lfWeight;
    uint8_t lfItalic, lfUnderline;
} LogFontStart;

typedef struct {
    int height;
    int underline;
} Font;

/* The state of the one DC that is painted at a time, on the UI thread. */
static Font *selected_font;
static int32_t text_color;

void *CreateFontIndirect(const LogFontStart *logfont)
{
    Font *font = malloc(sizeof(Font));
    if (font == NULL)
        return NULL;
    font->height = logfont->lfHeight < 0 ? -logfont->lfHeight : logfont->lfHeight;
    font->underline = logfont->lfUnderline != 0;
    return font;
}

int DeleteObject(void *object)
{
    if (object == NULL)
        return 0;
    if (selected_font == object)
        selected_font = NULL;
    free(object);
    return 1;
}

void *SelectObject(void *hdc, void *object)
{
    Font *previous = selected_font;
    (void)hdc;
    selected_font = object;
    return previous;
}

uint32_t SetTextColor(void *hdc, int32_t color)
{
    int32_t previous = text_color;
    (void)hdc;
    text_color = color;
    return (uint32_t)previous;
}

int SetBkMode(void *hdc, int mode)
{
    (void)hdc;
    (void)mode;
    return 1;
}

int SetTextCharacterExtra(void *hdc, int extra)
{
    (void)hdc;
    (void)extra;
    return 0;
}

int TextOutW(void *hdc, int x, int y, const WCHAR *text, int length)
{
    void *graphics = NULL, *family = NULL, *font = NULL, *brush = NULL, *format = NULL;
    int height = selected_font != NULL && selected_font->height > 0 ? selected_font->height : 12;
    int style = selected_font != NULL && selected_font->underline ? FONT_STYLE_UNDERLINE : 0;
    /* COLORREF is 0x00BBGGRR; GDI+ wants 0xAARRGGBB. */
    uint32_t colorref = (uint32_t)text_color;
    uint32_t argb = 0xFF000000u | ((colorref & 0xFFu) << 16) | (colorref & 0xFF00u) | ((colorref >> 16) & 0xFFu);
    RectF layout = { (float)x, (float)y, 0.0f, 0.0f };
    /* The generic family and format are shared ones of libgdiplus, so only the rest is freed. */
    int ok = GdipCreateFromHDC(hdc, &graphics) == 0
        && GdipGetGenericFontFamilyMonospace(&family) == 0
        && GdipCreateFont(family, (float)height, style, UNIT_PIXEL, &font) == 0
        && GdipCreateSolidFill(argb, &brush) == 0
        && GdipStringFormatGetGenericTypographic(&format) == 0
        && GdipDrawString(graphics, text, length, font, &layout, format, brush) == 0;

    if (brush != NULL)
        GdipDeleteBrush(brush);
    if (font != NULL)
        GdipDeleteFont(font);
    if (graphics != NULL)
        GdipDeleteGraphics(graphics);
    return ok;
}

int TextOutA(void *hdc, int x, int y, const char *text, int length)
{
    /* Code page 437 gives one UTF-16 unit for each byte. */
    WCHAR *wide = malloc((size_t)(length > 0 ? length : 1) * sizeof(WCHAR));
    char *in = (char *)text, *out = (char *)wide;
    size_t in_left = (size_t)length, out_left = (size_t)length * sizeof(WCHAR);
    iconv_t cd = iconv_open("UTF-16LE", "CP437");
    int ok = 0;

    if (wide != NULL && cd != (iconv_t)-1) {
        iconv(cd, &in, &in_left, &out, &out_left);
        ok = TextOutW(hdc, x, y, wide, length - (int)(out_left / sizeof(WCHAR)));
    }
    if (cd != (iconv_t)-1)
        iconv_close(cd);
    free(wide);
    return ok;
}
