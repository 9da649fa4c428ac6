/* Stand-in, for Mono on Linux, for the few Windows calls of TT Manager that Mono lacks:
 * kernel32 (MoveFileExW, CreateFileW, GetFileInformationByHandle), shell32 (SHGetKnownFolderPath)
 * and ole32 (CoCreateInstance of the shell's ShellLink object, with IShellLinkW and IPersistFile).
 * It does the real work with Linux calls; a shortcut is a plain text file standing in for a .lnk.
 * Built and registered for Mono by stubs/win32/installer (see README). Not part of the program. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar;
typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define HRESULT_WIN32(e) ((HRESULT)(0x80070000u | (e)))

/* ---------- UTF-16 <-> UTF-8 ---------- */

static char *utf8(const wchar *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *r = malloc(4 * n + 1), *o = r;
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return r;
}

/* UTF-8 to UTF-16 in memory that Marshal.FreeCoTaskMem (free under Mono) releases. */
static wchar *utf16(const char *s)
{
    size_t n = strlen(s), k = 0;
    wchar *r = malloc(2 * (n + 1));
    if (!r) return NULL;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int suite = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= suite ? 0x3F >> suite : 0x7F;
        while (suite-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; r[k++] = 0xD800 | c >> 10; r[k++] = 0xDC00 | (c & 0x3FF); }
        else r[k++] = (wchar)c;
    }
    r[k] = 0;
    return r;
}

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *r = malloc(2 * (n + 1));
    if (r) { if (n) memcpy(r, s, 2 * n); r[n] = 0; }
    return r;
}

/* ---------- kernel32 ---------- */

static int win32(int e)
{
    switch (e) {
    case ENOENT: return 2;                          /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;                         /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: return 5;  /* ERROR_ACCESS_DENIED */
    case EBUSY: case ETXTBSY: return 32;            /* ERROR_SHARING_VIOLATION */
    case EXDEV: return 17;                          /* ERROR_NOT_SAME_DEVICE */
    case EEXIST: return 183;                        /* ERROR_ALREADY_EXISTS */
    case EISDIR: case ENOTEMPTY: return 5;
    case ENAMETOOLONG: return 206;                  /* ERROR_FILENAME_EXCED_RANGE */
    default: return 31;                             /* ERROR_GEN_FAILURE */
    }
}

/* Mono reads errno as the last error of a SetLastError P/Invoke. */
static int echec(int e) { errno = win32(e); return 0; }

int MoveFileExW(const wchar *source, const wchar *arrivee, uint32_t options)
{
    char *s = utf8(source), *a = utf8(arrivee);
    int ok = 0, e = ENOMEM;
    struct stat st;
    if (s && a) {
        if (!(options & 0x1) && lstat(a, &st) == 0) e = EEXIST;       /* MOVEFILE_REPLACE_EXISTING */
        else if (rename(s, a) == 0) ok = 1;
        else e = errno;
        /* MOVEFILE_WRITE_THROUGH: the move is on disk before the call returns. */
        if (ok && (options & 0x8)) sync();
    }
    free(s); free(a);
    return ok ? 1 : echec(e);
}

intptr_t CreateFileW(const wchar *nom, uint32_t acces, uint32_t partage, void *securite,
                     uint32_t creation, uint32_t options, void *modele)
{
    (void)partage; (void)securite; (void)options; (void)modele;
    if (acces != 0 || creation != 3) { errno = 87; return -1; }     /* only metadata, OPEN_EXISTING */
    char *n = utf8(nom);
    int fd = n ? open(n, O_PATH | O_CLOEXEC) : -1, e = errno;
    free(n);
    if (fd < 0) { errno = win32(e); return -1; }                    /* INVALID_HANDLE_VALUE */
    /* The descriptor stays open: Mono's SafeFileHandle does not close a handle it did not open. */
    return fd;
}

typedef struct {
    uint32_t attributs, temps[6];
    uint32_t serie, tailleHaute, tailleBasse, liens, indexHaut, indexBas;
} INFO_FICHIER;

/* Fills what the caller reads (the volume serial and the file index); the rest stays zero. */
int GetFileInformationByHandle(intptr_t fichier, INFO_FICHIER *info)
{
    struct stat st;
    if (fstat((int)fichier, &st) != 0) return echec(errno);
    memset(info, 0, sizeof *info);
    info->serie = (uint32_t)st.st_dev;
    info->indexHaut = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->indexBas = (uint32_t)st.st_ino;
    return 1;
}

/* ---------- shell32 ---------- */

static int meme_guid(const GUID *g, uint32_t a, uint16_t b, uint16_t c, const uint8_t d[8])
{ return g->a == a && g->b == b && g->c == c && memcmp(g->d, d, 8) == 0; }

HRESULT SHGetKnownFolderPath(const GUID *id, uint32_t options, void *jeton, wchar **chemin)
{
    (void)options; (void)jeton;
    static const struct { uint32_t a; uint16_t b, c; uint8_t d[8]; const char *sous; } connus[] = {
        { 0xB4BFCC3A, 0xDB2C, 0x424C, { 0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41 }, "Desktop" },
        { 0xFDD39AD0, 0x238F, 0x46AF, { 0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7 }, "Documents" },
        { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B }, "Downloads" },
        { 0xA77F5D77, 0x2E2B, 0x44C3, { 0xA6, 0xA2, 0xAB, 0xA6, 0x01, 0x05, 0x4A, 0x51 }, ".local/share/applications" },
    };
    if (!chemin) return E_POINTER;
    *chemin = NULL;
    const char *home = getenv("HOME");
    for (size_t i = 0; id && home && i < sizeof connus / sizeof connus[0]; i++)
        if (meme_guid(id, connus[i].a, connus[i].b, connus[i].c, connus[i].d)) {
            char tampon[4096];
            snprintf(tampon, sizeof tampon, "%s/%s", home, connus[i].sous);
            /* On Windows these folders always exist: made here as needed. */
            for (char *p = tampon + 1; *p; p++)
                if (*p == '/') { *p = 0; mkdir(tampon, 0755); *p = '/'; }
            mkdir(tampon, 0755);
            *chemin = utf16(tampon);
            return *chemin ? S_OK : E_OUTOFMEMORY;
        }
    return E_INVALIDARG;
}

/* ---------- ole32: the ShellLink object ---------- */

static const uint8_t FIN_C000[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

typedef struct Lien Lien;
typedef struct { void *f[21]; } Vtable;
struct Lien {
    const Vtable *lien;       /* IShellLinkW */
    const Vtable *persiste;   /* IPersistFile, right after: (Lien *)((void **)this - 1) */
    uint32_t refs;
    wchar *chemin, *dossier, *icone;
    int indiceIcone;
};

static Lien *de_persiste(void *p) { return (Lien *)((char *)p - offsetof(Lien, persiste)); }

static HRESULT demander(Lien *l, const GUID *iid, void **sortie)
{
    if (!sortie) return E_POINTER;
    *sortie = NULL;
    if (meme_guid(iid, 0x00000000, 0, 0, FIN_C000) || meme_guid(iid, 0x000214F9, 0, 0, FIN_C000))
        *sortie = &l->lien;                                          /* IUnknown, IShellLinkW */
    else if (meme_guid(iid, 0x0000010B, 0, 0, FIN_C000) || meme_guid(iid, 0x0000010C, 0, 0, FIN_C000))
        *sortie = &l->persiste;                                      /* IPersistFile, IPersist */
    else return E_NOINTERFACE;
    l->refs++;
    return S_OK;
}

static uint32_t lacher(Lien *l)
{
    if (--l->refs) return l->refs;
    free(l->chemin); free(l->dossier); free(l->icone);
    free(l);
    return 0;
}

static HRESULT ranger(wchar **champ, const wchar *valeur)
{
    wchar *copie = wdup(valeur);
    if (!copie) return E_OUTOFMEMORY;
    free(*champ);
    *champ = copie;
    return S_OK;
}

static HRESULT L_QI(Lien **t, const GUID *iid, void **s) { return demander((Lien *)t, iid, s); }
static uint32_t L_AddRef(Lien **t) { return ++((Lien *)t)->refs; }
static uint32_t L_Release(Lien **t) { return lacher((Lien *)t); }
/* The slots that TT Manager never calls answer E_NOTIMPL. */
static HRESULT L_NonFait(void) { return E_NOTIMPL; }
static HRESULT L_SetWorkingDirectory(Lien **t, const wchar *s) { return ranger(&((Lien *)t)->dossier, s); }
static HRESULT L_SetIconLocation(Lien **t, const wchar *f, int i) { ((Lien *)t)->indiceIcone = i; return ranger(&((Lien *)t)->icone, f); }
static HRESULT L_SetPath(Lien **t, const wchar *f) { return ranger(&((Lien *)t)->chemin, f); }

/* Slots in IShellLinkW.cs's order, after IUnknown. */
static const Vtable VT_LIEN = { {
    L_QI, L_AddRef, L_Release, L_NonFait /* GetPath */, L_NonFait /* GetIDList */, L_NonFait /* SetIDList */,
    L_NonFait /* GetDescription */, L_NonFait /* SetDescription */, L_NonFait /* GetWorkingDirectory */,
    L_SetWorkingDirectory, L_NonFait /* GetArguments */, L_NonFait /* SetArguments */,
    L_NonFait /* GetHotkey */, L_NonFait /* SetHotkey */, L_NonFait /* GetShowCmd */, L_NonFait /* SetShowCmd */,
    L_NonFait /* GetIconLocation */, L_SetIconLocation, L_NonFait /* SetRelativePath */, L_NonFait /* Resolve */,
    L_SetPath,
} };

static HRESULT P_QI(void *t, const GUID *iid, void **s) { return demander(de_persiste(t), iid, s); }
static uint32_t P_AddRef(void *t) { return ++de_persiste(t)->refs; }
static uint32_t P_Release(void *t) { return lacher(de_persiste(t)); }

static void ecrire_champ(FILE *f, const char *cle, const wchar *valeur)
{
    char *v = utf8(valeur);
    if (v && *v) fprintf(f, "%s=%s\n", cle, v);
    free(v);
}

/* Writes the shortcut: a plain text stand-in of the .lnk format. */
static HRESULT P_Save(void *t, const wchar *nom, int retenir)
{
    (void)retenir;
    Lien *l = de_persiste(t);
    char *n = utf8(nom);
    FILE *f = n ? fopen(n, "w") : NULL;
    int e = errno;
    free(n);
    if (!f) return HRESULT_WIN32(win32(e));
    fprintf(f, "[TT Manager stand-in of a Windows shell link (.lnk)]\n");
    ecrire_champ(f, "Target", l->chemin);
    ecrire_champ(f, "WorkingDirectory", l->dossier);
    if (l->icone) { ecrire_champ(f, "IconFile", l->icone); fprintf(f, "IconIndex=%d\n", l->indiceIcone); }
    return fclose(f) == 0 ? S_OK : E_FAIL;
}

static const Vtable VT_PERSISTE = { {
    P_QI, P_AddRef, P_Release, L_NonFait /* GetClassID */, L_NonFait /* IsDirty */, L_NonFait /* Load */, P_Save,
    L_NonFait /* SaveCompleted */, L_NonFait /* GetCurFile */,
} };

HRESULT CoCreateInstance(const GUID *classe, void *exterieur, uint32_t contexte, const GUID *iid, void **sortie)
{
    (void)contexte;
    if (!sortie) return E_POINTER;
    *sortie = NULL;
    if (!classe || !meme_guid(classe, 0x00021401, 0, 0, FIN_C000)) return REGDB_E_CLASSNOTREG;
    if (exterieur) return (HRESULT)0x80040110;                       /* CLASS_E_NOAGGREGATION */
    Lien *l = calloc(1, sizeof *l);
    if (!l) return E_OUTOFMEMORY;
    l->lien = &VT_LIEN;
    l->persiste = &VT_PERSISTE;
    l->refs = 1;
    HRESULT r = demander(l, iid, sortie);
    lacher(l);
    return r;
}
