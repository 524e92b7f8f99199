/*
 * Stand-in for the host's native bridge, FeaturesBridge.DLL and qbmas32.dll, built as
 * libFeaturesBridge.so and found by Mono through the dllmap in TaskQueue.dll.config.
 * Every entry point declared in src/Featuresbridge.cs, with the calling convention and
 * marshalling declared there: returned strings are malloc'd (Mono frees them with free()),
 * GetCompanyFileAuthId returns a BSTR, GetCompanyGuid's buffer goes back through DeleteString.
 * Values come from the settings file named by TASKQUEUE_SETTINGS; AddGlobalTask and
 * AddMachineSpecificTask insert into tq_task_queue through libpq with parameters.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <libpq-fe.h>

/* Counts of the enums in src/TaskQueueEnums.cs. */
static const char *TASK_TYPES[] = { "TTSUCCESS", "TTFAILURE", "TRACK_FEA", "EINVOICE", "ULDSASTAX", "ULDCUINFO",
    "ULDIMINFO", "DWLDTASK", "RBLELIG", "RBLNOTIFN", "UCOMPPREF", "EMVDWLD", "INSTANT", "PMTSRCPT" };
static const char *LINKED_TYPES[] = { "OTHERS", "INVOICE", "ITM_STAX", "ITEM", "ITEM_CUST", "PMTS_RCPT" };
#define COUNT(a) ((int)(sizeof(a) / sizeof((a)[0])))
#define OWNER_TYPES 4

/* The value of key in the settings file, malloc'd; "" when absent. */
static char *setting(const char *key)
{
    const char *path = getenv("TASKQUEUE_SETTINGS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    size_t keylen = strlen(key);
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *end = line + strlen(line);
            while (end > line && (end[-1] == '\n' || end[-1] == '\r' || end[-1] == ' '))
                *--end = '\0';
            if (line[0] != '#' && strncmp(line, key, keylen) == 0 && line[keylen] == '=') {
                fclose(f);
                return strdup(line + keylen + 1);
            }
        }
        fclose(f);
    }
    return strdup("");
}

static int setting_int(const char *key)
{
    char *value = setting(key);
    int result = atoi(value);
    free(value);
    return result;
}

static int setting_true(const char *key)
{
    char *value = setting(key);
    int result = strcmp(value, "true") == 0 || strcmp(value, "1") == 0;
    free(value);
    return result;
}

/* One line in the log file that the settings key BridgeLog names. */
static void log_line(const char *what, const char *message)
{
    char *path = setting("BridgeLog");
    FILE *f = path[0] ? fopen(path, "a") : NULL;
    if (f) {
        fprintf(f, "%ld %s %s\n", (long)time(NULL), what, message ? message : "");
        fclose(f);
    }
    free(path);
}

static char *new_uuid(void)
{
    unsigned char b[16];
    char *out = malloc(37);
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(b, 1, sizeof b, f) != sizeof b) {
        for (int i = 0; i < 16; i++)
            b[i] = (unsigned char)rand();
    }
    if (f)
        fclose(f);
    b[6] = (b[6] & 0x0f) | 0x40;
    b[8] = (b[8] & 0x3f) | 0x80;
    snprintf(out, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    return out;
}

/* DB_DATE_FORMAT: yyyy-MM-dd HH:mm:ss */
static int is_db_date(const char *s)
{
    static const char *shape = "dddd-dd-dd dd:dd:dd";
    if (!s || strlen(s) != strlen(shape))
        return 0;
    for (int i = 0; shape[i]; i++)
        if (shape[i] == 'd' ? !isdigit((unsigned char)s[i]) : s[i] != shape[i])
            return 0;
    return 1;
}

char *GetMachineID(void) { return setting("MachineID"); }
char *GetClientVersion(void) { return setting("ClientVersion"); }
char *GetActiveSkuName(void) { return setting("ActiveSkuName"); }
char *GetInstalledFlavor(void) { return setting("InstalledFlavor"); }
char *GetFlavor(void) { return setting("Flavor"); }
char *GetCompanyUID(void) { return setting("CompanyUID"); }
char *GetRebillCustomFieldOwnerGuid(void) { return setting("RebillCustomFieldOwnerGuid"); }
char *GetRebillCustomFieldName(void) { return setting("RebillCustomFieldName"); }
char *GetGuid(void) { return new_uuid(); }
char *GetSBSSettingsFor(const char *param) { return setting(param); }
char *GetSBSSettingsParameterFor(const char *param) { return setting(param); }
int GetQBVersion(void) { return setting_int("QBVersion"); }
int GetQBReleaseVersion(void) { return setting_int("QBReleaseVersion"); }
int GetNumOfConnectedUsers(void) { return setting_int("NumOfConnectedUsers"); }
int GetRequestTimeOut(void) { return setting_int("RequestTimeOut"); }
int GetAutoLoginStatus(void) { return setting_true("AutoLoginStatus"); }
int IsMASEnable(void) { return setting_true("MASEnabled"); }
int IsAccountantCopy(void) { return setting_true("AccountantCopy"); }
unsigned char CanUserCreatePaymentsAndInvoices(void) { return (unsigned char)setting_true("CanUserCreatePaymentsAndInvoices"); }
unsigned char IsAdminUser(void) { return (unsigned char)setting_true("AdminUser"); }
unsigned char IsCountryCAUK(void) { return (unsigned char)setting_true("CountryCAUK"); }
unsigned char IsCountryUK(void) { return (unsigned char)setting_true("CountryUK"); }

void GetCompanyGuid(char **companyGuid) { *companyGuid = setting("CompanyGuid"); }
void DeleteString(char *s) { free(s); }

/* A BSTR as Mono reads and frees it: a 4-byte byte count before UTF-16 characters. */
uint16_t *GetCompanyFileAuthId(void)
{
    char *value = setting("CompanyFileAuthId");
    size_t n = strlen(value);
    unsigned char *block = malloc(4 + 2 * n + 2);
    uint32_t bytes = (uint32_t)(2 * n);
    uint16_t *chars = (uint16_t *)(block + 4);
    memcpy(block, &bytes, 4);
    for (size_t i = 0; i < n; i++)
        chars[i] = (unsigned char)value[i];
    chars[n] = 0;
    free(value);
    return chars;
}

void DeletePDFFile(const char *path)
{
    if (path && remove(path) != 0)
        log_line("DeletePDFFile failed", path);
}

void ShowLoginIcon(int updateDB) { log_line("ShowLoginIcon", updateDB ? "updateDB=true" : "updateDB=false"); }
void TrackLoginSync(const char *message) { log_line("TrackLoginSync", message); }
void TrackPaymentsEvent(const char *message) { log_line("TrackPaymentsEvent", message); }
void LogOPSErrorMsg(const char *message) { log_line("LogOPSErrorMsg", message); }
void MigrateEInvoiceOAuth1TokenToOAuth2(void) { log_line("MigrateEInvoiceOAuth1TokenToOAuth2", ""); }

unsigned char ValidateAddTaskParameter(const char *uuid, int task_type, const char *task_data, int owner_type,
    int linked_type, const char *linked_id, const char *client_version, const char *execute_date,
    unsigned short retry_count, const char *expiry_date)
{
    (void)linked_id; (void)client_version; (void)retry_count;
    if (!uuid || !uuid[0] || !task_data || !task_data[0])
        return 0;
    if (task_type < 0 || task_type >= COUNT(TASK_TYPES) || owner_type < 0 || owner_type >= OWNER_TYPES ||
        linked_type < 0 || linked_type >= COUNT(LINKED_TYPES))
        return 0;
    return (unsigned char)(is_db_date(execute_date) && is_db_date(expiry_date));
}

/* The settings' ConnectionString (UID=..;PWD=..;ENG=host[:port];DBF=..) as libpq parameters. */
static PGconn *connect_db(void)
{
    char *conn = setting("ConnectionString");
    const char *keys[8], *values[8];
    int n = 0;
    for (char *part = strtok(conn, ";"); part && n < 6; part = strtok(NULL, ";")) {
        char *eq = strchr(part, '=');
        if (!eq)
            continue;
        *eq = '\0';
        char *value = eq + 1;
        if (strcasecmp(part, "UID") == 0) { keys[n] = "user"; values[n++] = value; }
        else if (strcasecmp(part, "PWD") == 0) { keys[n] = "password"; values[n++] = value; }
        else if (strcasecmp(part, "DBF") == 0) { keys[n] = "dbname"; values[n++] = value; }
        else if (strcasecmp(part, "ENG") == 0) {
            char *colon = strchr(value, ':');
            if (colon) {
                *colon = '\0';
                keys[n] = "port"; values[n++] = colon + 1;
            }
            keys[n] = "host"; values[n++] = value;
        }
    }
    keys[n] = NULL; values[n] = NULL;
    PGconn *db = PQconnectdbParams(keys, values, 0);
    free(conn);
    if (PQstatus(db) != CONNECTION_OK) {
        log_line("connect failed", PQerrorMessage(db));
        PQfinish(db);
        return NULL;
    }
    return db;
}

static unsigned char add_task(const char *owner, int owner_type, int task_type, const char *task_data,
    const char *linked_id, int linked_type, const char *create_date, unsigned short retries, const char *expiry)
{
    char *uuid = new_uuid();
    char *version = setting("ClientVersion");
    char *machine = owner_type == 2 ? setting("MachineID") : NULL;
    char retry_text[8], now[20];
    time_t t = time(NULL);
    unsigned char ok = ValidateAddTaskParameter(uuid, task_type, task_data, owner_type, linked_type, linked_id,
                                                version, create_date, retries, expiry);
    if (ok) {
        PGconn *db = connect_db();
        ok = 0;
        if (db) {
            const char *values[11];
            snprintf(retry_text, sizeof retry_text, "%u", retries);
            strftime(now, sizeof now, "%Y-%m-%d %H:%M:%S", gmtime(&t));
            values[0] = uuid; values[1] = TASK_TYPES[task_type]; values[2] = task_data; values[3] = owner;
            values[4] = machine; values[5] = linked_id; values[6] = LINKED_TYPES[linked_type];
            values[7] = version; values[8] = create_date; values[9] = retry_text; values[10] = expiry;
            PGresult *r = PQexecParams(db,
                "insert into qbadmingroup.tq_task_queue (task_uuid, task_type, task_data, task_owner_type, "
                "task_owner_value, linked_entity_id, linked_entity_type, client_version, scheduled_date, retry_count, "
                "expiry_date, db_creation_date) values ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, "
                "now() at time zone 'UTC')", 11, NULL, values, NULL, NULL, 0);
            ok = PQresultStatus(r) == PGRES_COMMAND_OK;
            if (!ok)
                log_line("insert failed", PQresultErrorMessage(r));
            PQclear(r);
            PQfinish(db);
        }
    }
    free(uuid); free(version); free(machine);
    return ok;
}

unsigned char AddGlobalTask(int task_type, const char *task_data, const char *linked_id, int linked_type,
    const char *create_date, unsigned short retries, const char *expiry)
{
    return add_task("GLOBAL", 1, task_type, task_data, linked_id, linked_type, create_date, retries, expiry);
}

unsigned char AddMachineSpecificTask(int task_type, const char *task_data, const char *linked_id, int linked_type,
    const char *create_date, unsigned short retries, const char *expiry)
{
    return add_task("MSPECIFIC", 2, task_type, task_data, linked_id, linked_type, create_date, retries, expiry);
}

unsigned char AddUserSpecificTask(int task_type, const char *task_data, const char *linked_id, int linked_type,
    const char *create_date, unsigned short retries, const char *expiry)
{
    return add_task("USPECIFIC", 3, task_type, task_data, linked_id, linked_type, create_date, retries, expiry);
}
