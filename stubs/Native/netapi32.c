/* Stand-in for netapi32.dll: the local groups of a user are the user's Unix groups. */
#include "winstub.h"
#include <grp.h>
#include <pwd.h>
#include <stdlib.h>

#define NERR_USER_NOT_FOUND 2221

/* Level 0: an array of LOCALGROUP_USERS_INFO_0 (a pointer to the UTF-16 group name) followed
 * by the names, in one block that NetApiBufferFree frees. The user may be given as
 * DOMAIN\user. */
int32_t NetUserGetLocalGroups(const gunichar2 *server, const gunichar2 *username, int32_t level, int32_t flags,
    void **buffer, int32_t max_length, uint32_t *read, uint32_t *total)
{
    char *full = g_utf16_to_utf8(username, -1, NULL, NULL, NULL);
    const char *name = strrchr(full, '\\') != NULL ? strrchr(full, '\\') + 1 : full;
    struct passwd *account = getpwnam(name);
    gid_t groups[256];
    int count = 256;
    if (account == NULL || getgrouplist(name, account->pw_gid, groups, &count) < 0)
    {
        g_free(full);
        return NERR_USER_NOT_FOUND;
    }
    gunichar2 *names[256];
    glong lengths[256];
    size_t size = count * sizeof(gunichar2 *);
    for (int i = 0; i < count; i++)
    {
        struct group *group = getgrgid(groups[i]);
        char *number = g_strdup_printf("%u", (unsigned)groups[i]);
        names[i] = g_utf8_to_utf16(group != NULL ? group->gr_name : number, -1, NULL, &lengths[i], NULL);
        size += (lengths[i] + 1) * sizeof(gunichar2);
        g_free(number);
    }
    gunichar2 **entries = malloc(size);
    gunichar2 *text = (gunichar2 *)(entries + count);
    for (int i = 0; i < count; i++)
    {
        entries[i] = text;
        memcpy(text, names[i], (lengths[i] + 1) * sizeof(gunichar2));
        text += lengths[i] + 1;
        g_free(names[i]);
    }
    *buffer = entries;
    *read = *total = (uint32_t)count;
    g_free(full);
    return 0;
}

int32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
