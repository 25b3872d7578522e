/* Stand-in for kernel32.dll: a move or delete "at reboot" (MoveFileEx with
 * MOVEFILE_DELAY_UNTIL_REBOOT) is recorded with the reboot requests (see winstub.h), as Windows
 * keeps it for the next start; any other move happens at once. */
#include "winstub.h"

#define MOVEFILE_DELAY_UNTIL_REBOOT 4

static uint32_t last_error = 0;

int32_t MoveFileEx(const char *existing, const char *target, int32_t flags)
{
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT)
    {
        if (target == NULL)
            winstub_record("MoveFileEx delete-at-reboot %s", existing);
        else
            winstub_record("MoveFileEx move-at-reboot %s %s", existing, target);
        last_error = 0;
        return 1;
    }
    last_error = rename(existing, target) == 0 ? 0 : errno;
    return last_error == 0;
}

uint32_t GetLastError(void)
{
    return last_error;
}

int32_t CloseHandle(intptr_t handle)
{
    return 1;
}
