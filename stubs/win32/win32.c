/*
 * Stand-in for the few Windows calls the launcher makes, for running it under Mono on Linux.
 * Built into libwin32.so; CyneTro.exe.config maps kernel32.dll, user32.dll and ole32.dll to it.
 *   kernel32 MoveFileExW       - a rename that replaces the target, Win32 error codes in errno
 *   user32   EnumDisplaySettingsW - one mode: the X display's real size
 *   ole32    CoCreateInstance  - the ShellLink object (IShellLinkW, IPersistFile); its .lnk
 *                                files are a small text format of this stand-in, not the shell's
 * Strings arrive as UTF-16, as Mono marshals CharSet.Unicode and LPWStr.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <X11/Xlib.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define CLASS_E_CLASSNOTAVAILABLE ((HRESULT)0x80040111)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* ---------- UTF-16 <-> UTF-8 ---------- */

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static char *to_utf8(const WCHAR *s)
{
    size_t n = wlen(s), o = 0;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out = realloc(out, n * 3 + 2 + o); out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F);
               out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static WCHAR *to_utf16(const char *s)
{
    size_t n = strlen(s), o = 0;
    WCHAR *out = calloc(n * 2 + 1, sizeof(WCHAR));
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = (WCHAR)c;
    }
    return out;
}

/* A Windows path as given: backslashes become slashes. */
static char *unix_path(const WCHAR *s)
{
    char *p = to_utf8(s);
    for (char *q = p; *q; q++) if (*q == '\\') *q = '/';
    return p;
}

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: return 2;        /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;       /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: return 5;  /* ERROR_ACCESS_DENIED */
    case EBUSY: case ETXTBSY: return 32;            /* ERROR_SHARING_VIOLATION */
    case EXDEV: return 17;        /* ERROR_NOT_SAME_DEVICE */
    case ENOSPC: return 112;      /* ERROR_DISK_FULL */
    case EEXIST: return 183;      /* ERROR_ALREADY_EXISTS */
    default: return 1;
    }
}

/* ---------- kernel32 ---------- */

#define MOVEFILE_REPLACE_EXISTING 0x1

int MoveFileExW(const WCHAR *existing, const WCHAR *target, uint32_t flags)
{
    char *from = unix_path(existing), *to = unix_path(target);
    struct stat st;
    int ok;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && stat(to, &st) == 0) { ok = 0; errno = EEXIST; }
    else ok = rename(from, to) == 0;
    /* Mono hands errno to Marshal.GetLastWin32Error, so it carries the Win32 code. */
    if (!ok) errno = win32_error(errno);
    free(from); free(to);
    return ok;
}

/* ---------- user32 ---------- */

/* The fields of DEVMODEW that the launcher reads, at their Windows offsets. */
int EnumDisplaySettingsW(const WCHAR *device, int32_t mode, uint8_t *devmode)
{
    (void)device;
    if (mode > 0) return 0;   /* the X display has one mode: its size */
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    int s = DefaultScreen(d);
    int32_t bits = DefaultDepth(d, s), w = DisplayWidth(d, s), h = DisplayHeight(d, s);
    XCloseDisplay(d);
    memcpy(devmode + 168, &bits, 4);   /* dmBitsPerPel */
    memcpy(devmode + 172, &w, 4);      /* dmPelsWidth */
    memcpy(devmode + 176, &h, 4);      /* dmPelsHeight */
    return 1;
}

/* ---------- ole32: the ShellLink object ---------- */

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_ShellLink = { 0x00021401, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct Link {
    void **link_vtbl;     /* IShellLinkW */
    void **file_vtbl;     /* IPersistFile */
    int refs;
    char *path, *dir, *icon, *desc, *args;
    int icon_index;
} Link;

#define FROM_FILE(p) ((Link *)((char *)(p) - sizeof(void *)))

static void set_str(char **dst, const WCHAR *s) { free(*dst); *dst = s ? to_utf8(s) : NULL; }

static void copy_out(WCHAR *buf, int cap, const char *s)
{
    if (!buf || cap <= 0) return;
    WCHAR *w = to_utf16(s ? s : "");
    int n = (int)wlen(w);
    if (n >= cap) n = cap - 1;
    memcpy(buf, w, n * sizeof(WCHAR));
    buf[n] = 0;
    free(w);
}

static HRESULT query(Link *l, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &l->link_vtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) *out = &l->file_vtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    l->refs++;
    return S_OK;
}

static uint32_t release(Link *l)
{
    if (--l->refs > 0) return l->refs;
    free(l->path); free(l->dir); free(l->icon); free(l->desc); free(l->args);
    free(l);
    return 0;
}

static HRESULT L_QueryInterface(Link *l, const GUID *iid, void **out) { return query(l, iid, out); }
static uint32_t L_AddRef(Link *l) { return ++l->refs; }
static uint32_t L_Release(Link *l) { return release(l); }
static HRESULT L_GetPath(Link *l, WCHAR *buf, int cap, void *fd, int flags) { (void)fd; (void)flags; copy_out(buf, cap, l->path); return l->path ? S_OK : 1; }
static HRESULT L_NotImpl(Link *l) { (void)l; return E_FAIL; }
static HRESULT L_GetDescription(Link *l, WCHAR *buf, int cap) { copy_out(buf, cap, l->desc); return S_OK; }
static HRESULT L_SetDescription(Link *l, const WCHAR *s) { set_str(&l->desc, s); return S_OK; }
static HRESULT L_GetWorkingDirectory(Link *l, WCHAR *buf, int cap) { copy_out(buf, cap, l->dir); return S_OK; }
static HRESULT L_SetWorkingDirectory(Link *l, const WCHAR *s) { set_str(&l->dir, s); return S_OK; }
static HRESULT L_GetArguments(Link *l, WCHAR *buf, int cap) { copy_out(buf, cap, l->args); return S_OK; }
static HRESULT L_SetArguments(Link *l, const WCHAR *s) { set_str(&l->args, s); return S_OK; }
static HRESULT L_GetIconLocation(Link *l, WCHAR *buf, int cap, int *index) { copy_out(buf, cap, l->icon); if (index) *index = l->icon_index; return S_OK; }
static HRESULT L_SetIconLocation(Link *l, const WCHAR *s, int index) { set_str(&l->icon, s); l->icon_index = index; return S_OK; }
static HRESULT L_SetPath(Link *l, const WCHAR *s) { set_str(&l->path, s); return S_OK; }

static HRESULT F_QueryInterface(void *p, const GUID *iid, void **out) { return query(FROM_FILE(p), iid, out); }
static uint32_t F_AddRef(void *p) { return ++FROM_FILE(p)->refs; }
static uint32_t F_Release(void *p) { return release(FROM_FILE(p)); }
static HRESULT F_GetClassID(void *p, GUID *id) { (void)p; *id = CLSID_ShellLink; return S_OK; }
static HRESULT F_IsDirty(void *p) { (void)p; return 1; }

static void read_line(FILE *f, const char *key, char **dst)
{
    char line[8192];
    size_t k = strlen(key);
    rewind(f);
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, k) && line[k] == '=') {
            line[strcspn(line, "\n")] = 0;
            free(*dst);
            *dst = strdup(line + k + 1);
            return;
        }
}

static HRESULT F_Load(void *p, const WCHAR *name, uint32_t mode)
{
    (void)mode;
    Link *l = FROM_FILE(p);
    char *fn = unix_path(name);
    FILE *f = fopen(fn, "r");
    free(fn);
    if (!f) return STG_E_FILENOTFOUND;
    char *icon_index = NULL;
    read_line(f, "Path", &l->path);
    read_line(f, "WorkingDirectory", &l->dir);
    read_line(f, "Icon", &l->icon);
    read_line(f, "IconIndex", &icon_index);
    read_line(f, "Description", &l->desc);
    read_line(f, "Arguments", &l->args);
    l->icon_index = icon_index ? atoi(icon_index) : 0;
    free(icon_index);
    fclose(f);
    return S_OK;
}

static HRESULT F_Save(void *p, const WCHAR *name, int remember)
{
    (void)remember;
    Link *l = FROM_FILE(p);
    char *fn = unix_path(name);
    FILE *f = fopen(fn, "w");
    free(fn);
    if (!f) return E_FAIL;
    fprintf(f, "[ShellLink]\nPath=%s\nWorkingDirectory=%s\nIcon=%s\nIconIndex=%d\nDescription=%s\nArguments=%s\n",
            l->path ? l->path : "", l->dir ? l->dir : "", l->icon ? l->icon : "", l->icon_index,
            l->desc ? l->desc : "", l->args ? l->args : "");
    fclose(f);
    return S_OK;
}

static HRESULT F_SaveCompleted(void *p, const WCHAR *name) { (void)p; (void)name; return S_OK; }
static HRESULT F_GetCurFile(void *p, WCHAR **name) { (void)p; if (name) *name = NULL; return E_FAIL; }

/* Slot order of IShellLinkW and IPersistFile. */
static void *link_vtbl[] = {
    L_QueryInterface, L_AddRef, L_Release, L_GetPath, L_NotImpl /* GetIDList */, L_NotImpl /* SetIDList */,
    L_GetDescription, L_SetDescription, L_GetWorkingDirectory, L_SetWorkingDirectory, L_GetArguments,
    L_SetArguments, L_NotImpl /* GetHotkey */, L_NotImpl /* SetHotkey */, L_NotImpl /* GetShowCmd */,
    L_NotImpl /* SetShowCmd */, L_GetIconLocation, L_SetIconLocation, L_NotImpl /* SetRelativePath */,
    L_NotImpl /* Resolve */, L_SetPath
};
static void *file_vtbl[] = {
    F_QueryInterface, F_AddRef, F_Release, F_GetClassID, F_IsDirty, F_Load, F_Save, F_SaveCompleted, F_GetCurFile
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out)
{
    (void)outer; (void)ctx;
    if (!out) return E_POINTER;
    *out = NULL;
    /* Only the shell link exists here; the taskbar list and the rest are not registered. */
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return CLASS_E_CLASSNOTAVAILABLE;
    Link *l = calloc(1, sizeof(Link));
    l->link_vtbl = link_vtbl;
    l->file_vtbl = file_vtbl;
    HRESULT hr = query(l, iid, out);
    if (hr != S_OK) free(l);
    return hr;
}

HRESULT CoInitializeEx(void *reserved, uint32_t flags) { (void)reserved; (void)flags; return S_OK; }
void CoUninitialize(void) { }
