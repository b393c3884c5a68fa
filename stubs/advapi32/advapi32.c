/*
 * Stand-in for the Windows service control manager, which these machines lack. It exports the
 * advapi32.dll functions that WatchService's ServiceManager imports, with the argument and struct
 * layouts ServiceManager declares, and keeps one plain text record per service
 * in the folder that the environment variable SATIN_SCM_DIR names: a file named after the service,
 * holding name=, state= (Stopped, Running, ...), start= (0 boot, 1 system, 2 auto, 3 manual,
 * 4 disabled), path= and description= lines. It starts and stops no process: starting or stopping
 * a service only changes its recorded state. The build compiles it as libadvapi32.so. A failing
 * call leaves its error code in errno, where the runtime reads it for an import declared with
 * SetLastError. Database and service handles are pointer-sized, above the 32-bit range as a 64-bit
 * service manager's are, and come from one table of MAX_HANDLES until they are closed.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_SERVICE_CONTROL 1052
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_DATABASE_DOES_NOT_EXIST 1065
#define ERROR_SERVICE_EXISTS 1073

#define SERVICE_WIN32_OWN_PROCESS 0x10
#define FIRST_HANDLE ((intptr_t)1 << 32)
#define MAX_HANDLES 64
#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4
#define SERVICE_CONTROL_STOP 1
#define SERVICE_NO_CHANGE 0xffffffffu

typedef struct {
    int32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
            dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

typedef struct {
    int32_t dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
            dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint, dwProcessID, dwServiceFlags;
} SERVICE_STATUS_PROCESS;

typedef struct {
    uint32_t dwServiceType, dwStartType, dwErrorControl;
    char *lpBinaryPathName, *lpLoadOrderGroup;
    uint32_t dwTagID;
    char *lpDependencies, *lpServiceStartName, *lpDisplayName;
} QUERY_SERVICE_CONFIG;

typedef struct { char *lpDescription; } SERVICE_DESCRIPTION;

typedef struct {
    char name[256];
    int state, start;
    char path[1024], description[1024];
} Record;

static const char *state_names[] = { "", "Stopped", "Start Pending", "Stop Pending", "Running",
                                     "Continue Pending", "Pause Pending", "Paused" };

static char open_services[MAX_HANDLES][256];
static int open_databases[MAX_HANDLES];

static int fail(int error)
{
    errno = error;
    return 0;
}

static int record_path(const char *name, char *path, size_t size)
{
    const char *dir = getenv("SATIN_SCM_DIR");
    if (dir == NULL || name == NULL)
        return 0;
    snprintf(path, size, "%s/%s", dir, name);
    return 1;
}

static int read_record(const char *name, Record *rec)
{
    char path[1280], line[1100];
    FILE *f;
    memset(rec, 0, sizeof *rec);
    if (!record_path(name, path, sizeof path) || (f = fopen(path, "r")) == NULL)
        return 0;
    snprintf(rec->name, sizeof rec->name, "%s", name);
    while (fgets(line, sizeof line, f) != NULL) {
        char *value = strchr(line, '=');
        if (value == NULL)
            continue;
        *value++ = '\0';
        value[strcspn(value, "\r\n")] = '\0';
        if (strcmp(line, "state") == 0) {
            for (int i = 1; i < 8; i++)
                if (strcmp(value, state_names[i]) == 0)
                    rec->state = i;
        } else if (strcmp(line, "start") == 0)
            rec->start = atoi(value);
        else if (strcmp(line, "path") == 0)
            snprintf(rec->path, sizeof rec->path, "%s", value);
        else if (strcmp(line, "description") == 0)
            snprintf(rec->description, sizeof rec->description, "%s", value);
    }
    fclose(f);
    return 1;
}

static int write_record(const Record *rec)
{
    char path[1280];
    FILE *f;
    if (!record_path(rec->name, path, sizeof path) || (f = fopen(path, "w")) == NULL)
        return fail(ERROR_ACCESS_DENIED);
    fprintf(f, "name=%s\nstate=%s\nstart=%d\npath=%s\ndescription=%s\n", rec->name,
            state_names[rec->state], rec->start, rec->path, rec->description);
    fclose(f);
    return 1;
}

/* A handle for the service of that name, or for the database when name is NULL. */
static intptr_t open_handle(const char *name)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (open_services[i][0] == '\0' && !open_databases[i]) {
            if (name == NULL)
                open_databases[i] = 1;
            else
                snprintf(open_services[i], sizeof open_services[i], "%s", name);
            return FIRST_HANDLE + i;
        }
    return fail(ERROR_INVALID_HANDLE);
}

/* The table slot of handle h, or -1. */
static int slot(intptr_t h)
{
    intptr_t i = h - FIRST_HANDLE;
    return i >= 0 && i < MAX_HANDLES ? (int)i : -1;
}

static int is_database(intptr_t h)
{
    return slot(h) >= 0 && open_databases[slot(h)];
}

/* Reads the record of the service that handle h was opened for. */
static int record_of(intptr_t h, Record *rec)
{
    int i = slot(h);
    if (i < 0 || open_services[i][0] == '\0')
        return fail(ERROR_INVALID_HANDLE);
    if (!read_record(open_services[i], rec))
        return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return 1;
}

intptr_t OpenSCManager(const char *machine, const char *database, int32_t access)
{
    return getenv("SATIN_SCM_DIR") == NULL ? fail(ERROR_DATABASE_DOES_NOT_EXIST) : open_handle(NULL);
}

intptr_t OpenService(intptr_t scm, const char *name, int32_t access)
{
    Record rec;
    if (!is_database(scm))
        return fail(ERROR_INVALID_HANDLE);
    if (!read_record(name, &rec))
        return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return open_handle(name);
}

int32_t CloseServiceHandle(intptr_t h)
{
    int i = slot(h);
    if (i < 0 || (open_services[i][0] == '\0' && !open_databases[i]))
        return fail(ERROR_INVALID_HANDLE);
    open_services[i][0] = '\0';
    open_databases[i] = 0;
    return 1;
}

intptr_t CreateService(intptr_t scm, const char *name, const char *display, int32_t access,
                       uint32_t type, int32_t start, uint32_t error_control, const char *path,
                       const char *group, int32_t tag, const char *dependencies,
                       const char *start_name, const char *password)
{
    Record rec;
    if (!is_database(scm))
        return fail(ERROR_INVALID_HANDLE);
    if (name == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (read_record(name, &rec))
        return fail(ERROR_SERVICE_EXISTS);
    snprintf(rec.name, sizeof rec.name, "%s", name);
    rec.state = SERVICE_STOPPED;
    rec.start = start;
    snprintf(rec.path, sizeof rec.path, "%s", path ? path : "");
    return write_record(&rec) ? open_handle(name) : 0;
}

int32_t DeleteService(intptr_t h)
{
    Record rec;
    char path[1280];
    if (!record_of(h, &rec))
        return 0;
    record_path(rec.name, path, sizeof path);
    return unlink(path) == 0 ? 1 : fail(ERROR_ACCESS_DENIED);
}

intptr_t StartService(intptr_t h, int32_t argc, const char *argv)
{
    Record rec;
    if (!record_of(h, &rec))
        return 0;
    if (rec.state == SERVICE_RUNNING)
        return fail(ERROR_SERVICE_ALREADY_RUNNING);
    rec.state = SERVICE_RUNNING;
    return write_record(&rec);
}

intptr_t ControlService(intptr_t h, int32_t control, SERVICE_STATUS *status)
{
    Record rec;
    if (!record_of(h, &rec))
        return 0;
    if (control != SERVICE_CONTROL_STOP)
        return fail(ERROR_INVALID_SERVICE_CONTROL);
    if (rec.state != SERVICE_RUNNING)
        return fail(ERROR_SERVICE_NOT_ACTIVE);
    rec.state = SERVICE_STOPPED;
    memset(status, 0, sizeof *status);
    status->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    status->dwCurrentState = SERVICE_STOPPED;
    return write_record(&rec);
}

int32_t QueryServiceStatusEx(intptr_t h, int32_t level, void *buffer, int32_t size, int32_t *needed)
{
    Record rec;
    SERVICE_STATUS_PROCESS status = { 0 };
    *needed = sizeof status;
    if (!record_of(h, &rec))
        return 0;
    if (size < (int32_t)sizeof status)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    status.dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    status.dwCurrentState = rec.state;
    status.dwControlsAccepted = rec.state == SERVICE_RUNNING ? 1 : 0;
    memcpy(buffer, &status, sizeof status);
    return 1;
}

/* Writes the fixed part at the start of the buffer and the strings it points to after it. */
int32_t QueryServiceConfig(intptr_t h, void *buffer, int32_t size, int32_t *needed)
{
    Record rec;
    QUERY_SERVICE_CONFIG *config = buffer;
    char *strings = (char *)buffer + sizeof *config;
    if (!record_of(h, &rec))
        return 0;
    *needed = sizeof *config + strlen(rec.path) + strlen(rec.name) + 3;
    if (size < *needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(config, 0, sizeof *config);
    config->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    config->dwStartType = rec.start;
    config->dwErrorControl = 1;
    config->lpBinaryPathName = strcpy(strings, rec.path);
    config->lpDisplayName = strcpy(strings + strlen(rec.path) + 1, rec.name);
    config->lpLoadOrderGroup = config->lpDependencies = config->lpServiceStartName =
        config->lpDisplayName + strlen(rec.name);
    return 1;
}

int32_t ChangeServiceConfig(intptr_t h, uint32_t type, uint32_t start, uint32_t error_control,
                            const char *path, const char *group, void *tag,
                            const char *dependencies, const char *start_name,
                            const char *password, const char *display)
{
    Record rec;
    if (!record_of(h, &rec))
        return 0;
    if (start != SERVICE_NO_CHANGE)
        rec.start = start;
    return write_record(&rec);
}

int32_t ChangeServiceConfig2A(intptr_t h, int32_t level, SERVICE_DESCRIPTION *info)
{
    Record rec;
    if (!record_of(h, &rec))
        return 0;
    if (level != 1)
        return fail(ERROR_INVALID_PARAMETER);
    snprintf(rec.description, sizeof rec.description, "%s",
             info->lpDescription ? info->lpDescription : "");
    return write_record(&rec);
}
