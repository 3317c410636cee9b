/*
 * Stand-in for the three Windows DLL calls that Win32.cs makes, for running PBM under Mono
 * on Linux. Built into libshlwapi.so, libshell32.so and libuser32.so, the names Mono looks up
 * for shlwapi.dll, shell32.dll and user32.dll. Mono hands strings over as UTF-8 char*.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_PATH 260
#define SHGFI_EXETYPE 0x2000

/* Searches each PATH folder for the name; on success writes the full path into the buffer. */
int PathFindOnPath(char *file, void *otherDirs)
{
	const char *path = getenv("PATH");
	char candidate[MAX_PATH];
	(void)otherDirs;
	if (path == NULL || *file == '\0')
		return 0;
	while (*path) {
		size_t len = strcspn(path, ":");
		if (len > 0 && snprintf(candidate, sizeof candidate, "%.*s/%s", (int)len, path, file) < MAX_PATH
				&& access(candidate, F_OK) == 0) {
			strcpy(file, candidate);
			return 1;
		}
		path += len;
		if (*path == ':')
			path++;
	}
	return 0;
}

static unsigned read16(const unsigned char *p) { return p[0] | (p[1] << 8); }

/* With SHGFI_EXETYPE: 0 for a file that is neither MZ nor PE, 'MZ' for a DOS image, 'PE' for a
 * console image, and 'PE' with the subsystem version in the high word for a GUI image. */
uintptr_t SHGetFileInfo(const char *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
	unsigned char mz[64], pe[24 + 70];
	uintptr_t type = 0;
	long offset;
	FILE *f;
	(void)attributes; (void)info; (void)size;
	if (!(flags & SHGFI_EXETYPE) || (f = fopen(path, "rb")) == NULL)
		return 0;
	if (fread(mz, 1, sizeof mz, f) == sizeof mz && mz[0] == 'M' && mz[1] == 'Z') {
		type = 'M' | ('Z' << 8);
		offset = (long)(read16(mz + 0x3c) | ((unsigned long)read16(mz + 0x3e) << 16));
		if (fseek(f, offset, SEEK_SET) == 0 && fread(pe, 1, sizeof pe, f) == sizeof pe
				&& memcmp(pe, "PE\0\0", 4) == 0) {
			type = 'P' | ('E' << 8);
			/* optional header at 24: subsystem version at 48 and 50, subsystem at 68 */
			if (read16(pe + 24 + 68) == 2)
				type |= (uintptr_t)((pe[24 + 48] << 8) | pe[24 + 50]) << 16;
		}
	}
	fclose(f);
	return type;
}

/* The WM_SETTINGCHANGE broadcast: there are no windows to tell here, so it succeeds. */
intptr_t SendMessageTimeout(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam,
		uint32_t flags, uint32_t timeout, uintptr_t *result)
{
	(void)hWnd; (void)msg; (void)wParam; (void)lParam; (void)flags; (void)timeout;
	*result = 0;
	return 1;
}
