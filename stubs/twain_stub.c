/*
 * Stand-in for the Windows DLLs kernel32.dll, user32.dll and twain_32.dll, and for a TWAIN scanner,
 * so that the program runs under Mono outside Windows (src/App.config maps the three DLLs here).
 *
 * The scanner has a flatbed and a sheet feeder; its paper is the .bmp files, in name order, of the
 * folder named by the environment variable SCANNER_PAGES. The pages are handed over as the files
 * hold them: a native transfer is the file without its 14-byte file header.
 */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* kernel32: a handle is the address of its block. */
void *GlobalAlloc(uint32_t flags, size_t size) { return calloc(1, size); }
void *GlobalLock(void *handle) { return handle; }
int GlobalUnlock(void *handle) { return 0; }
void *GlobalFree(void *handle) { free(handle); return NULL; }

/* user32: Mono's own XplatUI.PostMessage puts the message into the window's queue with all 64 bits
 * of lParam, reached through Mono's embedding API, which the mono executable exports. It is called
 * from managed threads only, so it runs in the caller's application domain, where the window lives. */
void *mono_assembly_name_new(const char *name);
void *mono_assembly_loaded(void *aname);
void *mono_assembly_get_image(void *assembly);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

int PostMessage(void *hwnd, uint32_t msg, uint32_t wparam, void *lparam)
{
    static void *post;
    void *exc = NULL, *wp = (void *)(uintptr_t)wparam;
    void *args[] = { &hwnd, &msg, &wp, &lparam };
    if (!post) {
        void *image = mono_assembly_get_image(mono_assembly_loaded(mono_assembly_name_new("System.Windows.Forms")));
        post = mono_class_get_method_from_name(mono_class_from_name(image, "System.Windows.Forms", "XplatUI"), "PostMessage", 4);
    }
    mono_runtime_invoke(post, NULL, args, &exc);
    return exc == NULL;
}

/* twain_32: a source manager with one source. */
enum { DG_CONTROL = 1, DG_IMAGE = 2 };
enum { DAT_CAPABILITY = 1, DAT_EVENT = 2, DAT_IDENTITY = 3, DAT_PARENT = 4, DAT_PENDINGXFERS = 5, DAT_STATUS = 8,
       DAT_USERINTERFACE = 9, DAT_IMAGEINFO = 0x101, DAT_IMAGENATIVEXFER = 0x104 };
enum { MSG_GET = 1, MSG_GETDEFAULT = 3, MSG_SET = 6, MSG_XFERREADY = 0x101, MSG_CLOSEDSREQ = 0x102, MSG_OPENDSM = 0x301,
       MSG_CLOSEDSM = 0x302, MSG_OPENDS = 0x401, MSG_CLOSEDS = 0x402, MSG_DISABLEDS = 0x501, MSG_ENABLEDS = 0x502,
       MSG_PROCESSEVENT = 0x601, MSG_ENDXFER = 0x701 };
enum { TWRC_SUCCESS = 0, TWRC_FAILURE = 1, TWRC_DSEVENT = 4, TWRC_NOTDSEVENT = 5, TWRC_XFERDONE = 6 };
enum { TWCC_SUCCESS = 0, TWCC_BUMMER = 1, TWCC_NODS = 3, TWCC_BADPROTOCOL = 9, TWCC_SEQERROR = 11 };
enum { CAP_XFERCOUNT = 0x0001, CAP_FEEDERENABLED = 0x1002 };
#define WM_SCANNER 0x8001 /* the message the source posts to the window when it is enabled */
#define MAX_PAGES 256

#pragma pack(push, 2)
typedef struct { uint32_t Id; uint16_t MajorNum, MinorNum, Language, Country; char Info[34];
                 uint16_t ProtocolMajor, ProtocolMinor; uint32_t SupportedGroups;
                 char Manufacturer[34], ProductFamily[34], ProductName[34]; } TW_IDENTITY;
typedef struct { uint16_t ShowUI, ModalUI; void *hParent; } TW_USERINTERFACE;
typedef struct { void *pEvent; uint16_t TWMessage; } TW_EVENT;
typedef struct { uint16_t Cap, ConType; void *hContainer; } TW_CAPABILITY;
typedef struct { uint16_t ItemType; uint32_t Item; } TW_ONEVALUE;
typedef struct { int16_t Whole; uint16_t Frac; } TW_FIX32;
typedef struct { TW_FIX32 XResolution, YResolution; int32_t ImageWidth, ImageLength; int16_t SamplesPerPixel,
                 BitsPerSample[8], BitsPerPixel; uint16_t Planar; int16_t PixelType; uint16_t Compression; } TW_IMAGEINFO;
typedef struct { uint16_t Count; uint32_t EOJ; } TW_PENDINGXFERS;
typedef struct { uint16_t ConditionCode, Reserved; } TW_STATUS;
#pragma pack(pop)

typedef struct { void *hwnd; uint32_t message; uintptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG;

static int source_open, feeder, xfer_count = -1, page, page_count;
static uint16_t condition;
static char *pages[MAX_PAGES];

static int by_name(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* Takes the pages: the first one for the flatbed, every one up to the transfer count for the feeder. */
static void load_pages(void)
{
    const char *folder = getenv("SCANNER_PAGES");
    DIR *dir = opendir(folder);
    struct dirent *entry;
    for (page = 0; page < page_count; page++)
        free(pages[page]);
    page = page_count = 0;
    while ((entry = readdir(dir)) && page_count < MAX_PAGES) {
        size_t len = strlen(entry->d_name);
        if (len > 4 && strcasecmp(entry->d_name + len - 4, ".bmp") == 0) {
            pages[page_count] = malloc(strlen(folder) + len + 2);
            sprintf(pages[page_count++], "%s/%s", folder, entry->d_name);
        }
    }
    closedir(dir);
    qsort(pages, page_count, sizeof *pages, by_name);
    int take = !feeder ? 1 : xfer_count < 0 ? page_count : xfer_count;
    while (page_count > take)
        free(pages[--page_count]);
}

/* Reads at most limit bytes of the current page after its file header; NULL when it cannot be read. */
static unsigned char *read_page(long limit)
{
    FILE *file = fopen(pages[page], "rb");
    unsigned char *dib = NULL;
    long size;
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    size = ftell(file) - 14;
    if (size > limit)
        size = limit;
    fseek(file, 14, SEEK_SET);
    if (size >= 40 && (dib = GlobalAlloc(0, size)) && fread(dib, 1, size, file) != (size_t)size) {
        free(dib);
        dib = NULL;
    }
    fclose(file);
    return dib;
}

static uint16_t fail(uint16_t cc) { condition = cc; return TWRC_FAILURE; }

uint16_t DSM_Entry(TW_IDENTITY *origin, TW_IDENTITY *dest, uint32_t dg, uint16_t dat, uint16_t msg, void *data)
{
    struct stat st;
    if (dat == DAT_STATUS && msg == MSG_GET) {
        ((TW_STATUS *)data)->ConditionCode = condition;
        return TWRC_SUCCESS;
    }
    condition = TWCC_SUCCESS;
    if (dat == DAT_PARENT && (msg == MSG_OPENDSM || msg == MSG_CLOSEDSM))
        return TWRC_SUCCESS;
    if (dat == DAT_IDENTITY && msg == MSG_GETDEFAULT) {
        TW_IDENTITY *id = data;
        memset(id, 0, sizeof *id);
        id->Id = 1;
        id->ProtocolMajor = 1;
        id->ProtocolMinor = 9;
        id->SupportedGroups = DG_CONTROL | DG_IMAGE;
        strcpy(id->Manufacturer, "Stand-in");
        strcpy(id->ProductName, "Folder scanner");
        return TWRC_SUCCESS;
    }
    if (dat == DAT_IDENTITY && msg == MSG_OPENDS) {
        const char *folder = getenv("SCANNER_PAGES");
        if (source_open)
            return fail(TWCC_SEQERROR);
        if (!folder || stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))
            return fail(TWCC_NODS);
        source_open = 1;
        feeder = 0;
        xfer_count = -1;
        page = page_count = 0;
        return TWRC_SUCCESS;
    }
    if (!source_open)
        return fail(TWCC_SEQERROR);
    if (dat == DAT_IDENTITY && msg == MSG_CLOSEDS) {
        source_open = 0;
        return TWRC_SUCCESS;
    }
    if (dat == DAT_CAPABILITY && msg == MSG_SET) {
        TW_CAPABILITY *cap = data;
        TW_ONEVALUE *value = GlobalLock(cap->hContainer);
        if (cap->Cap == CAP_FEEDERENABLED)
            feeder = value->Item != 0;
        else if (cap->Cap == CAP_XFERCOUNT)
            xfer_count = (int16_t)value->Item;
        return TWRC_SUCCESS;
    }
    if (dat == DAT_USERINTERFACE && msg == MSG_ENABLEDS) {
        load_pages();
        PostMessage(((TW_USERINTERFACE *)data)->hParent, WM_SCANNER, 0, NULL);
        return TWRC_SUCCESS;
    }
    if (dat == DAT_USERINTERFACE && msg == MSG_DISABLEDS)
        return TWRC_SUCCESS;
    if (dat == DAT_EVENT && msg == MSG_PROCESSEVENT) {
        TW_EVENT *event = data;
        if (((MSG *)event->pEvent)->message != WM_SCANNER)
            return TWRC_NOTDSEVENT;
        event->TWMessage = page < page_count ? MSG_XFERREADY : MSG_CLOSEDSREQ;
        return TWRC_DSEVENT;
    }
    if (page >= page_count)
        return fail(TWCC_SEQERROR);
    if (dat == DAT_IMAGEINFO && msg == MSG_GET) {
        TW_IMAGEINFO *info = data;
        int32_t *header;
        unsigned char *dib = read_page(40);
        if (!dib)
            return fail(TWCC_BUMMER);
        header = (int32_t *)dib;
        memset(info, 0, sizeof *info);
        info->XResolution.Whole = (int16_t)(header[6] * 254 / 10000);
        info->YResolution.Whole = (int16_t)(header[7] * 254 / 10000);
        info->ImageWidth = header[1];
        info->ImageLength = header[2] < 0 ? -header[2] : header[2];
        info->BitsPerPixel = ((int16_t *)dib)[7];
        info->SamplesPerPixel = info->BitsPerPixel >= 24 ? 3 : 1;
        info->BitsPerSample[0] = info->BitsPerPixel / info->SamplesPerPixel;
        info->PixelType = info->BitsPerPixel == 1 ? 0 : info->BitsPerPixel == 8 ? 1 : 2;
        free(dib);
        return TWRC_SUCCESS;
    }
    if (dat == DAT_IMAGENATIVEXFER && msg == MSG_GET) {
        unsigned char *dib = read_page(LONG_MAX);
        if (!dib)
            return fail(TWCC_BUMMER);
        *(void **)data = dib;
        return TWRC_XFERDONE;
    }
    if (dat == DAT_PENDINGXFERS && msg == MSG_ENDXFER) {
        ((TW_PENDINGXFERS *)data)->Count = (uint16_t)(page_count - ++page);
        return TWRC_SUCCESS;
    }
    return fail(TWCC_BADPROTOCOL);
}
