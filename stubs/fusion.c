/* Stand-in for Windows' fusion.dll: CreateAssemblyEnum and the IAssemblyEnum and IAssemblyName
 * members that NationalInstruments.LabVIEW calls (and IUnknown's three), over Mono's GAC folder,
 * <gac>/<Name>/<Version>_<Culture>_<Token>/. The folder is /usr/lib/mono/gac unless the
 * environment variable FUSION_GAC_DIR names another. The other vtable slots are empty. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_NOT_SUFFICIENT_BUFFER ((HRESULT)0x8007007A)
#define ASM_CACHE_GAC 0x2

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAssemblyEnum = {0x21b8916c, 0xf28e, 0x11d2, {0xa4, 0x73, 0x00, 0xc0, 0x4f, 0x8e, 0xf4, 0x48}};
static const GUID IID_IAssemblyName = {0xCD193BC0, 0xB4BC, 0x11d2, {0x98, 0x33, 0x00, 0xC0, 0x4F, 0xC3, 0x1D, 0x2E}};

/* One layout serves both objects: an enumerator holds the display names, a name holds one. */
typedef struct Object {
    void **vtbl;
    uint32_t refs;
    const GUID *iid;
    char **names;
    size_t count, next;
    char *display;
} Object;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t Release(Object *self)
{
    uint32_t refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        for (size_t i = 0; i < self->count; i++)
            free(self->names[i]);
        free(self->names);
        free(self->display);
        free(self);
    }
    return refs;
}

/* IAssemblyName::GetDisplayName: "Name, Version=..., Culture=..., PublicKeyToken=..." as UTF-16. */
static HRESULT GetDisplayName(Object *self, uint16_t *buffer, uint32_t *pcc, uint32_t flags)
{
    size_t len = strlen(self->display);
    (void)flags;
    if (buffer == NULL || *pcc < len + 1) {
        *pcc = (uint32_t)len + 1;
        return E_NOT_SUFFICIENT_BUFFER;
    }
    for (size_t i = 0; i <= len; i++)
        buffer[i] = (unsigned char)self->display[i];
    *pcc = (uint32_t)len + 1;
    return S_OK;
}

static void *name_vtbl[] = {
    QueryInterface, AddRef, Release,
    NULL, NULL, NULL,  /* SetProperty, GetProperty, Finalize */
    GetDisplayName,
    NULL, NULL, NULL, NULL, NULL  /* Reserved, GetName, GetVersion, IsEqual, Clone */
};

static Object *new_object(void **vtbl, const GUID *iid)
{
    Object *obj = calloc(1, sizeof(Object));
    if (obj) {
        obj->vtbl = vtbl;
        obj->refs = 1;
        obj->iid = iid;
    }
    return obj;
}

/* IAssemblyEnum::GetNextAssembly: a new name object per assembly, S_FALSE at the end. */
static HRESULT GetNextAssembly(Object *self, void *reserved, Object **ppName, uint32_t flags)
{
    (void)reserved;
    (void)flags;
    *ppName = NULL;
    if (self->next >= self->count)
        return S_FALSE;
    *ppName = new_object(name_vtbl, &IID_IAssemblyName);
    if (*ppName == NULL || ((*ppName)->display = strdup(self->names[self->next])) == NULL)
        return E_OUTOFMEMORY;
    self->next++;
    return S_OK;
}

static void *enum_vtbl[] = {
    QueryInterface, AddRef, Release,
    GetNextAssembly,
    NULL, NULL  /* Reset, Clone */
};

static int add_name(Object *e, const char *name, const char *folder)
{
    char version[128], culture[64], token[64], display[512];
    char **names;
    /* <Version>_<Culture>_<Token>, the culture empty when neutral */
    if (sscanf(folder, "%127[^_]_%63[^_]_%63s", version, culture, token) != 3) {
        culture[0] = '\0';
        if (sscanf(folder, "%127[^_]__%63s", version, token) != 2)
            return 0;
    }
    snprintf(display, sizeof display, "%s, Version=%s, Culture=%s, PublicKeyToken=%s",
             name, version, culture[0] ? culture : "neutral", token);
    names = realloc(e->names, (e->count + 1) * sizeof(char *));
    if (names == NULL)
        return -1;
    e->names = names;
    if ((names[e->count] = strdup(display)) == NULL)
        return -1;
    e->count++;
    return 0;
}

HRESULT CreateAssemblyEnum(Object **ppEnum, void *pUnkReserved, void *pName, uint32_t flags, void *pvReserved)
{
    const char *root = getenv("FUSION_GAC_DIR");
    char path[4096];
    struct dirent *entry, *version;
    DIR *gac, *dir;
    Object *e;
    (void)pUnkReserved;
    (void)pName;
    (void)pvReserved;

    *ppEnum = NULL;
    if ((e = new_object(enum_vtbl, &IID_IAssemblyEnum)) == NULL)
        return E_OUTOFMEMORY;
    if (root == NULL)
        root = "/usr/lib/mono/gac";
    gac = (flags & ASM_CACHE_GAC) ? opendir(root) : NULL;
    while (gac != NULL && (entry = readdir(gac)) != NULL) {
        if (entry->d_name[0] == '.')
            continue;
        snprintf(path, sizeof path, "%s/%s", root, entry->d_name);
        if ((dir = opendir(path)) == NULL)
            continue;
        while ((version = readdir(dir)) != NULL)
            if (version->d_name[0] != '.' && add_name(e, entry->d_name, version->d_name) < 0) {
                closedir(dir);
                closedir(gac);
                Release(e);
                return E_OUTOFMEMORY;
            }
        closedir(dir);
    }
    if (gac != NULL)
        closedir(gac);
    *ppEnum = e;
    return S_OK;
}
