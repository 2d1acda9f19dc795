/*
 * Stand-in for Windows' ole32.dll (the running-object table), for running SytaRex under Mono on Linux.
 * Build: gcc -shared -fPIC -o libole32.so ole32.c ; Mono finds it for "ole32.dll" through LD_LIBRARY_PATH.
 * GetRunningObjectTable returns a table that keeps each registered object (AddRef, cookie) until Revoke;
 * CreateClassMoniker returns a moniker that holds the CLSID; Register logs the CLSID to stderr.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct IUnknown { void **vtbl; } IUnknown;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define MAX_ENTRIES 64

typedef uint32_t (*AddRefFn)(IUnknown *);
typedef uint32_t (*ReleaseFn)(IUnknown *);

/* IID_IUnknown 00000000-..., IRunningObjectTable 00000010-..., IMoniker 0000000f-..., IPersist 0000010c-..., IPersistStream 00000109-... */
static int is_iid(const GUID *iid, uint32_t d1)
{
    static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    return iid->d1 == d1 && iid->d2 == 0 && iid->d3 == 0 && memcmp(iid->d4, tail, 8) == 0;
}

static HRESULT not_impl(void) { return E_NOTIMPL; }

/* ---- class moniker ---- */
typedef struct { void **vtbl; uint32_t refs; GUID clsid; } ClassMoniker;

static HRESULT mk_query(ClassMoniker *self, const GUID *iid, void **out)
{
    if (is_iid(iid, 0) || is_iid(iid, 0x0f) || is_iid(iid, 0x10c) || is_iid(iid, 0x109)) {
        self->refs++;
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}
static uint32_t mk_addref(ClassMoniker *self) { return ++self->refs; }
static uint32_t mk_release(ClassMoniker *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}
static HRESULT mk_getclassid(ClassMoniker *self, GUID *out) { *out = self->clsid; return S_OK; }

/* IUnknown(3) + IPersist(1) + IPersistStream(4) + IMoniker(15) */
static void *moniker_vtbl[23] = {
    (void *)mk_query, (void *)mk_addref, (void *)mk_release, (void *)mk_getclassid,
    (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl,
    (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl,
    (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl,
    (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl,
};

HRESULT CreateClassMoniker(const GUID *clsid, IUnknown **out)
{
    ClassMoniker *mk = calloc(1, sizeof(ClassMoniker));
    mk->vtbl = moniker_vtbl;
    mk->refs = 1;
    mk->clsid = *clsid;
    *out = (IUnknown *)mk;
    return S_OK;
}

/* ---- running-object table ---- */
typedef struct { IUnknown *obj; IUnknown *moniker; uint32_t cookie; } Entry;
typedef struct { void **vtbl; Entry entries[MAX_ENTRIES]; uint32_t next_cookie; } RunningObjectTable;

static HRESULT rot_query(RunningObjectTable *self, const GUID *iid, void **out)
{
    if (is_iid(iid, 0) || is_iid(iid, 0x10)) {
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}
static uint32_t rot_addref(RunningObjectTable *self) { return 1; }
static uint32_t rot_release(RunningObjectTable *self) { return 1; }

static HRESULT rot_register(RunningObjectTable *self, uint32_t flags, IUnknown *obj, IUnknown *moniker, uint32_t *cookie)
{
    GUID clsid;
    int i;
    for (i = 0; i < MAX_ENTRIES && self->entries[i].obj != NULL; i++)
        ;
    if (i == MAX_ENTRIES || obj == NULL || moniker == NULL)
        return E_INVALIDARG;
    ((AddRefFn)obj->vtbl[1])(obj);
    ((AddRefFn)moniker->vtbl[1])(moniker);
    self->entries[i].obj = obj;
    self->entries[i].moniker = moniker;
    self->entries[i].cookie = ++self->next_cookie;
    *cookie = self->entries[i].cookie;
    ((HRESULT (*)(IUnknown *, GUID *))moniker->vtbl[3])(moniker, &clsid);
    fprintf(stderr, "ole32 stand-in: Register {%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X} cookie %u\n",
            clsid.d1, clsid.d2, clsid.d3, clsid.d4[0], clsid.d4[1], clsid.d4[2], clsid.d4[3],
            clsid.d4[4], clsid.d4[5], clsid.d4[6], clsid.d4[7], *cookie);
    return S_OK;
}

static HRESULT rot_revoke(RunningObjectTable *self, uint32_t cookie)
{
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (self->entries[i].obj != NULL && self->entries[i].cookie == cookie) {
            ((ReleaseFn)self->entries[i].obj->vtbl[2])(self->entries[i].obj);
            ((ReleaseFn)self->entries[i].moniker->vtbl[2])(self->entries[i].moniker);
            self->entries[i].obj = NULL;
            return S_OK;
        }
    }
    return E_INVALIDARG;
}

/* IUnknown(3) + Register, Revoke, IsRunning, GetObject, NoteChangeTime, GetTimeOfLastChange, EnumRunning */
static void *rot_vtbl[10] = {
    (void *)rot_query, (void *)rot_addref, (void *)rot_release, (void *)rot_register, (void *)rot_revoke,
    (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl, (void *)not_impl,
};

static RunningObjectTable rot = { rot_vtbl };

HRESULT GetRunningObjectTable(uint32_t reserved, IUnknown **out)
{
    *out = (IUnknown *)&rot;
    return S_OK;
}
