/*
 * Stand-in for the Windows API functions (kernel32.dll, user32.dll) that the launcher imports and
 * Mono on Linux lacks. Built twice by stubs/run: as libkernel32.so, loaded through LD_PRELOAD
 * (Mono looks kernel32 up in its own process, so only preloaded symbols are seen), and as
 * libuser32.so, found through LD_LIBRARY_PATH. Each function does the plain Linux work its
 * callers need; the window functions see no game windows, since none exist here.
 *
 * Strings arrive as UTF-16 (CharSet.Unicode), handles as pointers, BOOL as a 32-bit int. A Windows
 * error code goes into errno, which Mono hands back as Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

/* UTF-16 to UTF-8, with backslashes turned into slashes so Windows paths open here. */
static char *path_from(const WCHAR *name)
{
	size_t length = 0;
	while (name[length]) length++;
	char *out = malloc(length * 3 + 1), *p = out;
	for (size_t i = 0; i < length; i++) {
		uint32_t c = name[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
		if (c == '\\') c = '/';
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
		else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
	}
	*p = 0;
	return out;
}

/* ---- kernel32 ---- */

typedef struct {
	uint32_t Length, Load;
	uint64_t TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
} MEMORYSTATUSEX;

/* Linux's "available" memory (free plus reclaimable cache) is what Windows calls available. */
static uint64_t available_memory(const struct sysinfo *info)
{
	unsigned long long kb = 0;
	char line[128];
	FILE *meminfo = fopen("/proc/meminfo", "r");
	while (meminfo && fgets(line, sizeof line, meminfo))
		if (sscanf(line, "MemAvailable: %llu kB", &kb) == 1) break;
	if (meminfo) fclose(meminfo);
	return kb ? kb * 1024 : ((uint64_t)info->freeram + info->bufferram) * info->mem_unit;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
	struct sysinfo info;
	if (status->Length != sizeof *status) { errno = EINVAL; return 0; }
	if (sysinfo(&info) != 0) return 0;
	uint64_t unit = info.mem_unit;
	status->TotalPhysical = info.totalram * unit;
	status->AvailablePhysical = available_memory(&info);
	status->Load = status->TotalPhysical ? (uint32_t)(100 - status->AvailablePhysical * 100 / status->TotalPhysical) : 0;
	status->TotalPageFile = (info.totalram + info.totalswap) * unit;
	status->AvailablePageFile = status->AvailablePhysical + info.freeswap * unit;
	/* The user address space of an x86-64 process, less what this process has mapped. */
	status->TotalVirtual = 1ULL << 47;
	unsigned long long pages = 0;
	FILE *statm = fopen("/proc/self/statm", "r");
	if (statm) { if (fscanf(statm, "%llu", &pages) != 1) pages = 0; fclose(statm); }
	status->AvailableVirtual = status->TotalVirtual - pages * sysconf(_SC_PAGESIZE);
	status->AvailableExtendedVirtual = 0;
	return 1;
}

/* Socket handles are file descriptors under Mono; "not inheritable" is close-on-exec. */
BOOL SetHandleInformation(HANDLE handle, uint32_t mask, uint32_t flags)
{
	int fd = (int)(intptr_t)handle, current = fcntl(fd, F_GETFD);
	if (current < 0) return 0;
	if (mask & 1) current = flags & 1 ? current & ~FD_CLOEXEC : current | FD_CLOEXEC;
	return fcntl(fd, F_SETFD, current) == 0;
}

typedef struct {
	uint32_t cbSize, dwFlags;
	const WCHAR *lpSource;
	uint16_t wProcessorArchitecture, wLangId;
	const WCHAR *lpAssemblyDirectory, *lpResourceName, *lpApplicationName;
	void *hModule;
} ACTCTXW;

/*
 * There is no side-by-side loader here and no Visual C++ runtime to miss, so a context is made
 * for every file that exists; a missing one fails as Windows fails it (ERROR_FILE_NOT_FOUND).
 */
HANDLE CreateActCtxW(const ACTCTXW *context)
{
	struct stat st;
	if (context->cbSize != sizeof *context || !context->lpSource) { errno = 87; return INVALID_HANDLE_VALUE; }
	char *path = path_from(context->lpSource);
	int found = stat(path, &st) == 0;
	free(path);
	if (!found) { errno = 2; return INVALID_HANDLE_VALUE; }
	return malloc(1);
}

void ReleaseActCtx(HANDLE context)
{
	if (context != INVALID_HANDLE_VALUE) free(context);
}

/*
 * The caller asks for no access, only the file's identity. Mono's SafeFileHandle never closes a
 * handle it didn't make, so no descriptor is kept open: the handle holds the file's stat.
 */
HANDLE CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, HANDLE template)
{
	struct stat st;
	char *path = path_from(name);
	int found = stat(path, &st) == 0;
	free(path);
	if (!found) return INVALID_HANDLE_VALUE;
	return memcpy(malloc(sizeof st), &st, sizeof st);
}

typedef struct { uint32_t Low, High; } FILETIME;
typedef struct {
	uint32_t Attributes;
	FILETIME Created, Accessed, Written;
	uint32_t VolumeSerialNumber, SizeHigh, SizeLow, Links, FileIndexHigh, FileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

/* 100 ns ticks since 1601, from a Unix time. */
static FILETIME filetime(struct timespec t)
{
	uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000 + t.tv_nsec / 100;
	return (FILETIME){ (uint32_t)ticks, (uint32_t)(ticks >> 32) };
}

/* The device and inode numbers are the volume serial and file index: together they name one file. */
BOOL GetFileInformationByHandle(HANDLE file, BY_HANDLE_FILE_INFORMATION *info)
{
	struct stat st = *(struct stat *)file;
	info->Attributes = S_ISDIR(st.st_mode) ? 0x10 : (st.st_mode & 0222) ? 0x80 : 0x01;
	info->Created = filetime(st.st_ctim);
	info->Accessed = filetime(st.st_atim);
	info->Written = filetime(st.st_mtim);
	info->VolumeSerialNumber = (uint32_t)st.st_dev;
	info->SizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
	info->SizeLow = (uint32_t)st.st_size;
	info->Links = (uint32_t)st.st_nlink;
	info->FileIndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
	info->FileIndexLow = (uint32_t)st.st_ino;
	return 1;
}

/* ---- user32: Mono's forms are not Win32 windows and no game window exists here ---- */

typedef struct { int32_t Left, Top, Right, Bottom; } RECT;
typedef BOOL (*ENUMPROC)(HANDLE window, intptr_t lParam);

/* No control here takes Win32 messages (the cue banner among them): nothing is done, 0 comes back. */
intptr_t SendMessageW(HANDLE window, uint32_t message, uintptr_t wParam, intptr_t lParam) { return 0; }

BOOL EnumWindows(ENUMPROC callback, intptr_t lParam) { return 1; }
BOOL EnumChildWindows(HANDLE parent, ENUMPROC callback, intptr_t lParam) { return 1; }

uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *pid)
{
	if (pid) *pid = 0;
	return 0;
}

int32_t GetClassNameW(HANDLE window, WCHAR *name, int32_t max)
{
	if (name && max > 0) name[0] = 0;
	return 0;
}

HANDLE GetParent(HANDLE window) { return NULL; }
int32_t GetDlgCtrlID(HANDLE window) { return 0; }
BOOL IsWindowVisible(HANDLE window) { return 0; }

BOOL GetWindowRect(HANDLE window, RECT *rect)
{
	memset(rect, 0, sizeof *rect);
	return 0;
}

BOOL GetClientRect(HANDLE window, RECT *rect)
{
	memset(rect, 0, sizeof *rect);
	return 0;
}

BOOL SetWindowPos(HANDLE window, HANDLE after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags) { return 0; }
