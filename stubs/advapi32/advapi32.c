/* Stand-in for the Windows Service Control Manager (advapi32.dll), for the calls that
 * Checking_010_WindowsService makes through P/Invoke. The services are read from the text file
 * named by the environment variable VALRELIO_SERVICES_FILE, one line a service:
 *   name<TAB>display name<TAB>start type<TAB>current state
 * with the Windows numbers (start type: 2 automatic, 3 manual, 4 disabled; state: 1 stopped,
 * 4 running). Strings cross as UTF-16; errors go into errno, which Mono returns as the last
 * Win32 error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define SERVICE_WIN32_OWN_PROCESS 0x10

typedef uint16_t WCHAR;

typedef struct {
    uint32_t dwServiceType, dwStartType, dwErrorControl;
    WCHAR *lpBinaryPathName, *lpLoadOrderGroup;
    uint32_t dwTagId;
    WCHAR *lpDependencies, *lpServiceStartName, *lpDisplayName;
} QUERY_SERVICE_CONFIG;

typedef struct {
    uint32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
        dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint, dwProcessId, dwServiceFlags;
} SERVICE_STATUS_PROCESS;

typedef struct {
    char name[256], display[256];
    int start, state;
} Service;

/* UTF-16 to UTF-8 for code points of the Basic Multilingual Plane, which service names use. */
static void to_utf8(const WCHAR *in, char *out, size_t size) {
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        WCHAR c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16, the count of units written, the terminating zero included; out may be NULL. */
static size_t to_utf16(const char *in, WCHAR *out) {
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    while (*s) {
        WCHAR c;
        if (*s < 0x80) c = *s++;
        else if (*s < 0xE0) { c = (*s & 0x1F) << 6 | (s[1] & 0x3F); s += 2; }
        else { c = (*s & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

void *OpenSCManager(const WCHAR *machine, const WCHAR *database, int access) {
    const char *path = getenv("VALRELIO_SERVICES_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file) { errno = 2; return NULL; } /* ERROR_FILE_NOT_FOUND */
    fclose(file);
    return strdup(path);
}

void *OpenService(void *manager, const WCHAR *serviceName, int access) {
    char wanted[256], line[1024];
    Service service;
    FILE *file = fopen((const char *)manager, "r");
    to_utf8(serviceName, wanted, sizeof wanted);
    while (file && fgets(line, sizeof line, file)) {
        if (sscanf(line, "%255[^\t]\t%255[^\t]\t%d\t%d", service.name, service.display, &service.start, &service.state) == 4
            && strcmp(service.name, wanted) == 0) {
            Service *found = malloc(sizeof service);
            *found = service;
            fclose(file);
            return found;
        }
    }
    if (file) fclose(file);
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return NULL;
}

int QueryServiceConfig(void *handle, QUERY_SERVICE_CONFIG *config, int size, int *needed) {
    const Service *service = handle;
    WCHAR *strings;
    *needed = (int)(sizeof *config + 2 * (to_utf16(service->display, NULL) + to_utf16(service->name, NULL) + 1));
    if (size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(config, 0, sizeof *config);
    config->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    config->dwStartType = service->start;
    strings = (WCHAR *)(config + 1);
    config->lpDisplayName = strings;
    strings += to_utf16(service->display, strings);
    config->lpBinaryPathName = strings;
    strings += to_utf16(service->name, strings);
    config->lpLoadOrderGroup = config->lpServiceStartName = config->lpDependencies = strings;
    *strings = 0;
    errno = 0;
    return 1;
}

int QueryServiceStatus(void *handle, SERVICE_STATUS_PROCESS *status) {
    memset(status, 0, sizeof *status);
    status->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    status->dwCurrentState = ((const Service *)handle)->state;
    errno = 0;
    return 1;
}

int CloseServiceHandle(void *handle) {
    free(handle);
    errno = 0;
    return 1;
}
