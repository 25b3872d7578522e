/* Stand-in for msi.dll, the Windows Installer API. Package databases are read with libmsi (the
 * msitools library); the installed products are the files of the folder MSI_PRODUCT_DIR (else
 * "products" beside the bin folder), one per product named after its product code, of key=value
 * lines (InstalledProductName, VersionString, PackageName, UpgradeCode), as the msiexec
 * stand-in writes them. Handles are small numbers, as the Windows Installer gives them. */
#include "winstub.h"
#include <libmsi.h>

#define ERROR_OPEN_FAILED 110
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627

#define MAX_HANDLES 256
static GObject *handles[MAX_HANDLES];

static intptr_t new_handle(gpointer object)
{
    for (int i = 0; i < MAX_HANDLES && object != NULL; i++)
        if (handles[i] == NULL)
        {
            handles[i] = object;
            return i + 1;
        }
    return 0;
}

static gpointer get_handle(intptr_t handle)
{
    return handle > 0 && handle <= MAX_HANDLES ? handles[handle - 1] : NULL;
}

uint32_t MsiOpenDatabase(const char *path, intptr_t persist, intptr_t *database)
{
    LibmsiDatabase *db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    *database = new_handle(db);
    return *database != 0 ? ERROR_SUCCESS : ERROR_OPEN_FAILED;
}

uint32_t MsiDatabaseOpenView(intptr_t database, const char *query, intptr_t *view)
{
    LibmsiDatabase *db = get_handle(database);
    if (db == NULL)
        return ERROR_INVALID_HANDLE;
    *view = new_handle(libmsi_query_new(db, query, NULL));
    return *view != 0 ? ERROR_SUCCESS : ERROR_BAD_QUERY_SYNTAX;
}

intptr_t MsiCreateRecord(uint32_t count)
{
    return new_handle(libmsi_record_new(count));
}

uint32_t MsiRecordSetString(intptr_t record, uint32_t field, const gunichar2 *value)
{
    LibmsiRecord *rec = get_handle(record);
    char *text = g_utf16_to_utf8(value, -1, NULL, NULL, NULL);
    gboolean ok = rec != NULL && libmsi_record_set_string(rec, field, text);
    g_free(text);
    return ok ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

uint32_t MsiViewExecute(intptr_t view, intptr_t record)
{
    LibmsiQuery *query = get_handle(view);
    if (query == NULL)
        return ERROR_INVALID_HANDLE;
    return libmsi_query_execute(query, get_handle(record), NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

uint32_t MsiViewFetch(intptr_t view, intptr_t *record)
{
    LibmsiQuery *query = get_handle(view);
    if (query == NULL)
        return ERROR_INVALID_HANDLE;
    *record = new_handle(libmsi_query_fetch(query, NULL));
    return *record != 0 ? ERROR_SUCCESS : ERROR_NO_MORE_ITEMS;
}

/* The length of a field's text in characters. */
uint32_t MsiRecordDataSize(intptr_t record, uint32_t field)
{
    LibmsiRecord *rec = get_handle(record);
    if (rec == NULL || libmsi_record_is_null(rec, field))
        return 0;
    char *text = libmsi_record_get_string(rec, field);
    glong length = 0;
    g_free(g_utf8_to_utf16(text, -1, NULL, &length, NULL));
    g_free(text);
    return (uint32_t)length;
}

uint32_t MsiRecordGetString(intptr_t record, uint32_t field, gunichar2 *buffer, uint32_t *size)
{
    LibmsiRecord *rec = get_handle(record);
    if (rec == NULL)
        return ERROR_INVALID_HANDLE;
    char *text = libmsi_record_get_string(rec, field);
    uint32_t result = winstub_copy_utf16(text != NULL ? text : "", buffer, (int32_t *)size);
    g_free(text);
    return result;
}

uint32_t MsiCloseHandle(intptr_t handle)
{
    GObject *object = get_handle(handle);
    if (object == NULL)
        return ERROR_INVALID_HANDLE;
    handles[handle - 1] = NULL;
    g_object_unref(object);
    return ERROR_SUCCESS;
}

static gint compare_names(gconstpointer a, gconstpointer b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The product codes of the installed products, sorted, so that an index names one product. */
static GPtrArray *installed_products(void)
{
    GPtrArray *products = g_ptr_array_new_with_free_func(g_free);
    char *folder = winstub_path("MSI_PRODUCT_DIR", "products");
    GDir *dir = g_dir_open(folder, 0, NULL);
    const char *name;
    while (dir != NULL && (name = g_dir_read_name(dir)) != NULL)
        if (name[0] == '{' && !g_str_has_suffix(name, ".files"))
            g_ptr_array_add(products, g_strdup(name));
    if (dir != NULL)
        g_dir_close(dir);
    g_free(folder);
    g_ptr_array_sort(products, compare_names);
    return products;
}

uint32_t MsiEnumProducts(int32_t index, gunichar2 *buffer)
{
    if (index < 0)
        return ERROR_INVALID_PARAMETER;
    GPtrArray *products = installed_products();
    uint32_t result = ERROR_NO_MORE_ITEMS;
    if ((guint)index < products->len)
    {
        int32_t size = 39;
        result = winstub_copy_utf16(g_ptr_array_index(products, index), buffer, &size);
    }
    g_ptr_array_free(products, TRUE);
    return result;
}

uint32_t MsiGetProductInfo(const gunichar2 *product, const gunichar2 *property, gunichar2 *buffer, int32_t *size)
{
    char *code = g_utf16_to_utf8(product, -1, NULL, NULL, NULL);
    char *name = g_utf16_to_utf8(property, -1, NULL, NULL, NULL);
    char *folder = winstub_path("MSI_PRODUCT_DIR", "products");
    char *upper = g_ascii_strup(code, -1);
    char *file = g_build_filename(folder, upper, NULL);
    char *value = winstub_read_value(file, name);
    uint32_t result;
    if (!g_file_test(file, G_FILE_TEST_IS_REGULAR))
        result = ERROR_UNKNOWN_PRODUCT;
    else if (value == NULL)
        result = ERROR_UNKNOWN_PROPERTY;
    else
        result = winstub_copy_utf16(value, buffer, size);
    g_free(code);
    g_free(name);
    g_free(folder);
    g_free(upper);
    g_free(file);
    g_free(value);
    return result;
}
