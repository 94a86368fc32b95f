/* Stand-in for the Excel process as an add-in reaches it through kernel32 (mapped here for Mono
   by the dllmap in IxteRia.ManagedXll.dll.config): GetModuleHandle and GetProcAddress hand out
   Excel's C API callback MdCallBack12, which forwards each call to the managed host
   (ExcelCApi.XlCallHost) that installs itself with xlcall_set_host. xlcall_call calls an XLL
   entry with XLOPER12 pointers, as Excel calls a registered worksheet function. */
#include <dlfcn.h>
#include <string.h>

typedef int (*callback_t)(int xlfn, int count, void **opers, void *result);
static callback_t host;

void xlcall_set_host(callback_t cb)
{
    host = cb;
}

static int MdCallBack12(int xlfn, int count, void **opers, void *result)
{
    return host ? host(xlfn, count, opers, result) : 32; /* xlretFailed: no Excel */
}

/* NULL names the host process itself. */
void *GetModuleHandle(const char *name)
{
    return dlopen(name, RTLD_LAZY | RTLD_NOLOAD);
}

void *GetProcAddress(void *module, const char *name)
{
    if (strcmp(name, "MdCallBack12") == 0)
        return (void *)MdCallBack12;
    return module ? dlsym(module, name) : NULL;
}

/* An XLL entry takes up to 32 XLOPER12 pointers; one taking fewer ignores the rest. */
typedef void *(*entry_t)(void *, void *, void *, void *, void *, void *, void *, void *,
                         void *, void *, void *, void *, void *, void *, void *, void *,
                         void *, void *, void *, void *, void *, void *, void *, void *,
                         void *, void *, void *, void *, void *, void *, void *, void *);

void *xlcall_call(void *entry, void **a)
{
    return ((entry_t)entry)(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7],
                            a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15],
                            a[16], a[17], a[18], a[19], a[20], a[21], a[22], a[23],
                            a[24], a[25], a[26], a[27], a[28], a[29], a[30], a[31]);
}
