/*
 * STAND-IN for fwpuclnt.dll, the user-mode library of the Windows Filtering Platform (WFP).
 *
 * It is not the Windows filter engine and filters nothing: it lets Foundation.Interop.Wfp run under Mono on
 * Linux. It takes the eight calls that the library makes, with the Windows SDK's struct layouts (fwpmtypes.h,
 * fwptypes.h; strings are UTF-16), keeps engines, providers, sub-layers and filters in this process's memory,
 * answers with the engine's error codes, and prints one line for each accepted call showing what it received.
 * Built by stubs/fwpuclnt.targets into fwpuclnt.dll beside the binaries that load it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <wctype.h>

#define ERROR_SUCCESS 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_LAYER_NOT_FOUND 0x80320004u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u

#define FWPM_SESSION_FLAG_DYNAMIC 1u
#define FWP_ACTION_BLOCK 0x1001u
#define FWP_ACTION_PERMIT 0x1002u

enum { FWP_EMPTY, FWP_UINT8, FWP_UINT16, FWP_UINT32, FWP_UINT64, FWP_INT8, FWP_INT16, FWP_INT32, FWP_INT64,
       FWP_BYTE_ARRAY16_TYPE = 11, FWP_BYTE_BLOB_TYPE = 12, FWP_V4_ADDR_MASK = 256, FWP_V6_ADDR_MASK = 257 };

typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2; uint16_t Data3; uint8_t Data4[8]; } GUID;
typedef struct { WCHAR *name; WCHAR *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t type; union { uint8_t uint8; uint16_t uint16; uint32_t uint32; int8_t int8; int16_t int16;
                 int32_t int32; uint64_t *uint64; int64_t *int64; uint8_t *bytes; FWP_BYTE_BLOB *byteBlob; }; } FWP_VALUE0;
typedef struct { uint32_t addr; uint32_t mask; } FWP_V4_ADDR_AND_MASK;
typedef struct { uint8_t addr[16]; uint8_t prefixLength; } FWP_V6_ADDR_AND_MASK;

typedef struct {
    GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; uint32_t txnWaitTimeoutInMSec;
    uint32_t processId; void *sid; WCHAR *username; int32_t kernelMode;
} FWPM_SESSION0;
typedef struct {
    GUID providerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; FWP_BYTE_BLOB providerData; WCHAR *serviceName;
} FWPM_PROVIDER0;
typedef struct {
    GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData;
    uint16_t weight;
} FWPM_SUBLAYER0;
typedef struct { GUID fieldKey; uint32_t matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct { uint32_t type; GUID filterType; } FWPM_ACTION0;
typedef struct {
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey; FWP_BYTE_BLOB providerData;
    GUID layerKey; GUID subLayerKey; FWP_VALUE0 weight; uint32_t numFilterConditions;
    FWPM_FILTER_CONDITION0 *filterCondition; FWPM_ACTION0 action; union { uint64_t rawContext; GUID providerContextKey; };
    GUID *reserved; uint64_t filterId; FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

/* What the engine holds: each object with its key, the key of the object it belongs to, and its engine. */
enum kind { PROVIDER, SUBLAYER, FILTER };
struct object { enum kind kind; GUID key; GUID parent; size_t engine; uint64_t id; struct object *next; };
struct engine { int open; int dynamic; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct object *objects;
static struct engine *engines;
static size_t engine_count;
static uint64_t next_filter_id = 1;

static const char *match_names[] = { "equal", "greater", "less", "greater-or-equal", "less-or-equal", "range",
    "all-flags", "any-flag", "no-flags", "equal-case-insensitive", "not-equal", "prefix", "not-prefix" };

static void print_guid(const GUID *g)
{
    const uint8_t *b = g->Data4;
    printf("%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
        b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7]);
}

/* The number of UTF-16 code units before the terminator, or before the given limit (-1: no limit). */
static size_t utf16_length(const WCHAR *s, long limit)
{
    size_t n = 0;
    while ((limit < 0 || (long)n < limit) && s[n] != 0) n++;
    return n;
}

/* Writes the first n code units of a UTF-16 string as UTF-8 with a terminator; out holds at least 3 n + 1 bytes. */
static void to_utf8(const WCHAR *s, size_t n, char *out)
{
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | (c >> 6)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | (c >> 12)); *out++ = (char)(0x80 | ((c >> 6) & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | (c >> 18)); *out++ = (char)(0x80 | ((c >> 12) & 0x3F)); *out++ = (char)(0x80 | ((c >> 6) & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
}

/* Prints a UTF-16 string as UTF-8, up to its terminator or to the given number of code units (-1: no limit). */
static void print_utf16(const WCHAR *s, long limit)
{
    if (s == NULL) { fputs("(null)", stdout); return; }
    size_t n = utf16_length(s, limit);
    char *text = malloc(n * 3 + 1);
    to_utf8(s, n, text);
    fputs(text, stdout);
    free(text);
}

static void print_name(const FWPM_DISPLAY_DATA0 *data)
{
    fputs(" \"", stdout);
    print_utf16(data->name, -1);
    fputs("\"", stdout);
}

static void print_ipv4(uint32_t a)
{
    printf("%u.%u.%u.%u", a >> 24, (a >> 16) & 0xFF, (a >> 8) & 0xFF, a & 0xFF);
}

static void print_ipv6(const uint8_t *a)
{
    for (int i = 0; i < 16; i += 2) printf(i ? ":%x" : "%x", (a[i] << 8) | a[i + 1]);
}

/* Prints a value as its data type and its decoded content. */
static void print_value(const FWP_VALUE0 *v)
{
    switch (v->type) {
    case FWP_EMPTY: fputs("empty", stdout); break;
    case FWP_UINT8: printf("uint8 %u", v->uint8); break;
    case FWP_UINT16: printf("uint16 %u", v->uint16); break;
    case FWP_UINT32: printf("uint32 %u", v->uint32); break;
    case FWP_INT8: printf("int8 %d", v->int8); break;
    case FWP_INT16: printf("int16 %d", v->int16); break;
    case FWP_INT32: printf("int32 %d", v->int32); break;
    case FWP_UINT64: printf("uint64 %llu", (unsigned long long)*v->uint64); break;
    case FWP_INT64: printf("int64 %lld", (long long)*v->int64); break;
    case FWP_BYTE_ARRAY16_TYPE: fputs("bytes16 ", stdout); print_ipv6(v->bytes); break;
    case FWP_BYTE_BLOB_TYPE:
        printf("blob %u bytes \"", v->byteBlob->size);
        print_utf16((const WCHAR *)v->byteBlob->data, v->byteBlob->size / 2);
        fputs("\"", stdout);
        break;
    case FWP_V4_ADDR_MASK: {
        const FWP_V4_ADDR_AND_MASK *m = (const FWP_V4_ADDR_AND_MASK *)v->bytes;
        fputs("v4-addr-mask ", stdout); print_ipv4(m->addr); fputs("/", stdout); print_ipv4(m->mask);
        break;
    }
    case FWP_V6_ADDR_MASK: {
        const FWP_V6_ADDR_AND_MASK *m = (const FWP_V6_ADDR_AND_MASK *)v->bytes;
        fputs("v6-addr-mask ", stdout); print_ipv6(m->addr); printf("/%u", m->prefixLength);
        break;
    }
    default: printf("type %u", v->type); break;
    }
}

static int guid_equal(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }
static int guid_empty(const GUID *g) { static const GUID empty; return guid_equal(g, &empty); }

static struct object *find(enum kind kind, const GUID *key)
{
    for (struct object *o = objects; o != NULL; o = o->next)
        if (o->kind == kind && guid_equal(&o->key, key)) return o;
    return NULL;
}

/* The engine behind a handle, or 0 when the handle is unknown or closed; handles are 1-based indexes. */
static size_t engine_of(void *handle)
{
    size_t index = (size_t)(uintptr_t)handle;
    return index >= 1 && index <= engine_count && engines[index - 1].open ? index : 0;
}

static struct object *add(enum kind kind, const GUID *key, const GUID *parent, size_t engine)
{
    struct object *o = calloc(1, sizeof *o);
    o->kind = kind;
    o->key = *key;
    if (parent != NULL) o->parent = *parent;
    o->engine = engine;
    o->next = objects;
    objects = o;
    return o;
}

static void finish_line(void)
{
    putchar('\n');
    fflush(stdout);
}

uint32_t FwpmEngineOpen0(const WCHAR *serverName, uint32_t authnService, void *authIdentity,
    const FWPM_SESSION0 *session, void **engineHandle)
{
    (void)serverName; (void)authnService; (void)authIdentity;
    if (engineHandle == NULL) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    engines = realloc(engines, (engine_count + 1) * sizeof *engines);
    engines[engine_count].open = 1;
    engines[engine_count].dynamic = session != NULL && (session->flags & FWPM_SESSION_FLAG_DYNAMIC);
    *engineHandle = (void *)(uintptr_t)++engine_count;
    printf("[fwpuclnt stand-in] FwpmEngineOpen0: engine %zu session ", engine_count);
    if (session != NULL) { print_guid(&session->sessionKey); print_name(&session->displayData); }
    printf(" %s", engines[engine_count - 1].dynamic ? "dynamic" : "persistent");
    finish_line();
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    pthread_mutex_lock(&lock);
    size_t engine = engine_of(engineHandle);
    if (engine == 0) { pthread_mutex_unlock(&lock); return ERROR_INVALID_HANDLE; }
    engines[engine - 1].open = 0;
    int removed = 0;
    if (engines[engine - 1].dynamic) {
        /* A dynamic session takes what it added with it. */
        for (struct object **p = &objects; *p != NULL;) {
            if ((*p)->engine == engine) { struct object *gone = *p; *p = gone->next; free(gone); removed++; }
            else p = &(*p)->next;
        }
    }
    printf("[fwpuclnt stand-in] FwpmEngineClose0: engine %zu closed, %d objects removed", engine, removed);
    finish_line();
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

uint32_t FwpmProviderAdd0(void *engineHandle, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)sd;
    if (provider == NULL) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    uint32_t result = ERROR_SUCCESS;
    size_t engine = engine_of(engineHandle);
    if (engine == 0) result = ERROR_INVALID_HANDLE;
    else if (find(PROVIDER, &provider->providerKey) != NULL) result = FWP_E_ALREADY_EXISTS;
    else {
        add(PROVIDER, &provider->providerKey, NULL, engine);
        printf("[fwpuclnt stand-in] FwpmProviderAdd0: engine %zu provider ", engine);
        print_guid(&provider->providerKey);
        print_name(&provider->displayData);
        finish_line();
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmSubLayerAdd0(void *engineHandle, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)sd;
    if (subLayer == NULL) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    uint32_t result = ERROR_SUCCESS;
    size_t engine = engine_of(engineHandle);
    if (engine == 0) result = ERROR_INVALID_HANDLE;
    else if (find(SUBLAYER, &subLayer->subLayerKey) != NULL) result = FWP_E_ALREADY_EXISTS;
    else if (subLayer->providerKey != NULL && find(PROVIDER, subLayer->providerKey) == NULL) result = FWP_E_PROVIDER_NOT_FOUND;
    else {
        add(SUBLAYER, &subLayer->subLayerKey, subLayer->providerKey, engine);
        printf("[fwpuclnt stand-in] FwpmSubLayerAdd0: engine %zu sub-layer ", engine);
        print_guid(&subLayer->subLayerKey);
        print_name(&subLayer->displayData);
        fputs(" provider ", stdout);
        if (subLayer->providerKey != NULL) print_guid(subLayer->providerKey); else fputs("none", stdout);
        printf(" weight %u", subLayer->weight);
        finish_line();
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmFilterAdd0(void *engineHandle, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    if (filter == NULL || (filter->numFilterConditions > 0 && filter->filterCondition == NULL)) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    uint32_t result = ERROR_SUCCESS;
    size_t engine = engine_of(engineHandle);
    if (engine == 0) result = ERROR_INVALID_HANDLE;
    else if (find(FILTER, &filter->filterKey) != NULL) result = FWP_E_ALREADY_EXISTS;
    else if (guid_empty(&filter->layerKey)) result = FWP_E_LAYER_NOT_FOUND;
    else if (find(SUBLAYER, &filter->subLayerKey) == NULL) result = FWP_E_SUBLAYER_NOT_FOUND;
    else if (filter->providerKey != NULL && find(PROVIDER, filter->providerKey) == NULL) result = FWP_E_PROVIDER_NOT_FOUND;
    else {
        struct object *o = add(FILTER, &filter->filterKey, &filter->subLayerKey, engine);
        o->id = next_filter_id++;
        if (id != NULL) *id = o->id;
        printf("[fwpuclnt stand-in] FwpmFilterAdd0: engine %zu filter ", engine);
        print_guid(&filter->filterKey);
        print_name(&filter->displayData);
        printf(" id %llu layer ", (unsigned long long)o->id);
        print_guid(&filter->layerKey);
        fputs(" sub-layer ", stdout);
        print_guid(&filter->subLayerKey);
        switch (filter->action.type) {
        case FWP_ACTION_BLOCK: fputs(" action block", stdout); break;
        case FWP_ACTION_PERMIT: fputs(" action permit", stdout); break;
        default: printf(" action 0x%x", filter->action.type); break;
        }
        fputs(" weight ", stdout);
        print_value(&filter->weight);
        printf(" conditions %u", filter->numFilterConditions);
        for (uint32_t i = 0; i < filter->numFilterConditions; i++) {
            const FWPM_FILTER_CONDITION0 *c = &filter->filterCondition[i];
            fputs(i == 0 ? ": [" : ", [", stdout);
            print_guid(&c->fieldKey);
            if (c->matchType < sizeof match_names / sizeof *match_names) printf(" %s ", match_names[c->matchType]);
            else printf(" match %u ", c->matchType);
            print_value(&c->conditionValue);
            putchar(']');
        }
        finish_line();
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t FwpmFilterDeleteByKey0(void *engineHandle, const GUID *key)
{
    if (key == NULL) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    uint32_t result = ERROR_SUCCESS;
    size_t engine = engine_of(engineHandle);
    if (engine == 0) result = ERROR_INVALID_HANDLE;
    else {
        struct object **p = &objects;
        while (*p != NULL && !((*p)->kind == FILTER && guid_equal(&(*p)->key, key))) p = &(*p)->next;
        if (*p == NULL) result = FWP_E_FILTER_NOT_FOUND;
        else {
            struct object *gone = *p;
            *p = gone->next;
            free(gone);
            printf("[fwpuclnt stand-in] FwpmFilterDeleteByKey0: engine %zu filter ", engine);
            print_guid(key);
            fputs(" deleted", stdout);
            finish_line();
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The app id of an existing file: an FWP_BYTE_BLOB, in one allocation with its data, holding the lower-cased
   path in UTF-16 with its terminator. The real engine uses the file's device path instead. */
uint32_t FwpmGetAppIdFromFileName0(const WCHAR *fileName, FWP_BYTE_BLOB **appId)
{
    if (fileName == NULL || appId == NULL) return ERROR_INVALID_PARAMETER;
    size_t length = utf16_length(fileName, -1);
    char *path = malloc(length * 3 + 1);
    to_utf8(fileName, length, path);
    int exists = access(path, F_OK) == 0;
    free(path);
    if (!exists) return ERROR_FILE_NOT_FOUND;

    FWP_BYTE_BLOB *blob = malloc(sizeof *blob + (length + 1) * sizeof(WCHAR));
    blob->size = (uint32_t)((length + 1) * sizeof(WCHAR));
    blob->data = (uint8_t *)(blob + 1);
    WCHAR *data = (WCHAR *)blob->data;
    for (size_t i = 0; i <= length; i++)
        data[i] = fileName[i] < 0xD800 || fileName[i] >= 0xE000 ? (WCHAR)towlower(fileName[i]) : fileName[i];
    *appId = blob;

    pthread_mutex_lock(&lock);
    fputs("[fwpuclnt stand-in] FwpmGetAppIdFromFileName0: \"", stdout);
    print_utf16(data, -1);
    printf("\" %u bytes", blob->size);
    finish_line();
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

void FwpmFreeMemory0(void **p)
{
    if (p == NULL) return;
    free(*p);
    *p = NULL;
}
