/* Stands in for the Windows shell's link object (COM ShellLink), which Mono reaches through
 * CoCreateInstance in "ole32.dll" and which Linux lacks. It keeps what the installer sets through
 * IShellLinkW and saves it through IPersistFile as a plain UTF-8 text file, one "Key=value" a line,
 * in place of a binary .lnk. Built into bin/libole32.so; Mono finds it with bin/ on LD_LIBRARY_PATH. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010b, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* One object with two interfaces: IShellLinkW's pointer is the object itself, IPersistFile's the
 * address of its second vtable pointer. Strings are Mono's UTF-16 copies. */
typedef struct {
    void **shell_link, **persist_file;
    long references;
    uint16_t *path, *working_directory, *icon_path, *description;
    int icon_index;
} Link;

static Link *from_persist_file(void *self) { return (Link *)((char *)self - offsetof(Link, persist_file)); }

static uint32_t add_ref(Link *link) { return ++link->references; }

static HRESULT query_interface(Link *link, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &link->shell_link;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID))) *out = &link->persist_file;
    else { *out = NULL; return E_NOINTERFACE; }
    add_ref(link);
    return S_OK;
}

static uint32_t release(Link *link)
{
    uint32_t left = --link->references;
    if (!left) { free(link->path); free(link->working_directory); free(link->icon_path); free(link->description); free(link); }
    return left;
}

/* The slots that the installer doesn't call. */
static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT copy(uint16_t **field, const uint16_t *text)
{
    size_t length = 0;
    free(*field); *field = NULL;
    if (!text) return S_OK;
    while (text[length]) length++;
    *field = malloc((length + 1) * sizeof(uint16_t));
    memcpy(*field, text, (length + 1) * sizeof(uint16_t));
    return S_OK;
}

/* UTF-16, surrogate pairs included, to a new UTF-8 string; an unpaired surrogate becomes U+FFFD. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0, at = 0;
    while (text && text[length]) length++;
    char *out = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) out[at++] = c;
        else if (c < 0x800) { out[at++] = 0xC0 | c >> 6; out[at++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[at++] = 0xE0 | c >> 12; out[at++] = 0x80 | (c >> 6 & 0x3F); out[at++] = 0x80 | (c & 0x3F); }
        else { out[at++] = 0xF0 | c >> 18; out[at++] = 0x80 | (c >> 12 & 0x3F); out[at++] = 0x80 | (c >> 6 & 0x3F); out[at++] = 0x80 | (c & 0x3F); }
    }
    out[at] = 0;
    return out;
}

static HRESULT set_description(Link *self, const uint16_t *text) { return copy(&self->description, text); }
static HRESULT set_working_directory(Link *self, const uint16_t *path) { return copy(&self->working_directory, path); }
static HRESULT set_icon_location(Link *self, const uint16_t *path, int index) { self->icon_index = index; return copy(&self->icon_path, path); }
static HRESULT set_path(Link *self, const uint16_t *path) { return copy(&self->path, path); }

/* In the slot order of IShellLinkW in src/ProjectGSetup.cs. */
static void *shell_link_vtable[] = {
    query_interface, add_ref, release,
    not_implemented /* GetPath */, not_implemented /* GetIDList */, not_implemented /* SetIDList */,
    not_implemented /* GetDescription */, set_description,
    not_implemented /* GetWorkingDirectory */, set_working_directory,
    not_implemented /* GetArguments */, not_implemented /* SetArguments */,
    not_implemented /* GetHotkey */, not_implemented /* SetHotkey */, not_implemented /* GetShowCmd */, not_implemented /* SetShowCmd */,
    not_implemented /* GetIconLocation */, set_icon_location,
    not_implemented /* SetRelativePath */, not_implemented /* Resolve */, set_path,
};

static HRESULT file_query_interface(void *self, const GUID *iid, void **out) { return query_interface(from_persist_file(self), iid, out); }
static uint32_t file_add_ref(void *self) { return add_ref(from_persist_file(self)); }
static uint32_t file_release(void *self) { return release(from_persist_file(self)); }

static HRESULT save(void *self, const uint16_t *file_name, int remember)
{
    Link *link = from_persist_file(self);
    char *name = utf8(file_name), *path = utf8(link->path), *directory = utf8(link->working_directory), *icon = utf8(link->icon_path), *description = utf8(link->description);
    FILE *file = fopen(name, "w");
    HRESULT result = E_FAIL;
    (void)remember;
    if (file) {
        fprintf(file, "Target=%s\nWorkingDirectory=%s\nIconLocation=%s,%d\nDescription=%s\n", path, directory, icon, link->icon_index, description);
        if (!fclose(file)) result = S_OK;
    }
    free(name); free(path); free(directory); free(icon); free(description);
    return result;
}

static void *persist_file_vtable[] = {
    file_query_interface, file_add_ref, file_release,
    not_implemented /* GetClassID */, not_implemented /* IsDirty */, not_implemented /* Load */,
    save, not_implemented /* SaveCompleted */, not_implemented /* GetCurFile */,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) { *out = NULL; return REGDB_E_CLASSNOTREG; }
    Link *link = calloc(1, sizeof(Link));
    link->shell_link = shell_link_vtable; link->persist_file = persist_file_vtable; link->references = 1;
    HRESULT result = query_interface(link, iid, out);
    release(link);
    return result;
}
