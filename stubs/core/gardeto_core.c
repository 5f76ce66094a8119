/* Replacement for the add-in's native core, gardeto.core.dll, which cannot be had here: the entry
 * points the C# calls, over DuckDB's C API and libmariadb.
 * Strings are UTF-8 and malloc'd; tables are row-major char*[rows*cols], header row first, SQL NULL
 * as a null pointer. Values are bound as parameters, identifiers quoted per engine. */
#define _GNU_SOURCE
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>
#include <mysql.h>
#include "duckdb_api.h"

#define EXPORT __attribute__((visibility("default")))

typedef struct { int Code; int Success; char *Message; char *Data; void *HandlerPtr; } ApiResult;
typedef struct { char *Name; long long RowCount; int ColCount; int pad; } TableInfoExport;
typedef struct { int TableCount; int pad; long long FileSizeBytes; TableInfoExport *Tables; } DatabaseMetaDataExport;
typedef void (*progress_cb)(double percentage);

typedef struct Db {
    char *key, *name;
    int mysql;
    duckdb_database ddb;
    duckdb_connection con;
    MYSQL *my;
    struct Db *next;
} Db;

typedef struct { char **cells; int n, cap, cols; } Table;

static Db *g_dbs;
static int g_memory_count;
static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static char g_log_path[4096];

/* ------------------------------------------------------------------ helpers */

static char *fmt(const char *f, ...)
{
    char *out = NULL;
    va_list ap;
    va_start(ap, f);
    if (vasprintf(&out, f, ap) < 0) out = NULL;
    va_end(ap);
    return out;
}

static char *dupstr(const char *s) { return s ? strdup(s) : NULL; }

static void log_line(const char *level, const char *msg)
{
    if (!g_log_path[0]) return;
    FILE *fp = fopen(g_log_path, "a");
    if (!fp) return;
    fprintf(fp, "[%s] core: %s\n", level, msg ? msg : "");
    fclose(fp);
}

static void table_push(Table *t, char *owned)
{
    if (t->n == t->cap) {
        t->cap = t->cap ? t->cap * 2 : 64;
        t->cells = realloc(t->cells, sizeof(char *) * t->cap);
    }
    t->cells[t->n++] = owned;
}

static void table_clear(Table *t)
{
    for (int i = 0; i < t->n; i++) free(t->cells[i]);
    free(t->cells);
    memset(t, 0, sizeof *t);
}

static int table_rows(const Table *t) { return t->cols ? t->n / t->cols : 0; }

static char *trim_dup(const char *s, size_t len)
{
    while (len && isspace((unsigned char)*s)) { s++; len--; }
    while (len && isspace((unsigned char)s[len - 1])) len--;
    return strndup(s, len);
}

/* Pipe-separated spec into trimmed, non-empty parts. */
static int split_pipe(const char *spec, char ***out)
{
    int n = 0;
    *out = NULL;
    if (!spec) return 0;
    const char *p = spec;
    for (;;) {
        const char *bar = strchr(p, '|');
        size_t len = bar ? (size_t)(bar - p) : strlen(p);
        char *part = trim_dup(p, len);
        if (*part) { *out = realloc(*out, sizeof(char *) * (n + 1)); (*out)[n++] = part; }
        else free(part);
        if (!bar) break;
        p = bar + 1;
    }
    return n;
}

static void free_parts(char **parts, int n)
{
    for (int i = 0; i < n; i++) free(parts[i]);
    free(parts);
}

/* "x" for DuckDB, `x` for MySQL, the quote doubled inside. */
static char *quote_ident(const Db *db, const char *name)
{
    char q = db->mysql ? '`' : '"';
    size_t len = strlen(name);
    char *out = malloc(len * 2 + 3), *o = out;
    *o++ = q;
    for (const char *s = name; *s; s++) { if (*s == q) *o++ = q; *o++ = *s; }
    *o++ = q;
    *o = 0;
    return out;
}

static const char *text_type(const Db *db) { return db->mysql ? "CHAR" : "VARCHAR"; }

/* ------------------------------------------------------------------ engines */

static int duck_exec(Db *db, const char *sql, int np, const char **params, Table *out, char **err)
{
    duckdb_result res;
    duckdb_state st;
    if (np == 0) {
        st = duckdb_query(db->con, sql, &res);
    } else {
        duckdb_prepared_statement ps;
        if (duckdb_prepare(db->con, sql, &ps) == DuckDBError) {
            *err = dupstr(duckdb_prepare_error(ps));
            duckdb_destroy_prepare(&ps);
            return 1;
        }
        for (int i = 0; i < np; i++) {
            duckdb_state b = params[i] ? duckdb_bind_varchar(ps, i + 1, params[i]) : duckdb_bind_null(ps, i + 1);
            if (b == DuckDBError) {
                *err = fmt("cannot use the value '%s' here", params[i]);
                duckdb_destroy_prepare(&ps);
                return 1;
            }
        }
        st = duckdb_execute_prepared(ps, &res);
        duckdb_destroy_prepare(&ps);
    }
    if (st == DuckDBError) {
        *err = dupstr(duckdb_result_error(&res));
        duckdb_destroy_result(&res);
        return 1;
    }
    if (out) {
        idx_t cols = duckdb_column_count(&res), rows = duckdb_row_count(&res);
        out->cols = (int)cols;
        for (idx_t c = 0; c < cols; c++) table_push(out, dupstr(duckdb_column_name(&res, c)));
        for (idx_t r = 0; r < rows; r++)
            for (idx_t c = 0; c < cols; c++) {
                if (duckdb_value_is_null(&res, c, r)) { table_push(out, NULL); continue; }
                char *v = duckdb_value_varchar(&res, c, r);
                table_push(out, dupstr(v ? v : ""));
                if (v) duckdb_free(v);
            }
    }
    duckdb_destroy_result(&res);
    return 0;
}

static int my_exec_text(Db *db, const char *sql, Table *out, char **err)
{
    if (mysql_real_query(db->my, sql, strlen(sql))) { *err = dupstr(mysql_error(db->my)); return 1; }
    int status;
    do {
        MYSQL_RES *res = mysql_store_result(db->my);
        if (res) {
            if (out) {
                table_clear(out);
                unsigned n = mysql_num_fields(res);
                MYSQL_FIELD *f = mysql_fetch_fields(res);
                out->cols = (int)n;
                for (unsigned c = 0; c < n; c++) table_push(out, dupstr(f[c].name));
                MYSQL_ROW row;
                while ((row = mysql_fetch_row(res))) {
                    unsigned long *len = mysql_fetch_lengths(res);
                    for (unsigned c = 0; c < n; c++) table_push(out, row[c] ? strndup(row[c], len[c]) : NULL);
                }
            }
            mysql_free_result(res);
        } else if (mysql_field_count(db->my) != 0) {
            *err = dupstr(mysql_error(db->my));
            return 1;
        }
        status = mysql_next_result(db->my);
        if (status > 0) { *err = dupstr(mysql_error(db->my)); return 1; }
    } while (status == 0);
    return 0;
}

#define MY_BUF 256

static int my_exec_params(Db *db, const char *sql, int np, const char **params, Table *out, char **err)
{
    int rc = 1;
    MYSQL_STMT *st = mysql_stmt_init(db->my);
    MYSQL_BIND *pb = calloc(np, sizeof *pb);
    unsigned long *plen = calloc(np, sizeof *plen);
    if (mysql_stmt_prepare(st, sql, strlen(sql))) goto done;
    for (int i = 0; i < np; i++) {
        pb[i].buffer_type = params[i] ? MYSQL_TYPE_STRING : MYSQL_TYPE_NULL;
        pb[i].buffer = (void *)params[i];
        plen[i] = params[i] ? strlen(params[i]) : 0;
        pb[i].buffer_length = plen[i];
        pb[i].length = &plen[i];
    }
    if (mysql_stmt_bind_param(st, pb) || mysql_stmt_execute(st)) goto done;
    MYSQL_RES *meta = mysql_stmt_result_metadata(st);
    if (meta && out) {
        unsigned n = mysql_num_fields(meta);
        MYSQL_FIELD *f = mysql_fetch_fields(meta);
        out->cols = (int)n;
        for (unsigned c = 0; c < n; c++) table_push(out, dupstr(f[c].name));
        MYSQL_BIND *rb = calloc(n, sizeof *rb);
        unsigned long *lens = calloc(n, sizeof *lens);
        my_bool *nulls = calloc(n, sizeof *nulls), *errs = calloc(n, sizeof *errs);
        char *bufs = calloc(n, MY_BUF);
        for (unsigned c = 0; c < n; c++) {
            rb[c].buffer_type = MYSQL_TYPE_STRING;
            rb[c].buffer = bufs + c * MY_BUF;
            rb[c].buffer_length = MY_BUF;
            rb[c].length = &lens[c];
            rb[c].is_null = &nulls[c];
            rb[c].error = &errs[c];
        }
        int frc = mysql_stmt_bind_result(st, rb) || mysql_stmt_store_result(st);
        while (!frc && ((frc = mysql_stmt_fetch(st)) == 0 || frc == MYSQL_DATA_TRUNCATED)) {
            frc = 0;
            for (unsigned c = 0; c < n; c++) {
                if (nulls[c]) { table_push(out, NULL); continue; }
                if (lens[c] <= MY_BUF) { table_push(out, strndup(bufs + c * MY_BUF, lens[c])); continue; }
                char *big = calloc(1, lens[c] + 1);
                MYSQL_BIND b;
                memset(&b, 0, sizeof b);
                b.buffer_type = MYSQL_TYPE_STRING;
                b.buffer = big;
                b.buffer_length = lens[c] + 1;
                mysql_stmt_fetch_column(st, &b, c, 0);
                table_push(out, big);
            }
        }
        free(rb); free(lens); free(nulls); free(errs); free(bufs);
        mysql_free_result(meta);
        if (frc == 1) goto done;
    } else if (meta) {
        mysql_free_result(meta);
    }
    rc = 0;
done:
    if (rc) *err = dupstr(mysql_stmt_error(st));
    mysql_stmt_close(st);
    free(pb);
    free(plen);
    return rc;
}

/* Runs sql (several statements when it has no parameters); out gets the last result. */
static int db_exec(Db *db, const char *sql, int np, const char **params, Table *out, char **err)
{
    *err = NULL;
    int rc = db->mysql ? (np ? my_exec_params(db, sql, np, params, out, err) : my_exec_text(db, sql, out, err))
                       : duck_exec(db, sql, np, params, out, err);
    if (rc) {
        if (!*err) *err = strdup("query failed");
        char *line = fmt("%s -- SQL: %s", *err, sql);
        log_line("ERROR", line);
        free(line);
    }
    return rc;
}

/* ------------------------------------------------------------------ registry */

static Db *find_ref(const char *ref)
{
    if (!ref) return NULL;
    if (strncasecmp(ref, "db://", 5) == 0) ref += 5;
    for (Db *d = g_dbs; d; d = d->next)
        if (strcmp(d->name, ref) == 0) return d;
    return NULL;
}

static Db *find_handle(void *h)
{
    for (Db *d = g_dbs; d; d = d->next)
        if (d == h) return d;
    return NULL;
}

static void close_db(Db *d)
{
    if (d->mysql) { if (d->my) mysql_close(d->my); }
    else { duckdb_disconnect(&d->con); duckdb_close(&d->ddb); }
    free(d->key);
    free(d->name);
    free(d);
}

static char *open_duckdb(Db *db, const char *path, int threads)
{
    duckdb_config cfg;
    char *oerr = NULL, buf[32];
    duckdb_create_config(&cfg);
    if (threads > 0) { snprintf(buf, sizeof buf, "%d", threads); duckdb_set_config(cfg, "threads", buf); }
    duckdb_state st = duckdb_open_ext(strcmp(path, ":memory:") == 0 ? NULL : path, &db->ddb, cfg, &oerr);
    duckdb_destroy_config(&cfg);
    if (st == DuckDBError) {
        char *msg = fmt("Cannot open DuckDB database '%s': %s", path, oerr ? oerr : "unknown error");
        if (oerr) duckdb_free(oerr);
        return msg;
    }
    if (duckdb_connect(db->ddb, &db->con) == DuckDBError) { duckdb_close(&db->ddb); return fmt("Cannot connect to '%s'", path); }
    if (strcmp(path, ":memory:") == 0) {
        db->name = fmt("memory-%d", ++g_memory_count);
    } else {
        const char *base = strrchr(path, '/');
        const char *bs = strrchr(path, '\\');
        if (bs && (!base || bs > base)) base = bs;
        base = base ? base + 1 : path;
        const char *dot = strrchr(base, '.');
        db->name = strndup(base, dot && dot != base ? (size_t)(dot - base) : strlen(base));
    }
    return NULL;
}

/* user:password@host:port/database; the database is created when missing. */
static char *open_mysql(Db *db, const char *conn)
{
    const char *slash = strrchr(conn, '/');
    if (!slash || !slash[1]) return fmt("MySQL connection string needs a database: user:password@host:port/db");
    char *head = strndup(conn, slash - conn), *dbname = strdup(slash + 1);
    char *at = strrchr(head, '@'), *err = NULL;
    if (!at) { err = fmt("MySQL connection string must be user:password@host:port/db"); goto out; }
    *at = 0;
    char *user = head, *host = at + 1, *pass = "";
    char *colon = strchr(user, ':');
    if (colon) { *colon = 0; pass = colon + 1; }
    unsigned port = 3306;
    char *pc = strchr(host, ':');
    if (pc) { *pc = 0; port = (unsigned)atoi(pc + 1); }
    db->my = mysql_init(NULL);
    if (!mysql_real_connect(db->my, host, user, pass, NULL, port, NULL, CLIENT_MULTI_STATEMENTS)) {
        err = fmt("Cannot connect to MySQL at %s:%u: %s", host, port, mysql_error(db->my));
        mysql_close(db->my);
        db->my = NULL;
        goto out;
    }
    mysql_set_character_set(db->my, "utf8mb4");
    db->mysql = 1;
    char *q = quote_ident(db, dbname), *sql = fmt("CREATE DATABASE IF NOT EXISTS %s", q), *e = NULL;
    if (db_exec(db, sql, 0, NULL, NULL, &e) || mysql_select_db(db->my, dbname)) {
        err = fmt("Cannot use MySQL database '%s': %s", dbname, e ? e : mysql_error(db->my));
        mysql_close(db->my);
        db->my = NULL;
    }
    free(e); free(q); free(sql);
    db->name = strdup(dbname);
out:
    free(head);
    free(dbname);
    return err;
}

EXPORT ApiResult *create_database_connection_api(const char *type, const char *path, int threads)
{
    ApiResult *r = calloc(1, sizeof *r);
    pthread_mutex_lock(&g_lock);
    int mysql = type && strcasecmp(type, "mysql") == 0;
    Db *db = NULL;
    char *err = NULL;
    if (!type || !path || !*path) err = fmt("Database type and location are required");
    else if (!mysql && strcasecmp(type, "duckdb") != 0) err = fmt("Unsupported database type: %s", type);
    if (!err && strcmp(path, ":memory:") != 0)
        for (Db *d = g_dbs; d; d = d->next)
            if (d->mysql == mysql && strcmp(d->key, path) == 0) { db = d; break; }
    if (!err && !db) {
        db = calloc(1, sizeof *db);
        err = mysql ? open_mysql(db, path) : open_duckdb(db, path, threads);
        if (err) { free(db->name); free(db); db = NULL; }
        else { db->key = strdup(path); db->next = g_dbs; g_dbs = db; }
    }
    if (err) {
        r->Code = 1;
        r->Message = err;
        log_line("ERROR", err);
    } else {
        r->Success = 1;
        r->Message = strdup("Connected");
        r->Data = fmt("db://%s", db->name);
        r->HandlerPtr = db;
    }
    pthread_mutex_unlock(&g_lock);
    return r;
}

EXPORT void free_api_result(ApiResult *r)
{
    if (!r) return;
    free(r->Message);
    free(r->Data);
    free(r);
}

EXPORT void free_string(char *s) { free(s); }

EXPORT void free_table(char **values, int rows, int cols)
{
    if (!values) return;
    for (int i = 0; i < rows * cols; i++) free(values[i]);
    free(values);
}

EXPORT void shutdown_all_databases(void)
{
    pthread_mutex_lock(&g_lock);
    while (g_dbs) { Db *d = g_dbs; g_dbs = d->next; close_db(d); }
    pthread_mutex_unlock(&g_lock);
}

EXPORT void set_log_file_path(const char *path)
{
    snprintf(g_log_path, sizeof g_log_path, "%s", path ? path : "");
}

EXPORT int get_logical_cpu_count(void) { return (int)sysconf(_SC_NPROCESSORS_ONLN); }

/* ------------------------------------------------------------------ SQL entry points */

static int hand_out(Table *t, char ***values, int *rows, int *cols)
{
    if (t->cols == 0) { table_clear(t); return 0; }
    *values = t->cells;
    *rows = table_rows(t);
    *cols = t->cols;
    return 0;
}

EXPORT int create_table_sql_api(void *handle, const char *sql, char **err)
{
    pthread_mutex_lock(&g_lock);
    Db *db = find_handle(handle);
    int rc = db ? db_exec(db, sql, 0, NULL, NULL, err) : (*err = strdup("invalid database handle"), 1);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

EXPORT int get_table_data_api(void *handle, const char *sql, char ***values, int *rows, int *cols, char **err)
{
    *values = NULL; *rows = *cols = 0; *err = NULL;
    Table t = {0};
    pthread_mutex_lock(&g_lock);
    Db *db = find_handle(handle);
    int rc = db ? db_exec(db, sql, 0, NULL, &t, err) : (*err = strdup("invalid database handle"), 1);
    if (rc == 0) hand_out(&t, values, rows, cols); else table_clear(&t);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

EXPORT int execute_sql_query_api(const char *ref, const char *sql, char ***values, int *rows, int *cols,
                                 const char *output_table, char **err)
{
    *values = NULL; *rows = *cols = 0; *err = NULL;
    Table t = {0};
    int rc = 1;
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    if (!db) { *err = fmt("unknown database reference '%s'", ref ? ref : ""); goto out; }
    if (output_table && *output_table) {
        char *q = quote_ident(db, output_table), *s;
        if (db->mysql) {
            s = fmt("DROP TABLE IF EXISTS %s; CREATE TABLE %s AS %s", q, q, sql);
        } else {
            s = fmt("CREATE OR REPLACE TABLE %s AS %s", q, sql);
        }
        rc = db_exec(db, s, 0, NULL, NULL, err);
        free(q); free(s);
        goto out;
    }
    rc = db_exec(db, sql, 0, NULL, &t, err);
    if (rc == 0) hand_out(&t, values, rows, cols); else table_clear(&t);
out:
    pthread_mutex_unlock(&g_lock);
    return rc;
}

static char *read_file(const char *path)
{
    FILE *fp = fopen(path, "rb");
    if (!fp) return NULL;
    fseek(fp, 0, SEEK_END);
    long len = ftell(fp);
    fseek(fp, 0, SEEK_SET);
    char *buf = malloc(len + 1);
    buf[fread(buf, 1, len, fp)] = 0;
    fclose(fp);
    return buf;
}

EXPORT char *run_sql_from_file_api(const char *ref, const char *path)
{
    char *err = NULL, *msg;
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    char *sql = db && path ? read_file(path) : NULL;
    if (!db) msg = fmt("Error: unknown database reference '%s'", ref ? ref : "");
    else if (!sql) msg = fmt("Error: cannot read '%s'", path ? path : "");
    else if (db_exec(db, sql, 0, NULL, NULL, &err)) msg = fmt("Error: %s", err);
    else msg = strdup("OK");
    free(sql);
    free(err);
    pthread_mutex_unlock(&g_lock);
    return msg;
}

/* ------------------------------------------------------------------ loading */

/* Creates table (text columns named by header[0..cols)) and inserts rows of cells, in batches. */
static int insert_text_table(Db *db, const char *table, char **header, int cols, char **cells, int rows,
                             progress_cb cb, char **err)
{
    char *q = quote_ident(db, table), *sql = fmt("DROP TABLE IF EXISTS %s", q);
    int rc = db_exec(db, sql, 0, NULL, NULL, err);
    free(sql);
    if (rc) { free(q); return rc; }

    size_t cap = 64 + strlen(q);
    char *create = malloc(cap);
    snprintf(create, cap, "CREATE TABLE %s (", q);
    for (int c = 0; c < cols; c++) {
        const char *h = header[c] && *header[c] ? header[c] : NULL;
        char *name = h ? strdup(h) : fmt("column%d", c + 1);
        for (int p = 0; p < c; p++)   /* a repeated header gets a suffix */
            if (header[p] && strcasecmp(header[p], name) == 0) { char *n2 = fmt("%s_%d", name, c + 1); free(name); name = n2; break; }
        char *qc = quote_ident(db, name);
        cap += strlen(qc) + 16;
        create = realloc(create, cap);
        strcat(create, c ? ", " : "");
        strcat(create, qc);
        strcat(create, db->mysql ? " TEXT" : " VARCHAR");
        free(qc); free(name);
    }
    strcat(create, ")");
    rc = db_exec(db, create, 0, NULL, NULL, err);
    free(create);
    if (rc || rows == 0 || cols == 0) { free(q); return rc; }

    int batch = 60000 / cols;
    if (batch > 500) batch = 500;
    if (batch < 1) batch = 1;
    char *terr = NULL;
    db_exec(db, db->mysql ? "START TRANSACTION" : "BEGIN TRANSACTION", 0, NULL, NULL, &terr);
    free(terr);
    for (int start = 0; start < rows && !rc; start += batch) {
        int n = rows - start < batch ? rows - start : batch;
        size_t len = strlen(q) + 32 + (size_t)n * (cols * 2 + 4);
        char *ins = malloc(len), *o = ins;
        o += sprintf(o, "INSERT INTO %s VALUES ", q);
        for (int r = 0; r < n; r++) {
            *o++ = r ? ',' : ' ';
            *o++ = '(';
            for (int c = 0; c < cols; c++) { if (c) *o++ = ','; *o++ = '?'; }
            *o++ = ')';
        }
        *o = 0;
        rc = db_exec(db, ins, n * cols, (const char **)cells + (size_t)start * cols, NULL, err);
        free(ins);
        if (cb) cb(100.0 * (start + n) / rows);
    }
    db_exec(db, rc ? "ROLLBACK" : "COMMIT", 0, NULL, NULL, &terr);
    free(terr);
    free(q);
    return rc;
}

static char *load_delimited(const char *ref, const char *table, const char *path, progress_cb cb)
{
    char *err = NULL, *msg = NULL;
    struct stat sb;
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    if (!db) { msg = fmt("Error: unknown database reference '%s'", ref ? ref : ""); goto out; }
    if (!table || !*table) { msg = fmt("Error: table name is empty"); goto out; }
    if (!path || stat(path, &sb) != 0) { msg = fmt("Error: file not found: %s", path ? path : ""); goto out; }
    if (cb) cb(0);
    const char *read = "SELECT * FROM read_csv(?, header = true, all_varchar = true)";
    if (!db->mysql) {
        char *q = quote_ident(db, table), *sql = fmt("CREATE OR REPLACE TABLE %s AS %s", q, read), *cnt = fmt("SELECT COUNT(*) FROM %s", q);
        Table t = {0};
        if (db_exec(db, sql, 1, &path, NULL, &err) == 0 && db_exec(db, cnt, 0, NULL, &t, &err) == 0)
            msg = fmt("Loaded %s rows into %s", t.n > 1 ? t.cells[1] : "0", table);
        table_clear(&t);
        free(q); free(sql); free(cnt);
    } else {
        /* MySQL: DuckDB's reader parses the file, the rows go over as text. */
        Db tmp = {0};
        Table t = {0};
        char *oe = open_duckdb(&tmp, ":memory:", 0);
        g_memory_count--;
        if (oe) { err = oe; goto fail; }
        if (db_exec(&tmp, read, 1, &path, &t, &err) == 0 &&
            insert_text_table(db, table, t.cells, t.cols, t.cells + t.cols, table_rows(&t) - 1, cb, &err) == 0)
            msg = fmt("Loaded %d rows into %s", table_rows(&t) - 1, table);
        table_clear(&t);
        free(tmp.name);
        duckdb_disconnect(&tmp.con);
        duckdb_close(&tmp.ddb);
    }
fail:
    if (!msg) msg = fmt("Error: %s", err ? err : "load failed");
    else if (cb) cb(100);
out:
    free(err);
    pthread_mutex_unlock(&g_lock);
    return msg;
}

EXPORT char *load_csv_data(const char *ref, const char *table, const char *path) { return load_delimited(ref, table, path, NULL); }
EXPORT char *load_txt_data(const char *ref, const char *table, const char *path) { return load_delimited(ref, table, path, NULL); }
EXPORT char *load_csv_data_with_progress(const char *ref, const char *table, const char *path, progress_cb cb) { return load_delimited(ref, table, path, cb); }
EXPORT char *load_txt_data_with_progress(const char *ref, const char *table, const char *path, progress_cb cb) { return load_delimited(ref, table, path, cb); }

/* data is row-major rows x cols; row 0 holds the headers. */
EXPORT char *load_excel_selection(const char *ref, const char *table, char **data, int rows, int cols)
{
    char *err = NULL, *msg;
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    if (!db) msg = fmt("Error: unknown database reference '%s'", ref ? ref : "");
    else if (!table || !*table) msg = fmt("Error: table name is empty");
    else if (rows < 1 || cols < 1) msg = fmt("Error: the range is empty");
    else if (insert_text_table(db, table, data, cols, data + cols, rows - 1, NULL, &err)) msg = fmt("Error: %s", err);
    else msg = fmt("Loaded %d rows into %s", rows - 1, table);
    free(err);
    pthread_mutex_unlock(&g_lock);
    return msg;
}

/* ------------------------------------------------------------------ setup table (JSON rows) */

static const char *js_ws(const char *p) { while (*p && isspace((unsigned char)*p)) p++; return p; }

static void put_utf8(char **o, unsigned cp)
{
    if (cp < 0x80) *(*o)++ = (char)cp;
    else if (cp < 0x800) { *(*o)++ = 0xC0 | (cp >> 6); *(*o)++ = 0x80 | (cp & 0x3F); }
    else if (cp < 0x10000) { *(*o)++ = 0xE0 | (cp >> 12); *(*o)++ = 0x80 | ((cp >> 6) & 0x3F); *(*o)++ = 0x80 | (cp & 0x3F); }
    else { *(*o)++ = 0xF0 | (cp >> 18); *(*o)++ = 0x80 | ((cp >> 12) & 0x3F); *(*o)++ = 0x80 | ((cp >> 6) & 0x3F); *(*o)++ = 0x80 | (cp & 0x3F); }
}

/* p at the opening quote; returns the decoded string and moves *pp past the closing quote. */
static char *js_string(const char **pp)
{
    const char *p = *pp + 1;
    char *out = malloc(strlen(p) * 4 + 1), *o = out;
    while (*p && *p != '"') {
        if (*p != '\\') { *o++ = *p++; continue; }
        p++;
        switch (*p) {
        case 'n': *o++ = '\n'; break;
        case 't': *o++ = '\t'; break;
        case 'r': *o++ = '\r'; break;
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'u': {
            unsigned cp = (unsigned)strtoul((char[5]){p[1], p[2], p[3], p[4], 0}, NULL, 16);
            p += 4;
            if (cp >= 0xD800 && cp < 0xDC00 && p[1] == '\\' && p[2] == 'u') {
                unsigned lo = (unsigned)strtoul((char[5]){p[3], p[4], p[5], p[6], 0}, NULL, 16);
                cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00);
                p += 6;
            }
            put_utf8(&o, cp);
            break;
        }
        default: *o++ = *p;
        }
        if (*p) p++;
    }
    *o = 0;
    *pp = *p ? p + 1 : p;
    return out;
}

/* A scalar as text (null, objects and arrays give NULL); moves *pp past it. */
static char *js_value(const char **pp)
{
    const char *p = js_ws(*pp);
    if (*p == '"') { char *s = js_string(&p); *pp = p; return s; }
    if (*p == '{' || *p == '[') {   /* a nested object or array is kept as its JSON text */
        const char *start = p;
        int depth = 0;
        do {
            if (*p == '"') { free(js_string(&p)); continue; }
            if (*p == '{' || *p == '[') depth++;
            else if (*p == '}' || *p == ']') depth--;
            p++;
        } while (*p && depth > 0);
        *pp = p;
        return strndup(start, p - start);
    }
    const char *start = p;
    while (*p && *p != ',' && *p != '}' && *p != ']' && !isspace((unsigned char)*p)) p++;
    *pp = p;
    if (p - start == 4 && strncmp(start, "null", 4) == 0) return NULL;
    return strndup(start, p - start);
}

EXPORT int create_setup_table(const char *table, const char *json)
{
    char **names = NULL, *err = NULL;
    int ncols = 0, nrows = 0, rc = 1;
    char ***rows = NULL;   /* rows[r][c] */
    const char *p = js_ws(json ? json : "");
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref("SYSTEM_CONFIGURATIONS");
    if (!db || *p != '[') goto out;
    p = js_ws(p + 1);
    while (*p == '{') {
        rows = realloc(rows, sizeof(char **) * (nrows + 1));
        char **row = rows[nrows++] = calloc(ncols + 1, sizeof(char *));
        p = js_ws(p + 1);
        while (*p == '"') {
            char *key = js_string(&p);
            p = js_ws(p);
            if (*p == ':') p++;
            char *val = js_value(&p);
            int c = 0;
            while (c < ncols && strcmp(names[c], key) != 0) c++;
            if (c == ncols) {
                names = realloc(names, sizeof(char *) * ++ncols);
                names[c] = key;
                for (int r = 0; r < nrows; r++) { rows[r] = realloc(rows[r], sizeof(char *) * (ncols + 1)); rows[r][c] = NULL; }
                row = rows[nrows - 1];
            } else free(key);
            free(row[c]);
            row[c] = val;
            p = js_ws(p);
            if (*p == ',') p = js_ws(p + 1);
        }
        if (*p == '}') p = js_ws(p + 1);
        if (*p == ',') p = js_ws(p + 1);
    }
    char **cells = calloc((size_t)nrows * ncols + 1, sizeof(char *));
    for (int r = 0; r < nrows; r++)
        for (int c = 0; c < ncols; c++) cells[r * ncols + c] = rows[r][c];
    rc = ncols ? insert_text_table(db, table, names, ncols, cells, nrows, NULL, &err) : 1;
    free(cells);
out:
    for (int r = 0; r < nrows; r++) { for (int c = 0; c < ncols; c++) free(rows[r][c]); free(rows[r]); }
    free(rows);
    free_parts(names, ncols);
    free(err);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* ------------------------------------------------------------------ metadata */

EXPORT int get_database_metadata_api(const char *ref, DatabaseMetaDataExport *meta)
{
    char *err = NULL;
    Table t = {0}, s = {0};
    int rc = 1;
    memset(meta, 0, sizeof *meta);
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    if (!db) goto out;
    const char *list = db->mysql
        ? "SELECT table_name, COUNT(*) FROM information_schema.columns WHERE table_schema = DATABASE() GROUP BY table_name ORDER BY table_name"
        : "SELECT table_name, column_count FROM duckdb_tables() WHERE database_name = current_database() ORDER BY table_name";
    if (db_exec(db, list, 0, NULL, &t, &err)) goto out;
    int n = table_rows(&t) - 1;
    meta->Tables = calloc(n > 0 ? n : 1, sizeof(TableInfoExport));
    for (int i = 0; i < n; i++) {
        const char *name = t.cells[(i + 1) * 2];
        char *q = quote_ident(db, name), *sql = fmt("SELECT COUNT(*) FROM %s", q);
        Table c = {0};
        meta->Tables[i].Name = strdup(name);
        meta->Tables[i].ColCount = atoi(t.cells[(i + 1) * 2 + 1] ? t.cells[(i + 1) * 2 + 1] : "0");
        if (db_exec(db, sql, 0, NULL, &c, &err) == 0 && c.n > 1 && c.cells[1]) meta->Tables[i].RowCount = atoll(c.cells[1]);
        free(err); err = NULL;
        table_clear(&c); free(q); free(sql);
    }
    meta->TableCount = n;
    struct stat sb;
    if (db->mysql) {
        if (db_exec(db, "SELECT COALESCE(SUM(data_length + index_length), 0) FROM information_schema.tables WHERE table_schema = DATABASE()", 0, NULL, &s, &err) == 0 && s.n > 1 && s.cells[1])
            meta->FileSizeBytes = atoll(s.cells[1]);
    } else if (stat(db->key, &sb) == 0) {
        meta->FileSizeBytes = sb.st_size;
    }
    rc = 0;
out:
    table_clear(&t);
    table_clear(&s);
    free(err);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

EXPORT void free_database_metadata(DatabaseMetaDataExport *meta)
{
    if (!meta || !meta->Tables) return;
    for (int i = 0; i < meta->TableCount; i++) free(meta->Tables[i].Name);
    free(meta->Tables);
    meta->Tables = NULL;
}

/* ------------------------------------------------------------------ query builder */

/* "col1 ASC|col2 DESC" -> " ORDER BY ..." (empty for an empty spec). */
static char *order_clause(const Db *db, const char *spec)
{
    char **parts;
    int n = split_pipe(spec, &parts);
    char *out = strdup("");
    for (int i = 0; i < n; i++) {
        char *sp = strrchr(parts[i], ' ');
        const char *dir = "ASC";
        if (sp && (strcasecmp(sp + 1, "ASC") == 0 || strcasecmp(sp + 1, "DESC") == 0)) {
            dir = strcasecmp(sp + 1, "DESC") == 0 ? "DESC" : "ASC";
            *sp = 0;
        }
        char *col = trim_dup(parts[i], strlen(parts[i])), *q = quote_ident(db, col);
        char *next = fmt("%s%s%s %s", out, i ? ", " : " ORDER BY ", q, dir);
        free(out); free(col); free(q);
        out = next;
    }
    free_parts(parts, n);
    return out;
}

static char *column_list(const Db *db, char **cols, int n)
{
    char *out = strdup("");
    for (int i = 0; i < n; i++) {
        char *q = quote_ident(db, cols[i]), *next = fmt("%s%s%s", out, i ? ", " : "", q);
        free(out); free(q);
        out = next;
    }
    return out;
}

/* Runs a query built for ref's engine and hands its table out. */
typedef char *(*build_fn)(Db *db, const void *args, int *np, char ***params, char **err);

static int run_built(const char *ref, build_fn build, const void *args, char ***values, int *rows, int *cols, char **err)
{
    *values = NULL; *rows = *cols = 0; *err = NULL;
    int np = 0, rc = 1;
    char **params = NULL;
    Table t = {0};
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    if (!db) { *err = fmt("unknown database reference '%s'", ref ? ref : ""); goto out; }
    char *sql = build(db, args, &np, &params, err);
    if (!sql) goto out;
    rc = db_exec(db, sql, np, (const char **)params, &t, err);
    free(sql);
    if (rc == 0) hand_out(&t, values, rows, cols); else table_clear(&t);
out:
    free_parts(params, np);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

typedef struct { const char *table, *spec, *value, *sort; int limit, distinct; } QArgs;

static char *build_select(Db *db, const void *a, int *np, char ***params, char **err)
{
    const QArgs *q = a;
    char **cols;
    int n = split_pipe(q->spec, &cols);
    if (n == 0) { *err = strdup("No column names provided"); return NULL; }
    char *list = column_list(db, cols, n), *t = quote_ident(db, q->table);
    char *sql = fmt("SELECT %s%s FROM %s LIMIT %d", q->distinct ? "DISTINCT " : "", list, t, q->limit);
    free(list); free(t); free_parts(cols, n);
    return sql;
}

static char *build_top(Db *db, const void *a, int *np, char ***params, char **err)
{
    const QArgs *q = a;
    char *t = quote_ident(db, q->table), *sql = fmt("SELECT * FROM %s LIMIT %d", t, q->limit);
    free(t);
    return sql;
}

static char *build_sort(Db *db, const void *a, int *np, char ***params, char **err)
{
    const QArgs *q = a;
    char *t = quote_ident(db, q->table), *ord = order_clause(db, q->spec);
    char *sql = fmt("SELECT * FROM %s%s LIMIT %d", t, ord, q->limit);
    free(t); free(ord);
    return sql;
}

static char *build_search(Db *db, const void *a, int *np, char ***params, char **err)
{
    const QArgs *q = a;
    char **cols = NULL;
    int n = 0;
    if (!q->spec || strcmp(q->spec, "*") == 0 || !*q->spec) {
        const char *sql = db->mysql
            ? "SELECT column_name FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = ? "
              "AND data_type IN ('char','varchar','tinytext','text','mediumtext','longtext') ORDER BY ordinal_position"
            : "SELECT column_name FROM information_schema.columns WHERE table_name = ? AND data_type = 'VARCHAR' ORDER BY ordinal_position";
        Table t = {0};
        const char *tbl = q->table;
        if (db_exec(db, sql, 1, &tbl, &t, err)) return NULL;
        for (int r = 1; r < table_rows(&t); r++) { cols = realloc(cols, sizeof(char *) * (n + 1)); cols[n++] = strdup(t.cells[r]); }
        table_clear(&t);
        if (n == 0) { *err = fmt("Table '%s' has no text columns to search", q->table); return NULL; }
    } else {
        n = split_pipe(q->spec, &cols);
    }
    char *t = quote_ident(db, q->table), *where = strdup("");
    *params = calloc(n, sizeof(char *));
    for (int i = 0; i < n; i++) {
        char *c = quote_ident(db, cols[i]);
        char *next = fmt("%s%sLOWER(CAST(%s AS %s)) LIKE LOWER(?)", where, i ? " OR " : "", c, text_type(db));
        free(where); free(c);
        where = next;
        (*params)[i] = fmt("%%%s%%", q->value ? q->value : "");
    }
    *np = n;
    char *sql = fmt("SELECT * FROM %s WHERE %s LIMIT %d", t, where, q->limit);
    free(t); free(where); free_parts(cols, n);
    return sql;
}

/* One condition "col op value"; the first operator in the text wins, LIKE needs spaces around it. */
static int parse_condition(const char *cond, char **col, const char **op, char **val)
{
    const char *sym = strpbrk(cond, "!<>="), *like = NULL;
    const char *like_op = NULL;
    size_t like_len = 0;
    for (const char *p = cond; *p; p++) {
        if (strncasecmp(p, " NOT LIKE ", 10) == 0) { like = p; like_op = "NOT LIKE"; like_len = 10; break; }
        if (strncasecmp(p, " LIKE ", 6) == 0) { like = p; like_op = "LIKE"; like_len = 6; break; }
    }
    const char *at, *rest;
    if (like && (!sym || like < sym)) { at = like; *op = like_op; rest = like + like_len; }
    else if (sym) {
        at = sym;
        static const char *two[] = {"!=", "<>", "<=", ">="};
        *op = NULL;
        for (int i = 0; i < 4; i++) if (strncmp(sym, two[i], 2) == 0) *op = two[i];
        if (!*op) *op = *sym == '=' ? "=" : *sym == '<' ? "<" : *sym == '>' ? ">" : NULL;
        if (!*op) return 0;
        rest = sym + strlen(*op);
    } else return 0;
    *col = trim_dup(cond, at - cond);
    *val = trim_dup(rest, strlen(rest));
    size_t vl = strlen(*val);
    if (vl >= 2 && ((*val)[0] == '\'' || (*val)[0] == '"') && (*val)[vl - 1] == (*val)[0]) {
        memmove(*val, *val + 1, vl - 2);
        (*val)[vl - 2] = 0;
    }
    if (!**col) { free(*col); free(*val); return 0; }
    return 1;
}

static char *build_filter(Db *db, const void *a, int *np, char ***params, char **err)
{
    const QArgs *q = a;
    char **conds;
    int n = split_pipe(q->value, &conds);
    char *where = strdup("");
    *params = calloc(n ? n : 1, sizeof(char *));
    for (int i = 0; i < n; i++) {
        char *col, *val;
        const char *op;
        if (!parse_condition(conds[i], &col, &op, &val)) {
            *err = fmt("Invalid filter condition: '%s'", conds[i]);
            free(where); free_parts(conds, n);
            return NULL;
        }
        char *c = quote_ident(db, col), *next = fmt("%s%s%s %s ?", where, i ? " AND " : " WHERE ", c, op);
        free(where); free(c); free(col);
        where = next;
        (*params)[(*np)++] = val;
    }
    char *t = quote_ident(db, q->table), *ord = order_clause(db, q->sort);
    char *sql = fmt("SELECT * FROM %s%s%s LIMIT %d", t, where, ord, q->limit);
    free(t); free(ord); free(where); free_parts(conds, n);
    return sql;
}

EXPORT int distinct_columns_api(const char *ref, const char *table, const char *spec, int limit, char ***v, int *r, int *c, char **e)
{
    QArgs a = {table, spec, NULL, NULL, limit, 1};
    return run_built(ref, build_select, &a, v, r, c, e);
}

EXPORT int select_columns_api(const char *ref, const char *table, const char *spec, int limit, char ***v, int *r, int *c, char **e)
{
    QArgs a = {table, spec, NULL, NULL, limit, 0};
    return run_built(ref, build_select, &a, v, r, c, e);
}

EXPORT int top_n_table_api(const char *ref, const char *table, int n, char ***v, int *r, int *c, char **e)
{
    QArgs a = {table, NULL, NULL, NULL, n, 0};
    return run_built(ref, build_top, &a, v, r, c, e);
}

EXPORT int sort_table_api(const char *ref, const char *table, const char *spec, int limit, char ***v, int *r, int *c, char **e)
{
    QArgs a = {table, spec, NULL, NULL, limit, 0};
    return run_built(ref, build_sort, &a, v, r, c, e);
}

EXPORT int search_table_api(const char *ref, const char *table, const char *value, const char *columns, int limit, char ***v, int *r, int *c, char **e)
{
    QArgs a = {table, columns, value, NULL, limit, 0};
    return run_built(ref, build_search, &a, v, r, c, e);
}

EXPORT int filter_table_api(const char *ref, const char *table, const char *filter, const char *sort, int limit, char ***v, int *r, int *c, char **e)
{
    QArgs a = {table, NULL, filter, sort, limit, 0};
    return run_built(ref, build_filter, &a, v, r, c, e);
}

EXPORT int lookup_value_in_table_api(const char *ref, const char *table, const char *value, const char *lookup_col,
                                     const char *return_col, char **result, char **err)
{
    *result = NULL; *err = NULL;
    int rc = 1;
    Table t = {0};
    pthread_mutex_lock(&g_lock);
    Db *db = find_ref(ref);
    if (!db) { *err = fmt("unknown database reference '%s'", ref ? ref : ""); goto out; }
    char *qt = quote_ident(db, table ? table : ""), *ql = quote_ident(db, lookup_col ? lookup_col : ""),
         *qr = quote_ident(db, return_col ? return_col : "");
    char *sql = fmt("SELECT %s FROM %s WHERE CAST(%s AS %s) = ? LIMIT 1", qr, qt, ql, text_type(db));
    rc = db_exec(db, sql, 1, &value, &t, err);
    free(qt); free(ql); free(qr); free(sql);
    if (rc == 0 && table_rows(&t) < 2) { *err = fmt("No match for '%s' in column '%s'", value ? value : "", lookup_col); rc = 1; }
    else if (rc == 0) *result = strdup(t.cells[1] ? t.cells[1] : "");
out:
    table_clear(&t);
    pthread_mutex_unlock(&g_lock);
    return rc;
}
