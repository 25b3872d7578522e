/* Stand-in for wtsapi32.dll, the terminal services API. The user sessions of this machine are
 * the files of the folder WTS_SESSION_DIR (else "sessions" beside the bin folder), each named
 * after its session id and holding the line User=<name>; every listed session is active. */
#include "winstub.h"
#include <stdlib.h>

#define WTS_ACTIVE 0
#define ERROR_NO_TOKEN 1008

typedef struct
{
    int32_t session_id;
    char *station_name;
    int32_t state;
} WTS_SESSION_INFO;

/* The user of a session, or NULL when there is no such session. */
char *winstub_session_user(int session)
{
    char *folder = winstub_path("WTS_SESSION_DIR", "sessions");
    char *name = g_strdup_printf("%d", session);
    char *file = g_build_filename(folder, name, NULL);
    char *user = g_file_test(file, G_FILE_TEST_IS_REGULAR) ? winstub_read_value(file, "User") : NULL;
    if (user == NULL && g_file_test(file, G_FILE_TEST_IS_REGULAR))
        user = g_strdup("");
    g_free(folder);
    g_free(name);
    g_free(file);
    return user;
}

/* One block that WTSFreeMemory frees: the entries, then the station names ("Session<id>"). */
int32_t WTSEnumerateSessions(intptr_t server, int32_t reserved, int32_t version, WTS_SESSION_INFO **sessions, int32_t *count)
{
    char *folder = winstub_path("WTS_SESSION_DIR", "sessions");
    GDir *dir = g_dir_open(folder, 0, NULL);
    GArray *ids = g_array_new(FALSE, FALSE, sizeof(int32_t));
    const char *name;
    while (dir != NULL && (name = g_dir_read_name(dir)) != NULL)
    {
        char *end;
        int32_t id = (int32_t)strtol(name, &end, 10);
        if (*name != '\0' && *end == '\0')
            g_array_append_val(ids, id);
    }
    if (dir != NULL)
        g_dir_close(dir);
    WTS_SESSION_INFO *info = malloc(ids->len * (sizeof(WTS_SESSION_INFO) + 24) + 1);
    char *names = (char *)(info + ids->len);
    for (guint i = 0; i < ids->len; i++)
    {
        info[i].session_id = g_array_index(ids, int32_t, i);
        info[i].station_name = names + 24 * i;
        snprintf(info[i].station_name, 24, "Session%d", info[i].session_id);
        info[i].state = WTS_ACTIVE;
    }
    *sessions = info;
    *count = (int32_t)ids->len;
    g_array_free(ids, TRUE);
    g_free(folder);
    errno = 0;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

/* The token of a session's user: the session id + 1, so that it is never 0. */
int32_t WTSQueryUserToken(int32_t session, intptr_t *token)
{
    char *user = winstub_session_user(session);
    *token = user != NULL ? session + 1 : 0;
    errno = user != NULL ? 0 : ERROR_NO_TOKEN;
    g_free(user);
    return *token != 0;
}
