/* Stand-in for the LabVIEW runtime library (lvrt): the manager functions that
 * NationalInstruments.LabVIEW's Module1 imports, so that the assembly runs outside LabVIEW.
 * A handle is a block holding a pointer to a malloc'd data block, as LabVIEW's are.
 * A path is this stand-in's own small record: the PATH_MAGIC word, a length, the text.
 * A .NET event's callback VI is a C function pointer (CallLVEventCallback). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define PATH_MAGIC 0x48544150u /* "PATH" */

typedef struct {
    uint32_t magic;
    int32_t len;
    char text[];
} PathRef;

void **DSNewHandle(size_t size)
{
    void **h = malloc(sizeof(void *));
    if (!h)
        return NULL;
    *h = calloc(1, size ? size : 1);
    if (!*h) {
        free(h);
        return NULL;
    }
    return h;
}

int32_t DSSetHandleSize(void **h, size_t size)
{
    void *p;
    if (!h)
        return 1; /* mgArgErr */
    p = realloc(*h, size ? size : 1);
    if (!p)
        return 2; /* mFullErr */
    *h = p;
    return 0;
}

int32_t DSDisposeHandle(void **h)
{
    if (!h)
        return 1;
    free(*h);
    free(h);
    return 0;
}

int32_t FIsAPath(const PathRef *path)
{
    return path != NULL && path->magic == PATH_MAGIC;
}

/* A new handle holding the path's text, zero-terminated. */
char **PathToCString(const PathRef *path)
{
    char **h;
    if (!FIsAPath(path))
        return NULL;
    h = (char **)DSNewHandle((size_t)path->len + 1);
    if (h)
        memcpy(*h, path->text, (size_t)path->len);
    return h;
}

/* The callback VI of a .NET event: here the VI reference is a C function pointer,
 * called with the other values; its answer is passed back. */
typedef int32_t (*EventCallbackVI)(void *userParameter, void *cookie, int32_t type, int32_t flags,
                                   int32_t argsObjectId, int32_t *retObjectId);

int32_t CallLVEventCallback(void *viReference, void *userParameter, void *cookie, int32_t type,
                            int32_t flags, int32_t argsObjectId, int32_t *retObjectId)
{
    if (viReference == NULL)
        return 1; /* mgArgErr */
    return ((EventCallbackVI)viReference)(userParameter, cookie, type, flags, argsObjectId, retObjectId);
}
