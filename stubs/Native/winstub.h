/* Helpers shared by the C stand-ins of the Windows DLLs: where the stand-in keeps the state of
 * the host it stands in for, key=value files, and the record of reboot requests. */
#ifndef WINSTUB_H
#define WINSTUB_H

#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <glib.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

/* The file or folder the environment variable SETTING names, else NAME beside the bin folder
 * that holds this library. */
static inline char *winstub_path(const char *setting, const char *name)
{
    const char *value = getenv(setting);
    if (value != NULL && *value != '\0')
        return g_strdup(value);
    Dl_info info;
    dladdr((void *)winstub_path, &info);
    char *bin = g_path_get_dirname(info.dli_fname);
    char *prefix = g_path_get_dirname(bin);
    char *path = g_build_filename(prefix, name, NULL);
    g_free(bin);
    g_free(prefix);
    return path;
}

/* The value of KEY in a file of key=value lines, or NULL. */
static inline char *winstub_read_value(const char *file, const char *key)
{
    char *text = NULL, *value = NULL;
    if (!g_file_get_contents(file, &text, NULL, NULL))
        return NULL;
    char **lines = g_strsplit(text, "\n", -1);
    size_t keylen = strlen(key);
    for (char **line = lines; *line != NULL && value == NULL; line++)
        if (strncmp(*line, key, keylen) == 0 && (*line)[keylen] == '=')
            value = g_strstrip(g_strdup(*line + keylen + 1));
    g_strfreev(lines);
    g_free(text);
    return value;
}

/* Appends a line to the record of reboot and shutdown requests (REBOOT_RECORD, else
 * reboot-requests.log beside the bin folder), which are recorded and never carried out. */
static inline void winstub_record(const char *format, ...)
{
    char *path = winstub_path("REBOOT_RECORD", "reboot-requests.log");
    FILE *record = fopen(path, "a");
    if (record != NULL)
    {
        va_list args;
        va_start(args, format);
        vfprintf(record, format, args);
        va_end(args);
        fputc('\n', record);
        fclose(record);
    }
    g_free(path);
}

/* Copies UTF-8 TEXT into a UTF-16 buffer of *SIZE characters: ERROR_MORE_DATA when it does not
 * fit; *SIZE becomes the length without the terminating null. */
static inline uint32_t winstub_copy_utf16(const char *text, gunichar2 *buffer, int32_t *size)
{
    glong length = 0;
    gunichar2 *wide = g_utf8_to_utf16(text, -1, NULL, &length, NULL);
    uint32_t result = ERROR_SUCCESS;
    if (buffer == NULL)
        result = ERROR_SUCCESS;
    else if (*size <= length)
        result = ERROR_MORE_DATA;
    else
        memcpy(buffer, wide, (length + 1) * sizeof(gunichar2));
    *size = (int32_t)length;
    g_free(wide);
    return result;
}

#endif
