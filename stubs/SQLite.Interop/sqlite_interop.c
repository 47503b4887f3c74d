/* Stand-in for the "_interop" / "interop_" entry points of System.Data.SQLite's native
   SQLite.Interop.dll (shipped for x64 only), built on Debian's libsqlite3.
   System.Data.SQLite.dll.config maps each hashed entry point here or to libsqlite3. */
#include <sqlite3.h>
#include <string.h>

static int largo(const char *s) { return s ? (int)strlen(s) : 0; }
static int largo16(const void *s)
{
    const unsigned short *p = s;
    int n = 0;
    if (!p) return 0;
    while (p[n]) n++;
    return n * 2;
}

static void last_rows_affected(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{
    sqlite3_result_int(ctx, sqlite3_changes(sqlite3_context_db_handle(ctx)));
}

/* charindex(needle, haystack[, start]): 1-based position of needle, 0 when absent. */
static void charindex(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{
    const char *aguja = (const char *)sqlite3_value_text(argv[0]);
    const char *pajar = (const char *)sqlite3_value_text(argv[1]);
    int inicio = argc > 2 ? sqlite3_value_int(argv[2]) : 1, pos = 1;
    const char *p, *hallado;
    if (!aguja || !pajar) { sqlite3_result_null(ctx); return; }
    if (inicio < 1) inicio = 1;
    for (p = pajar; *p && pos < inicio; pos++)
        do p++; while ((*p & 0xC0) == 0x80);
    hallado = strstr(p, aguja);
    if (!hallado) { sqlite3_result_int(ctx, 0); return; }
    for (; p < hallado; pos++)
        do p++; while ((*p & 0xC0) == 0x80);
    sqlite3_result_int(ctx, pos);
}

int sqlite3_open_interop(const char *archivo, const char *vfs, int flags, int extFuncs, sqlite3 **db)
{
    int rc = sqlite3_open_v2(archivo, db, flags & 0x7FFFFFF, vfs);
    if (rc == SQLITE_OK)
    {
        sqlite3_create_function(*db, "last_rows_affected", 0, SQLITE_UTF8, 0, last_rows_affected, 0, 0);
        sqlite3_create_function(*db, "charindex", 2, SQLITE_UTF8, 0, charindex, 0, 0);
        sqlite3_create_function(*db, "charindex", 3, SQLITE_UTF8, 0, charindex, 0, 0);
    }
    return rc;
}
int sqlite3_open16_interop(const char *archivo, const char *vfs, int flags, int extFuncs, sqlite3 **db)
{
    return sqlite3_open_interop(archivo, vfs, flags, extFuncs, db);
}
int sqlite3_close_interop(sqlite3 *db) { return sqlite3_close_v2(db); }
int sqlite3_finalize_interop(sqlite3_stmt *stmt) { return sqlite3_finalize(stmt); }
int sqlite3_reset_interop(sqlite3_stmt *stmt) { return sqlite3_reset(stmt); }
int sqlite3_changes_interop(sqlite3 *db) { return sqlite3_changes(db); }
int sqlite3_backup_finish_interop(sqlite3_backup *b) { return sqlite3_backup_finish(b); }
int sqlite3_blob_close_interop(sqlite3_blob *b) { return sqlite3_blob_close(b); }
int sqlite3_malloc_size_interop(void *p) { return (int)sqlite3_msize(p); }

int sqlite3_prepare_interop(sqlite3 *db, const char *sql, int n, sqlite3_stmt **stmt, const char **resto, int *nResto)
{
    int rc = sqlite3_prepare_v2(db, sql, n, stmt, resto);
    *nResto = n - (int)(*resto - sql);
    return rc;
}

const char *sqlite3_errmsg_interop(sqlite3 *db, int *len) { const char *s = sqlite3_errmsg(db); *len = largo(s); return s; }

#define TEXTO(nombre, llamada) \
    const char *nombre(sqlite3_stmt *stmt, int i, int *len) { const char *s = llamada(stmt, i); *len = largo(s); return s; }
#define TEXTO16(nombre, llamada) \
    const void *nombre(sqlite3_stmt *stmt, int i, int *len) { const void *s = llamada(stmt, i); *len = largo16(s); return s; }
TEXTO(sqlite3_bind_parameter_name_interop, sqlite3_bind_parameter_name)
TEXTO(sqlite3_column_database_name_interop, sqlite3_column_database_name)
TEXTO(sqlite3_column_decltype_interop, sqlite3_column_decltype)
TEXTO(sqlite3_column_name_interop, sqlite3_column_name)
TEXTO(sqlite3_column_origin_name_interop, sqlite3_column_origin_name)
TEXTO(sqlite3_column_table_name_interop, sqlite3_column_table_name)
TEXTO16(sqlite3_column_database_name16_interop, sqlite3_column_database_name16)
TEXTO16(sqlite3_column_decltype16_interop, sqlite3_column_decltype16)
TEXTO16(sqlite3_column_name16_interop, sqlite3_column_name16)
TEXTO16(sqlite3_column_origin_name16_interop, sqlite3_column_origin_name16)
TEXTO16(sqlite3_column_table_name16_interop, sqlite3_column_table_name16)

const unsigned char *sqlite3_column_text_interop(sqlite3_stmt *stmt, int i, int *len)
{
    const unsigned char *s = sqlite3_column_text(stmt, i); *len = sqlite3_column_bytes(stmt, i); return s;
}
const void *sqlite3_column_text16_interop(sqlite3_stmt *stmt, int i, int *len)
{
    const void *s = sqlite3_column_text16(stmt, i); *len = sqlite3_column_bytes16(stmt, i); return s;
}
const unsigned char *sqlite3_value_text_interop(sqlite3_value *v, int *len)
{
    const unsigned char *s = sqlite3_value_text(v); *len = sqlite3_value_bytes(v); return s;
}
const void *sqlite3_value_text16_interop(sqlite3_value *v, int *len)
{
    const void *s = sqlite3_value_text16(v); *len = sqlite3_value_bytes16(v); return s;
}

int sqlite3_table_column_metadata_interop(sqlite3 *db, const char *base, const char *tabla, const char *columna,
    const char **tipo, const char **coleccion, int *noNulo, int *clave, int *autoInc, int *lenTipo, int *lenColeccion)
{
    int rc = sqlite3_table_column_metadata(db, base, tabla, columna, tipo, coleccion, noNulo, clave, autoInc);
    *lenTipo = rc == SQLITE_OK ? largo(*tipo) : 0;
    *lenColeccion = rc == SQLITE_OK ? largo(*coleccion) : 0;
    return rc;
}

int sqlite3_create_function_interop(sqlite3 *db, const char *nombre, int nArgs, int tipo, void *usuario,
    void (*func)(sqlite3_context *, int, sqlite3_value **), void (*paso)(sqlite3_context *, int, sqlite3_value **),
    void (*final)(sqlite3_context *), int necesitaColeccion)
{
    return sqlite3_create_function(db, nombre, nArgs, tipo, usuario, func, paso, final);
}

const char *interop_libversion(void) { return sqlite3_libversion(); }
const char *interop_sourceid(void) { return sqlite3_sourceid(); }
int interop_compileoption_used(const char *opcion) { return sqlite3_compileoption_used(opcion); }
const char *interop_compileoption_get(int n) { return sqlite3_compileoption_get(n); }

/* Index and cursor internals the provider does not reach here. */
const char *sqlite3_context_collseq_interop(sqlite3_context *ctx, int *tipo, int *enc, int *len) { *tipo = *enc = *len = 0; return 0; }
int sqlite3_context_collcompare_interop(sqlite3_context *ctx, const char *a, int la, const char *b, int lb) { return 0; }
int sqlite3_cursor_rowid_interop(sqlite3_stmt *stmt, int cursor, sqlite3_int64 *rowid) { return SQLITE_ERROR; }
int sqlite3_index_column_info_interop(sqlite3 *db, const char *cat, const char *indice, const char *columna,
    int *orden, int *onError, const char **coleccion, int *len) { return SQLITE_ERROR; }
int sqlite3_table_cursor_interop(sqlite3_stmt *stmt, int db, int pagina) { return -1; }
