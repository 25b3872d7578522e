/* Stand-in for advapi32.dll: registry keys are created in Mono's registry (the folders that
 * Microsoft.Win32.Registry reads), so the managed code that follows finds them; the shutdown
 * privilege is that of root; shutdown requests are recorded (see winstub.h), never carried out;
 * the well-known Administrators group is the group of gid 0; CreateProcessAsUser starts the
 * program as the user of the session (see wtsapi32.c), a managed .exe through mono. */
#include "winstub.h"
#include <fcntl.h>
#include <grp.h>
#include <pwd.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u
#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_NONE_MAPPED 1332
#define SE_SHUTDOWN_LUID 19
#define SID_TYPE_ALIAS 4

char *winstub_session_user(int session);

static int32_t next_key = 0;

int32_t RegCreateKeyEx(intptr_t key, const char *subkey, int32_t reserved, const char *class_name, int32_t options,
    int32_t access, void *security, intptr_t *result, int32_t *disposition)
{
    char *root;
    const char *store = getenv("MONO_REGISTRY_PATH");
    if ((uint32_t)key == HKEY_LOCAL_MACHINE)
        root = g_build_filename(store != NULL ? store : "/etc/mono/registry", "LocalMachine", NULL);
    else if ((uint32_t)key == HKEY_CURRENT_USER)
        root = g_build_filename(g_get_home_dir(), ".mono", "registry", "CurrentUser", NULL);
    else
        return ERROR_INVALID_HANDLE;
    /* Mono keeps each key as a folder, its name in lower case. */
    char *lower = g_ascii_strdown(subkey, -1);
    g_strdelimit(lower, "\\", '/');
    char *folder = g_build_filename(root, lower, NULL);
    *disposition = g_file_test(folder, G_FILE_TEST_IS_DIR) ? REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY;
    int failed = g_mkdir_with_parents(folder, 0755);
    *result = ++next_key;
    g_free(root);
    g_free(lower);
    g_free(folder);
    return failed ? errno : ERROR_SUCCESS;
}

int32_t OpenProcessToken(intptr_t process, int32_t access, intptr_t *token)
{
    *token = 1;
    errno = 0;
    return 1;
}

int32_t LookupPrivilegeValue(const char *system, const char *name, int32_t luid[2])
{
    if (strcmp(name, "SeShutdownPrivilege") != 0)
    {
        errno = ERROR_NO_SUCH_PRIVILEGE;
        return 0;
    }
    luid[0] = SE_SHUTDOWN_LUID;
    luid[1] = 0;
    errno = 0;
    return 1;
}

/* Succeeds; the last error tells whether the privilege was held, as on Windows. */
int32_t AdjustTokenPrivileges(intptr_t token, int32_t disable_all, void *privileges, int32_t length, int32_t previous, int32_t previous_length)
{
    errno = geteuid() == 0 ? 0 : ERROR_NOT_ALL_ASSIGNED;
    return 1;
}

int32_t InitiateSystemShutdownEx(const char *computer, const char *message, int32_t timeout, int32_t force, int32_t restart, uint32_t reason)
{
    winstub_record("InitiateSystemShutdownEx restart=%d timeout=%d force=%d reason=0x%08x message=%s", restart != 0, timeout, force != 0, reason, message != NULL ? message : "");
    errno = 0;
    return 1;
}

int32_t AbortSystemShutdown(const char *computer)
{
    winstub_record("AbortSystemShutdown");
    errno = 0;
    return 1;
}

/* "S-1-<authority>-<subauthority>..." into a SID (revision, count, 6-byte authority, 32-bit
 * subauthorities), allocated with malloc. */
int32_t ConvertStringSidToSid(const char *text, uint8_t **sid)
{
    char **parts = g_strsplit(text, "-", -1);
    guint count = g_strv_length(parts);
    int ok = count >= 3 && count <= 18 && strcmp(parts[0], "S") == 0;
    if (ok)
    {
        *sid = calloc(1, 8 + 4 * (count - 3));
        (*sid)[0] = (uint8_t)strtoul(parts[1], NULL, 10);
        (*sid)[1] = (uint8_t)(count - 3);
        uint64_t authority = g_ascii_strtoull(parts[2], NULL, 10);
        for (int i = 0; i < 6; i++)
            (*sid)[2 + i] = (uint8_t)(authority >> (8 * (5 - i)));
        for (guint i = 3; i < count; i++)
        {
            uint32_t sub = (uint32_t)g_ascii_strtoull(parts[i], NULL, 10);
            memcpy(*sid + 8 + 4 * (i - 3), &sub, 4);
        }
    }
    g_strfreev(parts);
    errno = ok ? 0 : ERROR_INVALID_PARAMETER;
    return ok;
}

/* Names BUILTIN\Administrators (S-1-5-32-544), the group of gid 0. */
int32_t LookupAccountSid(const char *system, const uint8_t *sid, char *name, int32_t *name_size, char *domain, int32_t *domain_size, int32_t *use)
{
    uint32_t sub[2];
    memcpy(sub, sid + 8, sizeof(sub));
    struct group *admins = getgrgid(0);
    if (sid[1] != 2 || sid[7] != 5 || sub[0] != 32 || sub[1] != 544 || admins == NULL)
    {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    int32_t name_needed = (int32_t)strlen(admins->gr_name) + 1, domain_needed = (int32_t)strlen("BUILTIN") + 1;
    int fits = *name_size >= name_needed && *domain_size >= domain_needed;
    if (fits)
    {
        strcpy(name, admins->gr_name);
        strcpy(domain, "BUILTIN");
        *use = SID_TYPE_ALIAS;
    }
    *name_size = fits ? name_needed - 1 : name_needed;
    *domain_size = fits ? domain_needed - 1 : domain_needed;
    errno = fits ? 0 : ERROR_INSUFFICIENT_BUFFER;
    return fits;
}

typedef struct
{
    intptr_t process;
    intptr_t thread;
    int32_t process_id;
    int32_t thread_id;
} PROCESS_INFORMATION;

/* The token is that of WTSQueryUserToken: the session id + 1. The program runs detached, in a
 * session of its own, its output to /dev/null; PROCESS_INFORMATION gets its process id. */
int32_t CreateProcessAsUser(intptr_t token, const gunichar2 *application, const gunichar2 *command_line, void *process_attributes,
    void *thread_attributes, int32_t inherit_handles, int32_t flags, void *environment, const gunichar2 *directory,
    void *startup_info, PROCESS_INFORMATION *info)
{
    char *app = g_utf16_to_utf8(application, -1, NULL, NULL, NULL);
    char *line = g_utf16_to_utf8(command_line, -1, NULL, NULL, NULL);
    char *cwd = directory != NULL ? g_utf16_to_utf8(directory, -1, NULL, NULL, NULL) : NULL;
    char *lower = g_ascii_strdown(app, -1);
    char *script = g_strconcat(g_str_has_suffix(lower, ".exe") ? "exec mono " : "exec ", line, NULL);
    char *user = winstub_session_user((int)token - 1);
    struct passwd *account = user != NULL && geteuid() == 0 ? getpwnam(user) : NULL;
    uid_t uid = account != NULL ? account->pw_uid : geteuid();
    gid_t gid = account != NULL ? account->pw_gid : getegid();
    gid_t groups[64];
    int group_count = 64;
    if (account == NULL || getgrouplist(account->pw_name, gid, groups, &group_count) < 0)
        group_count = -1;
    int out[2];
    pid_t started = -1;
    if (pipe(out) == 0)
    {
        pid_t child = fork();
        if (child == 0)
        {
            setsid();
            pid_t program = fork();
            if (program == 0)
            {
                int null = open("/dev/null", O_RDWR);
                dup2(null, 0);
                dup2(null, 1);
                dup2(null, 2);
                if ((cwd == NULL || chdir(cwd) == 0) && (group_count < 0 || setgroups(group_count, groups) == 0)
                    && setgid(gid) == 0 && setuid(uid) == 0)
                    execl("/bin/sh", "sh", "-c", script, (char *)NULL);
                _exit(127);
            }
            write(out[1], &program, sizeof(program));
            _exit(0);
        }
        if (child > 0)
        {
            if (read(out[0], &started, sizeof(started)) != sizeof(started))
                started = -1;
            waitpid(child, NULL, 0);
        }
        close(out[0]);
        close(out[1]);
    }
    info->process = info->thread = started > 0 ? started : 0;
    info->process_id = info->thread_id = started > 0 ? started : 0;
    g_free(app);
    g_free(lower);
    g_free(line);
    g_free(cwd);
    g_free(script);
    g_free(user);
    errno = started > 0 ? 0 : ERROR_INVALID_PARAMETER;
    return started > 0;
}
