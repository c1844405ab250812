/*
 * Stand-in for rstrtmgr.dll, the Windows Restart Manager, which this machine lacks. Mono resolves
 * DllImport("rstrtmgr.dll") to librstrtmgr.so; build it with
 *   gcc -shared -fPIC -o stubs/librstrtmgr.so stubs/rstrtmgr.c
 * It has only the four calls that RestartManagerFileLocks makes. A process holds a registered file
 * when the file is its executable, open on one of its descriptors, or mapped into it, as
 * /proc/PID/exe, /proc/PID/fd and /proc/PID/maps show; its name is /proc/PID/comm.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_OUTOFMEMORY 14
#define ERROR_MORE_DATA 234
#define ERROR_MAX_SESSIONS_REACHED 353
#define CCH_RM_SESSION_KEY 32
#define CCH_RM_MAX_APP_NAME 255
#define CCH_RM_MAX_SVC_NAME 63
#define MAX_SESSIONS 64

typedef uint16_t WCHAR;

typedef struct {
    uint32_t dwLowDateTime, dwHighDateTime;
} FILETIME;

typedef struct {
    int32_t dwProcessId;
    FILETIME ProcessStartTime;
} RM_UNIQUE_PROCESS;

typedef struct {
    RM_UNIQUE_PROCESS Process;
    WCHAR strAppName[CCH_RM_MAX_APP_NAME + 1];
    WCHAR strServiceShortName[CCH_RM_MAX_SVC_NAME + 1];
    int32_t ApplicationType;
    uint32_t AppStatus;
    uint32_t TSSessionId;
    int32_t bRestartable;
} RM_PROCESS_INFO;

typedef struct {
    int used;
    unsigned count;
    struct stat *files;
} Session;

static Session sessions[MAX_SESSIONS];

static Session *find_session(uint32_t handle)
{
    return handle < MAX_SESSIONS && sessions[handle].used ? &sessions[handle] : NULL;
}

int RmStartSession(uint32_t *handle, int flags, WCHAR *key)
{
    (void)flags;
    for (uint32_t i = 0; i < MAX_SESSIONS; i++) {
        if (sessions[i].used)
            continue;
        sessions[i] = (Session){ .used = 1 };
        *handle = i;
        for (int c = 0; c < CCH_RM_SESSION_KEY; c++)
            key[c] = "0123456789abcdef"[rand() % 16];
        key[CCH_RM_SESSION_KEY] = 0;
        return ERROR_SUCCESS;
    }
    return ERROR_MAX_SESSIONS_REACHED;
}

int RmEndSession(uint32_t handle)
{
    Session *session = find_session(handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    free(session->files);
    *session = (Session){ 0 };
    return ERROR_SUCCESS;
}

/* UTF-16 to UTF-8, for a path; the result is freed by the caller. */
static char *to_utf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* Files are kept as device and inode, so that any path to them matches; a missing one is left out. */
int RmRegisterResources(uint32_t handle, uint32_t nFiles, WCHAR **files, uint32_t nApplications,
                        RM_UNIQUE_PROCESS *applications, uint32_t nServices, WCHAR **services)
{
    (void)nApplications, (void)applications, (void)nServices, (void)services;
    Session *session = find_session(handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    struct stat *grown = realloc(session->files, (session->count + nFiles + 1) * sizeof *grown);
    if (!grown)
        return ERROR_OUTOFMEMORY;
    session->files = grown;
    for (uint32_t i = 0; i < nFiles; i++) {
        char *path = to_utf8(files[i]);
        if (!path)
            return ERROR_OUTOFMEMORY;
        if (stat(path, &session->files[session->count]) == 0)
            session->count++;
        free(path);
    }
    return ERROR_SUCCESS;
}

static int is_registered(const Session *session, dev_t dev, ino_t ino)
{
    for (unsigned i = 0; i < session->count; i++)
        if (session->files[i].st_dev == dev && session->files[i].st_ino == ino)
            return 1;
    return 0;
}

static int holds_path(const Session *session, const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && is_registered(session, st.st_dev, st.st_ino);
}

static int holds(const Session *session, const char *pid)
{
    char path[300];
    snprintf(path, sizeof path, "/proc/%s/exe", pid);
    if (holds_path(session, path))
        return 1;

    snprintf(path, sizeof path, "/proc/%s/fd", pid);
    DIR *fds = opendir(path);
    if (fds) {
        struct dirent *fd;
        int found = 0;
        while (!found && (fd = readdir(fds))) {
            if (fd->d_name[0] == '.')
                continue;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", pid, fd->d_name);
            found = holds_path(session, path);
        }
        closedir(fds);
        if (found)
            return 1;
    }

    snprintf(path, sizeof path, "/proc/%s/maps", pid);
    FILE *maps = fopen(path, "r");
    if (!maps)
        return 0;
    char line[4096];
    unsigned major, minor;
    unsigned long long ino;
    int found = 0;
    while (!found && fgets(line, sizeof line, maps))
        if (sscanf(line, "%*s %*s %*s %x:%x %llu", &major, &minor, &ino) == 3 && ino != 0)
            found = is_registered(session, makedev(major, minor), (ino_t)ino);
    fclose(maps);
    return found;
}

static void fill(RM_PROCESS_INFO *info, const char *pid)
{
    memset(info, 0, sizeof *info);
    info->Process.dwProcessId = atoi(pid);
    char path[300], name[CCH_RM_MAX_APP_NAME + 1] = "";
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    FILE *comm = fopen(path, "r");
    if (comm) {
        if (fgets(name, sizeof name, comm))
            name[strcspn(name, "\n")] = 0;
        fclose(comm);
    }
    for (int i = 0; name[i]; i++)  /* comm is at most 15 bytes; kept byte for byte */
        info->strAppName[i] = (unsigned char)name[i];
}

int RmGetList(uint32_t handle, uint32_t *needed, uint32_t *count, RM_PROCESS_INFO *apps, uint32_t *rebootReasons)
{
    Session *session = find_session(handle);
    if (!session)
        return ERROR_INVALID_HANDLE;
    *rebootReasons = 0;
    *needed = 0;
    DIR *proc = opendir("/proc");
    if (!proc)
        return ERROR_ACCESS_DENIED;
    struct dirent *entry;
    uint32_t filled = 0;
    while ((entry = readdir(proc))) {
        if (!isdigit((unsigned char)entry->d_name[0]) || !holds(session, entry->d_name))
            continue;
        if (apps && *needed < *count) {
            fill(&apps[*needed], entry->d_name);
            filled++;
        }
        (*needed)++;
    }
    closedir(proc);
    if (*needed > filled) {
        *count = 0;
        return ERROR_MORE_DATA;
    }
    *count = filled;
    return ERROR_SUCCESS;
}
