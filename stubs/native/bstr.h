/* BSTR and UTF-16 helpers shared by the native stand-ins (chunker.c, nlpwin.c, sentsep.c, ModelWrap.c).
   A BSTR as .NET on Linux allocates and frees it (Marshal.AllocBSTR/FreeBSTR): one malloc'd block, a header of
   sizeof(void *) bytes whose last 4 bytes hold the length in bytes, then the UTF-16 code units and a 0. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t *BSTR;

static uint32_t bstr_len(BSTR b)
{
    return b ? ((uint32_t *)b)[-1] / 2 : 0;
}

static BSTR bstr_alloc(const uint16_t *s, uint32_t n)
{
    char *block = malloc(sizeof(void *) + 2 * (size_t)n + 2);
    BSTR b = (BSTR)(block + sizeof(void *));
    ((uint32_t *)b)[-1] = 2 * n;
    memcpy(b, s, 2 * (size_t)n);
    b[n] = 0;
    return b;
}

static void bstr_free(BSTR b)
{
    if (b)
        free((char *)b - sizeof(void *));
}

/* Reads one code point of s[0..n) at *i and moves *i past it (a lone surrogate stands for itself). */
static uint32_t utf16_next(const uint16_t *s, uint32_t n, uint32_t *i)
{
    uint32_t c = s[(*i)++];
    if (c >= 0xD800 && c < 0xDC00 && *i < n && s[*i] >= 0xDC00 && s[*i] < 0xE000)
        c = 0x10000 + ((c - 0xD800) << 10) + (s[(*i)++] - 0xDC00);
    return c;
}

/* Appends code point c as UTF-8 at p; returns the end. */
static char *utf8_put(char *p, uint32_t c)
{
    if (c < 0x80)
        *p++ = (char)c;
    else if (c < 0x800)
    {
        *p++ = (char)(0xC0 | c >> 6);
        *p++ = (char)(0x80 | (c & 0x3F));
    }
    else if (c < 0x10000)
    {
        *p++ = (char)(0xE0 | c >> 12);
        *p++ = (char)(0x80 | (c >> 6 & 0x3F));
        *p++ = (char)(0x80 | (c & 0x3F));
    }
    else
    {
        *p++ = (char)(0xF0 | c >> 18);
        *p++ = (char)(0x80 | (c >> 12 & 0x3F));
        *p++ = (char)(0x80 | (c >> 6 & 0x3F));
        *p++ = (char)(0x80 | (c & 0x3F));
    }
    return p;
}

/* UTF-16 s[0..n) as a malloc'd, 0-terminated UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s, uint32_t n)
{
    char *out = malloc(3 * (size_t)n + 1), *p = out;
    uint32_t i = 0;
    while (i < n)
        p = utf8_put(p, utf16_next(s, n, &i));
    *p = 0;
    return out;
}

/* UTF-8 s as a new BSTR. */
static BSTR utf8_to_bstr(const char *s)
{
    size_t n = strlen(s);
    uint16_t *u = malloc(2 * n + 2);
    uint32_t k = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            u[k++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            u[k++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        }
        else
            u[k++] = (uint16_t)c;
    }
    BSTR b = bstr_alloc(u, k);
    free(u);
    return b;
}
