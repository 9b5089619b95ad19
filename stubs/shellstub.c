/*
 * Stand-in for the Windows shell DLLs (shell32, user32, kernel32, ole32) that ShellIcons calls
 * through DllImport. Mono's dllmap (ShellIcons.dll.config) points those DLL names at this library.
 * It exports only what ShellIcons.cs imports; file types come from GIO and shared-mime-info, icons
 * from the Adwaita icon theme, and icon images (HICON) are libgdiplus images.
 */
#include <gio/gio.h>
#include <stdint.h>
#include <sys/statvfs.h>

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define SHGFI_OPENICON 0x2
#define SHGFI_TYPENAME 0x400
#define SHGFI_SYSICONINDEX 0x4000
#define LVM_SETIMAGELIST 0x1003
#define TVM_SETIMAGELIST 0x1109
#define ICON_THEME "/usr/share/icons/Adwaita"

/* libgdiplus ships no headers: the few calls used here. */
typedef struct { uint32_t version; void *debug_callback; int no_thread; int no_codecs; } GdiplusStartupInput;
extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
extern int GdipCreateBitmapFromFile(const gunichar2 *filename, void **bitmap);
extern int GdipCreateHICONFromBitmap(void *bitmap, void **hicon);
extern int GdipGetImageThumbnail(void *image, unsigned width, unsigned height, void **thumb, void *callback, void *data);
extern int GdipCloneImage(void *image, void **clone);
extern int GdipDisposeImage(void *image);

/* Same layout as the C# SHFILEINFO (ANSI strings, int iIcon). */
typedef struct {
    void *hIcon;
    int iIcon;
    uint32_t dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

/* ole32 */

int CoInitialize(void *reserved)
{
    static __thread int initialized;
    (void)reserved;
    if (initialized)
        return S_FALSE;
    initialized = 1;
    return S_OK;
}

/* The system image list: one table of icon names, an index per name. */

G_LOCK_DEFINE_STATIC(icons);
static GPtrArray *icon_names;
static const int theme_sizes[] = { 16, 22, 24, 32, 48, 64, 96, 256, 512 };

/* The theme's PNG for name at the smallest size of at least size px, or NULL. */
static char *find_png(const char *name, int size, int *found_size)
{
    for (unsigned s = 0; s < G_N_ELEMENTS(theme_sizes); s++) {
        if (theme_sizes[s] < size)
            continue;
        char *dir = g_strdup_printf(ICON_THEME "/%dx%d", theme_sizes[s], theme_sizes[s]);
        GDir *contexts = g_dir_open(dir, 0, NULL);
        const char *context;
        char *path = NULL;
        while (contexts && !path && (context = g_dir_read_name(contexts))) {
            char *file = g_strdup_printf("%s/%s/%s.png", dir, context, name);
            if (g_file_test(file, G_FILE_TEST_EXISTS))
                path = file;
            else
                g_free(file);
        }
        if (contexts)
            g_dir_close(contexts);
        g_free(dir);
        if (path) {
            *found_size = theme_sizes[s];
            return path;
        }
    }
    return NULL;
}

static int has_png(const char *name)
{
    int size;
    char *path = find_png(name, 0, &size);
    int found = path != NULL;
    g_free(path);
    return found;
}

static int icon_index(const char *name)
{
    G_LOCK(icons);
    if (!icon_names)
        icon_names = g_ptr_array_new();
    guint index;
    for (index = 0; index < icon_names->len; index++)
        if (strcmp(g_ptr_array_index(icon_names, index), name) == 0)
            break;
    if (index == icon_names->len)
        g_ptr_array_add(icon_names, g_strdup(name));
    G_UNLOCK(icons);
    return (int)index;
}

static int type_icon_index(const char *type)
{
    GIcon *icon = g_content_type_get_icon(type);
    char *generic = g_content_type_get_generic_icon_name(type);
    const char *name = NULL;
    if (G_IS_THEMED_ICON(icon))
        for (const char *const *names = g_themed_icon_get_names(G_THEMED_ICON(icon)); *names && !name; names++)
            if (has_png(*names))
                name = *names;
    if (!name && generic && has_png(generic))
        name = generic;
    int index = icon_index(name ? name : "application-x-generic");
    g_free(generic);
    g_object_unref(icon);
    return index;
}

/* shell32 */

intptr_t SHGetFileInfo(const char *path, uint32_t attributes, SHFILEINFO *info, int size, uint32_t flags)
{
    if (!path || !info || size < (int)sizeof(SHFILEINFO))
        return 0;
    int directory = (attributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
    char *type = directory ? g_strdup("inode/directory") : g_content_type_guess(path, NULL, 0, NULL);
    if (flags & SHGFI_TYPENAME) {
        char *description = g_content_type_get_description(type);
        g_strlcpy(info->szTypeName, description, sizeof info->szTypeName);
        /* Cut at a whole character: Mono throws on a partial UTF-8 sequence. */
        const char *end;
        g_utf8_validate(info->szTypeName, -1, &end);
        info->szTypeName[end - info->szTypeName] = '\0';
        g_free(description);
    }
    if (flags & SHGFI_SYSICONINDEX)
        info->iIcon = directory && (flags & SHGFI_OPENICON) ? icon_index("folder-open") : type_icon_index(type);
    g_free(type);
    return 1;
}

static void gdiplus_start(void)
{
    static gsize started;
    if (g_once_init_enter(&started)) {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        uintptr_t token;
        GdiplusStartup(&token, &input, NULL);
        g_once_init_leave(&started, 1);
    }
}

/* An HICON of the image file, scaled down to size px unless size is 0; NULL when it can't be read. */
static void *icon_from_file(const char *path, int size)
{
    void *bitmap = NULL, *thumb = NULL, *hicon = NULL;
    gunichar2 *wpath = g_utf8_to_utf16(path, -1, NULL, NULL, NULL);
    gdiplus_start();
    if (wpath && GdipCreateBitmapFromFile(wpath, &bitmap) == 0) {
        if (size == 0)
            GdipCreateHICONFromBitmap(bitmap, &hicon);
        else if (GdipGetImageThumbnail(bitmap, size, size, &thumb, NULL, NULL) == 0) {
            GdipCreateHICONFromBitmap(thumb, &hicon);
            GdipDisposeImage(thumb);
        }
        GdipDisposeImage(bitmap);
    }
    g_free(wpath);
    return hicon;
}

/* Only the first icon (index 0): the file read as an image. No PE (.exe/.dll) resources. */
int ExtractIconEx(const char *file, int index, void **large, void **small, int count)
{
    void *icon = index == 0 && count > 0 && file ? icon_from_file(file, 0) : NULL;
    if (!icon)
        return 0;
    if (large)
        *large = icon;
    if (small && large)
        GdipCloneImage(icon, small);
    else if (small)
        *small = icon;
    else if (!large)
        GdipDisposeImage(icon);
    return 1;
}

/* user32 */

int DestroyIcon(void *icon)
{
    return icon && GdipDisposeImage(icon) == 0;
}

typedef struct { void *window; intptr_t which; intptr_t list; } AttachedList;
G_LOCK_DEFINE_STATIC(attached);
static GArray *attached_lists;

/* LVM_SETIMAGELIST and TVM_SETIMAGELIST: remember the list, return the one set before. */
intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam)
{
    if (message != LVM_SETIMAGELIST && message != TVM_SETIMAGELIST)
        return 0;
    intptr_t previous = 0;
    G_LOCK(attached);
    if (!attached_lists)
        attached_lists = g_array_new(FALSE, FALSE, sizeof(AttachedList));
    guint i;
    for (i = 0; i < attached_lists->len; i++) {
        AttachedList *entry = &g_array_index(attached_lists, AttachedList, i);
        if (entry->window == window && entry->which == wparam) {
            previous = entry->list;
            entry->list = lparam;
            break;
        }
    }
    if (i == attached_lists->len) {
        AttachedList entry = { window, wparam, lparam };
        g_array_append_val(attached_lists, entry);
    }
    G_UNLOCK(attached);
    return previous;
}

/* kernel32 */

/* The stand-in owns no kernel handles. */
int CloseHandle(void *handle)
{
    (void)handle;
    return 0;
}

#define FS_CASE_SENSITIVE 0x1
#define FS_CASE_PRESERVED 0x2
#define FS_UNICODE_ON_DISK 0x4
#define FS_READ_ONLY 0x80000

int GetVolumeInformation(const char *root, char *volume_name, int volume_size, uint32_t *serial,
    uint32_t *max_component, uint32_t *flags, char *fs_name, int fs_size)
{
    struct statvfs vfs;
    int ok = root && statvfs(root, &vfs) == 0;
    if (volume_name && volume_size > 0)
        volume_name[0] = '\0';
    if (fs_name && fs_size > 0)
        fs_name[0] = '\0';
    /* glibc puts the id's two words in the other order than `stat -f -c %i` shows them: the
       serial is the low half of the id as stat shows it. */
    *serial = ok ? (uint32_t)((uint64_t)vfs.f_fsid >> 32) : 0;
    *max_component = ok ? (uint32_t)vfs.f_namemax : 0;
    *flags = !ok ? 0 : FS_CASE_SENSITIVE | FS_CASE_PRESERVED | FS_UNICODE_ON_DISK
        | (vfs.f_flag & ST_RDONLY ? FS_READ_ONLY : 0);
    return ok;
}

/* The image-list objects that ordinal #727 hands out, one per list size. Only GetIcon works. */

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } IID;
static const IID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const IID IID_IImageList = { 0x46EB5926, 0x582E, 0x4017, { 0x9F, 0xDF, 0xE8, 0x99, 0x8D, 0xAA, 0x09, 0x50 } };

typedef struct { const void *const *vtable; int size; } ImageList;

static int il_query_interface(ImageList *self, const IID *iid, void **object)
{
    int known = !memcmp(iid, &IID_IUnknown, sizeof(IID)) || !memcmp(iid, &IID_IImageList, sizeof(IID));
    *object = known ? self : NULL;
    return known ? S_OK : E_NOINTERFACE;
}

/* The lists live as long as the process, so counting references frees nothing. */
static uint32_t il_add_ref(ImageList *self)
{
    (void)self;
    return 1;
}

static int il_not_implemented(void)
{
    return E_NOTIMPL;
}

static int il_get_icon(ImageList *self, int i, int flags, void **icon)
{
    (void)flags;
    char *name = NULL;
    G_LOCK(icons);
    if (icon_names && i >= 0 && (guint)i < icon_names->len)
        name = g_strdup(g_ptr_array_index(icon_names, i));
    G_UNLOCK(icons);
    if (!name)
        return E_INVALIDARG;
    int found;
    char *path = find_png(name, self->size, &found);
    void *hicon = path ? icon_from_file(path, found == self->size ? 0 : self->size) : NULL;
    g_free(path);
    g_free(name);
    if (!hicon)
        return E_FAIL;
    *icon = hicon;
    return S_OK;
}

#define IL_SLOTS (3 + 29)
#define IL_GET_ICON_SLOT (3 + 7)
static const void *const il_vtable[IL_SLOTS] = {
    (const void *)il_query_interface, (const void *)il_add_ref, (const void *)il_add_ref,
    [3 ... IL_SLOTS - 1] = (const void *)il_not_implemented,
    [IL_GET_ICON_SLOT] = (const void *)il_get_icon,
};
static ImageList image_lists[] = { { il_vtable, 32 }, { il_vtable, 16 }, { il_vtable, 48 }, { il_vtable, 16 }, { il_vtable, 256 } };

/* SHGetImageList and SHGetImageListHandle: list 0..4 is SHIL_LARGE .. SHIL_JUMBO. */
int shgetimagelist(int list, const IID *iid, void **object) __asm__("\"#727\"");
int shgetimagelist(int list, const IID *iid, void **object)
{
    (void)iid;
    if (list < 0 || list >= (int)G_N_ELEMENTS(image_lists)) {
        *object = NULL;
        return E_INVALIDARG;
    }
    *object = &image_lists[list];
    return S_OK;
}
