/*
 * Stand-in for the Windows shell (SHELL32.dll) and USER32.dll, which Mono does not have: only the
 * calls that Galretor.Utils makes, with the folder-browse dialog as a console dialog on standard
 * input and output. Built with gcc into libSHELL32.so and libUSER32.so, where Mono looks for the
 * two DLLs. It is not the shell, only a plain host that lets the library's code run.
 *
 * A pidl is one item, its cb and then the absolute path with its NUL, followed by a zero cb.
 */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_PATH 260
#define BIF_VALIDATE 0x20
#define BFFM_INITIALIZED 1
#define BFFM_SELCHANGED 2
#define BFFM_VALIDATEFAILEDA 3
#define BFFM_SETSTATUSTEXTA 0x464
#define BFFM_SETSELECTIONA 0x466
#define E_FILE_NOT_FOUND ((int)0x80070002)

typedef struct {
	void *hwndOwner;
	const void *pidlRoot;
	char *pszDisplayName;
	const char *lpszTitle;
	unsigned ulFlags;
	int (*lpfn)(void *hwnd, unsigned msg, intptr_t lParam, intptr_t lpData);
	intptr_t lParam;
	int iImage;
} BROWSEINFOA;

/* The open dialog; its address is the hwnd that the callback gets. */
typedef struct {
	BROWSEINFOA *bi;
	char root[PATH_MAX];
	char selection[PATH_MAX];
} Dialog;

/* A COM object of this stand-in: only its vtable. */
typedef struct {
	void **lpVtbl;
} Object;

static void *make_pidl(const char *path)
{
	unsigned short cb = sizeof cb + strlen(path) + 1;
	char *pidl = calloc(1, cb + sizeof cb);
	memcpy(pidl, &cb, sizeof cb);
	strcpy(pidl + sizeof cb, path);
	return pidl;
}

static const char *pidl_path(const void *pidl)
{
	return (const char *)pidl + sizeof(unsigned short);
}

static int notify(Dialog *d, unsigned msg, intptr_t lParam)
{
	return d->bi->lpfn ? d->bi->lpfn(d, msg, lParam, d->bi->lParam) : 0;
}

/* Resolves path into real when it names an existing folder. */
static int resolve_folder(const char *path, char *real)
{
	struct stat st;
	return realpath(path, real) && !stat(real, &st) && S_ISDIR(st.st_mode);
}

/* Selects the folder that path resolves to when it exists inside the root; without a pidlRoot
 * every folder is inside. */
static int select_folder(Dialog *d, const char *path)
{
	char real[PATH_MAX];
	size_t n = strlen(d->root);
	if (!resolve_folder(path, real))
		return 0;
	if (d->bi->pidlRoot && strcmp(d->root, "/") && (strncmp(real, d->root, n) || (real[n] && real[n] != '/')))
		return 0;
	strcpy(d->selection, real);
	void *pidl = make_pidl(real);
	notify(d, BFFM_SELCHANGED, (intptr_t)pidl);
	free(pidl);
	return 1;
}

void *SHBrowseForFolderA(BROWSEINFOA *bi)
{
	Dialog d = { bi };
	char line[PATH_MAX], path[PATH_MAX * 2];
	if (bi->lpszTitle)
		printf("%s\n", bi->lpszTitle), fflush(stdout);
	if (bi->pidlRoot)
		strcpy(d.root, pidl_path(bi->pidlRoot));
	else if (!getcwd(d.root, sizeof d.root))
		return NULL;
	strcpy(d.selection, d.root);
	notify(&d, BFFM_INITIALIZED, 0);
	while (fgets(line, sizeof line, stdin)) {
		line[strcspn(line, "\r\n")] = 0;
		/* A typed name that is relative is taken under the root. */
		snprintf(path, sizeof path, "%s/%s", *line == '/' ? "" : d.root, line);
		if (*line && !select_folder(&d, path)) {
			if (!(bi->ulFlags & BIF_VALIDATE) || notify(&d, BFFM_VALIDATEFAILEDA, (intptr_t)line))
				continue;
			return NULL;
		}
		if (bi->pszDisplayName)
			snprintf(bi->pszDisplayName, MAX_PATH, "%s", strrchr(d.selection, '/') + 1);
		return make_pidl(d.selection);
	}
	return NULL;
}

int SendMessageA(void *hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
	if (msg == BFFM_SETSELECTIONA && wParam)
		select_folder(hwnd, (const char *)lParam);
	else if (msg == BFFM_SETSTATUSTEXTA)
		printf("Status: %s\n", (const char *)lParam), fflush(stdout);
	return 0;
}

int SHGetPathFromIDListA(const void *pidl, char *path)
{
	if (!pidl)
		return 0;
	snprintf(path, MAX_PATH, "%s", pidl_path(pidl));
	return 1;
}

static unsigned Release(Object *self)
{
	free(self);
	return 0;
}

static int ParseDisplayName(Object *self, void *hwnd, void *bc, uint16_t *name, unsigned *eaten, void **pidl, unsigned *attributes)
{
	char utf8[PATH_MAX], real[PATH_MAX], *in = (char *)name, *out = utf8;
	size_t inleft = 0, outleft = sizeof utf8 - 1;
	while (name[inleft / 2])
		inleft += 2;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	size_t done = iconv(cd, &in, &inleft, &out, &outleft);
	iconv_close(cd);
	*out = 0;
	if (done == (size_t)-1 || !resolve_folder(utf8, real))
		return E_FILE_NOT_FOUND;
	*pidl = make_pidl(real);
	return 0;
}

static void Free(Object *self, void *p)
{
	free(p);
}

static void *folder_vtbl[] = { NULL, NULL, Release, ParseDisplayName };
static void *malloc_vtbl[] = { NULL, NULL, Release, NULL, NULL, Free };

static int make_object(void **vtbl, Object **out)
{
	*out = malloc(sizeof **out);
	(*out)->lpVtbl = vtbl;
	return 0;
}

int SHGetDesktopFolder(Object **folder)
{
	return make_object(folder_vtbl, folder);
}

int SHGetMalloc(Object **allocator)
{
	return make_object(malloc_vtbl, allocator);
}
