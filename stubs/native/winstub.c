/*
 * Stand-in for the two Windows calls the program makes (kernel32 LoadLibraryEx and dwmapi
 * DwmSetWindowAttribute), which Mono on Linux does not have. RalleVan.exe.config maps both DLL
 * names to this library. LoadLibraryEx really loads the file with dlopen and leaves errno set
 * when it cannot, so Marshal.GetLastWin32Error reports the failure; DwmSetWindowAttribute has no
 * window manager attribute to set here and simply succeeds.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

/* Mono marshals CharSet.Unicode strings as UTF-16; the path is turned into UTF-8 for dlopen. */
static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0, used = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1);
    if (!result) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) result[used++] = (char)c;
        else if (c < 0x800) { result[used++] = 0xC0 | (c >> 6); result[used++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { result[used++] = 0xE0 | (c >> 12); result[used++] = 0x80 | ((c >> 6) & 0x3F); result[used++] = 0x80 | (c & 0x3F); }
        else { result[used++] = 0xF0 | (c >> 18); result[used++] = 0x80 | ((c >> 12) & 0x3F); result[used++] = 0x80 | ((c >> 6) & 0x3F); result[used++] = 0x80 | (c & 0x3F); }
    }
    result[used] = 0;
    return result;
}

void *LoadLibraryEx(const uint16_t *fileName, void *reserved, uint32_t flags)
{
    (void)reserved; (void)flags;
    if (!fileName) { errno = EINVAL; return NULL; }
    char *path = utf8_from_utf16(fileName);
    if (!path) { errno = ENOMEM; return NULL; }
    void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    /* dlopen does not always set errno; a missing file must still give a nonzero error code. */
    if (!handle && errno == 0) errno = ENOENT;
    free(path);
    return handle;
}

int DwmSetWindowAttribute(void *handle, int attribute, const void *value, int size)
{
    (void)handle; (void)attribute; (void)value; (void)size;
    return 0;
}
