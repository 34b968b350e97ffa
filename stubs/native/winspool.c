/* Stand-in for the Windows print spooler (winspool.drv) that EvteVik.FisYazdir sends raw receipts to.
   Under Mono SolviNix's and WebPos's App.config map winspool.drv here (libwinspool.so) with <dllmap>.
   A printer is a file: $WINSPOOL_DIR/<name>, else $WINSTUB_DIR/printers/<name>, else ~/.winstub/printers/<name>. The printers it knows are the
   files there (EnumPrintersW lists them); every byte a RAW document writes is appended to that printer's file,
   so a run can read back what each printer received. Opening a name with no file fails as Windows does (1801). */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar;

static void dir(char *out, size_t n)
{
    const char *p = getenv("WINSPOOL_DIR"), *w = getenv("WINSTUB_DIR"), *h = getenv("HOME");
    if (p && *p) snprintf(out, n, "%s", p);
    else if (w && *w) snprintf(out, n, "%s/printers", w);
    else snprintf(out, n, "%s/.winstub/printers", h ? h : ".");
}

/* UTF-16 -> UTF-8 (names are short; surrogate pairs are joined). */
static void utf8(const wchar *s, char *o, size_t n)
{
    size_t k = 0;
    for (; s && *s && k + 5 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) o[k++] = c;
        else if (c < 0x800) { o[k++] = 0xC0 | c >> 6; o[k++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { o[k++] = 0xE0 | c >> 12; o[k++] = 0x80 | (c >> 6 & 63); o[k++] = 0x80 | (c & 63); }
        else { o[k++] = 0xF0 | c >> 18; o[k++] = 0x80 | (c >> 12 & 63); o[k++] = 0x80 | (c >> 6 & 63); o[k++] = 0x80 | (c & 63); }
    }
    o[k] = 0;
}

/* UTF-8 -> UTF-16 into o (count in wchars, with the terminator); returns the count needed. */
static size_t utf16(const unsigned char *s, wchar *o)
{
    size_t k = 0;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (s[0] & 63) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (s[0] & 63) << 6 | (s[1] & 63); s += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (s[0] & 63); s += 1; }
        if (c >= 0x10000) { if (o) { o[k] = 0xD800 + ((c - 0x10000) >> 10); o[k + 1] = 0xDC00 + ((c - 0x10000) & 1023); } k += 2; }
        else { if (o) o[k] = c; k++; }
    }
    if (o) o[k] = 0;
    return k + 1;
}

typedef struct { FILE *f; int doc; } printer;

int OpenPrinterW(const wchar *name, printer **h, void *defaults)
{
    char d[1024], n[512], p[1600]; struct stat st;
    dir(d, sizeof d); utf8(name, n, sizeof n);
    snprintf(p, sizeof p, "%s/%s", d, n);
    *h = 0;
    if (!*n || strchr(n, '/') || stat(p, &st) != 0 || !S_ISREG(st.st_mode)) { errno = 1801; return 0; } /* ERROR_INVALID_PRINTER_NAME */
    printer *r = calloc(1, sizeof *r);
    if (!(r->f = fopen(p, "ab"))) { free(r); errno = 5; return 0; }                                        /* ERROR_ACCESS_DENIED */
    *h = r; return 1;
}

int StartDocPrinterW(printer *h, int level, void *info) { if (!h || h->doc) { errno = 6; return 0; } h->doc = 1; return 1; }
int StartPagePrinter(printer *h) { return h && h->doc; }
int WritePrinter(printer *h, const void *b, int n, int *written)
{
    *written = 0;
    if (!h || !h->doc) { errno = 6; return 0; }                                                           /* ERROR_INVALID_HANDLE */
    *written = (int)fwrite(b, 1, n, h->f);
    return *written == n;
}
int EndPagePrinter(printer *h) { return h && h->doc; }
int EndDocPrinter(printer *h) { if (!h || !h->doc) return 0; h->doc = 0; return fflush(h->f) == 0; }
int ClosePrinter(printer *h) { if (!h) return 0; fclose(h->f); free(h); return 1; }

/* Level 4 only: PRINTER_INFO_4W { pPrinterName, pServerName, Attributes } records, the names after them. */
typedef struct { wchar *name; wchar *server; uint32_t attr; } info4;

int EnumPrintersW(uint32_t flags, const wchar *name, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned)
{
    char d[1024], p[1600]; struct stat st; struct dirent *e; size_t count = 0, chars = 0;
    *needed = 0; *returned = 0;
    if (level != 4) { errno = 124; return 0; }                                                            /* ERROR_INVALID_LEVEL */
    dir(d, sizeof d);
    DIR *dd = opendir(d);
    for (int pass = 0; pass < 2; pass++) {
        wchar *names = (wchar *)(buf + count * sizeof(info4)); size_t i = 0, at = 0;
        if (dd) rewinddir(dd);
        while (dd && (e = readdir(dd))) {
            snprintf(p, sizeof p, "%s/%s", d, e->d_name);
            if (e->d_name[0] == '.' || stat(p, &st) != 0 || !S_ISREG(st.st_mode)) continue;
            if (pass == 0) { count++; chars += utf16((unsigned char *)e->d_name, 0); continue; }
            if (i >= count) break;
            info4 *r = (info4 *)buf + i++;
            r->name = names + at; r->server = 0; r->attr = 0x40;                                               /* PRINTER_ATTRIBUTE_LOCAL */
            at += utf16((unsigned char *)e->d_name, names + at);
        }
        if (pass == 0) {
            *needed = count * sizeof(info4) + chars * sizeof(wchar);
            if (cb < *needed || !buf) { if (dd) closedir(dd); if (count == 0) return 1; errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
        }
    }
    if (dd) closedir(dd);
    *returned = count;
    return 1;
}
