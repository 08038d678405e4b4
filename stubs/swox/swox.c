/*
 * Stand-in for the host's native library swox.dll (built as libswox.so next to NorviVo.exe).
 *
 * Jobs come from a plain text file the user writes (env SWOX_JOBS, default ./swox.jobs.txt),
 * one job a line, fields split by '|'; lines starting with '#' and blank lines are skipped;
 * the two characters \n inside a field mean a line break:
 *   EBICS|jobId|jobCode|jobDetail|contractFile|jobFile|modemIni|bc|logDir|dbDir
 *   LISTEN|action|sourceFile|target|logFile|iv|key
 * Every result call is appended as one '|'-separated line to a plain results file
 * (env SWOX_RESULTS, default ./swox.results.txt), line breaks in values written as \n:
 *   SaveJobResult|jobNr|rc|start|end|protocolFile|text|file|logFile|reserved|protocol|bc
 *   FTX_AddContract|dbDir|type|contractFile|bic|partnerId|userId|r1|r2|r3
 *   SetEbicsContractDetails|contractFile|partnerId|userId
 *   EStrlSetGenKeyJobResult|iv|key
 *   EStrlSetCreateBinFromTxtJobResult|target|iv|key
 * Int returns: 1 = ok.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_FIELDS 16

typedef struct
{
    int count;
    char *field[MAX_FIELDS];
} job_line;

static job_line *ebics_jobs;
static int ebics_count;
static int ebics_next;
static job_line listen_job;
static int listen_found;
static int loaded;

static const char *jobs_path(void)
{
    const char *p = getenv("SWOX_JOBS");
    return (p && *p) ? p : "./swox.jobs.txt";
}

static const char *results_path(void)
{
    const char *p = getenv("SWOX_RESULTS");
    return (p && *p) ? p : "./swox.results.txt";
}

/* Turns the two characters \n into a line break, in place. */
static void unescape(char *s)
{
    char *w = s;
    for (; *s; s++)
    {
        if (s[0] == '\\' && s[1] == 'n')
        {
            *w++ = '\n';
            s++;
        }
        else
        {
            *w++ = *s;
        }
    }
    *w = 0;
}

static void split(char *line, job_line *job)
{
    char *p = line;
    job->count = 0;
    while (job->count < MAX_FIELDS)
    {
        char *bar = strchr(p, '|');
        if (bar)
        {
            *bar = 0;
        }
        unescape(p);
        job->field[job->count++] = p;
        if (!bar)
        {
            break;
        }
        p = bar + 1;
    }
}

static void load_jobs(void)
{
    FILE *f;
    char *line = NULL;
    size_t cap = 0;
    ssize_t len;

    if (loaded)
    {
        return;
    }
    loaded = 1;
    f = fopen(jobs_path(), "r");
    if (!f)
    {
        return;
    }
    while ((len = getline(&line, &cap, f)) >= 0)
    {
        job_line job;
        char *copy;
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
        {
            line[--len] = 0;
        }
        if (len == 0 || line[0] == '#')
        {
            continue;
        }
        copy = strdup(line);
        split(copy, &job);
        if (strcmp(job.field[0], "EBICS") == 0)
        {
            ebics_jobs = realloc(ebics_jobs, sizeof(job_line) * (ebics_count + 1));
            ebics_jobs[ebics_count++] = job;
        }
        else if (strcmp(job.field[0], "LISTEN") == 0 && !listen_found)
        {
            listen_job = job;
            listen_found = 1;
        }
        else
        {
            free(copy);
        }
    }
    free(line);
    fclose(f);
}

static const char *field(const job_line *job, int i)
{
    return i < job->count ? job->field[i] : "";
}

static int int_field(const job_line *job, int i)
{
    return atoi(field(job, i));
}

/* Copies at most size-1 characters and the closing NUL. */
static void copy_out(char *buf, int size, const char *value)
{
    size_t n;
    if (!buf || size <= 0)
    {
        return;
    }
    n = strlen(value);
    if (n > (size_t)size - 1)
    {
        n = (size_t)size - 1;
    }
    memcpy(buf, value, n);
    buf[n] = 0;
}

static void put_value(FILE *f, const char *v)
{
    if (!v)
    {
        return;
    }
    for (; *v; v++)
    {
        if (v[0] == '\r' && v[1] == '\n')
        {
            continue;
        }
        if (*v == '\n' || *v == '\r')
        {
            fputs("\\n", f);
        }
        else
        {
            fputc(*v, f);
        }
    }
}

/* Appends one line: the call's name, then each value after a '|'. */
static void append_result(const char *name, int n, const char **values)
{
    int i;
    FILE *f = fopen(results_path(), "a");
    if (!f)
    {
        return;
    }
    fputs(name, f);
    for (i = 0; i < n; i++)
    {
        fputc('|', f);
        put_value(f, values[i]);
    }
    fputc('\n', f);
    fclose(f);
}

int GetEbicsJobNumber(void)
{
    load_jobs();
    return ebics_count;
}

int GetEbicsJobState(void)
{
    load_jobs();
    return ebics_next < ebics_count ? 1 : 0;
}

int GetEbicsJob(int *jobId, int *jobType, char *jobDetail, int jobDetailLen, char *contract, int contractLen,
                char *file, int fileLen, char *modemIni, int modemIniLen, int *bc,
                char *logDir, int logDirLen, char *dbDir, int dbDirLen)
{
    const job_line *job;
    load_jobs();
    if (ebics_next >= ebics_count)
    {
        return 0;
    }
    job = &ebics_jobs[ebics_next++];
    if (jobId)
    {
        *jobId = int_field(job, 1);
    }
    if (jobType)
    {
        *jobType = int_field(job, 2);
    }
    copy_out(jobDetail, jobDetailLen, field(job, 3));
    copy_out(contract, contractLen, field(job, 4));
    copy_out(file, fileLen, field(job, 5));
    copy_out(modemIni, modemIniLen, field(job, 6));
    if (bc)
    {
        *bc = int_field(job, 7);
    }
    copy_out(logDir, logDirLen, field(job, 8));
    copy_out(dbDir, dbDirLen, field(job, 9));
    return 1;
}

int SaveJobResult(const char *jobNr, int rc, const char *start, const char *end, const char *protocolFile,
                  const char *text, const char *file, const char *logFile, const char *reserved,
                  const char *protocol, int bc)
{
    char rcText[16], bcText[16];
    const char *v[11];
    snprintf(rcText, sizeof rcText, "%d", rc);
    snprintf(bcText, sizeof bcText, "%d", bc);
    v[0] = jobNr; v[1] = rcText; v[2] = start; v[3] = end; v[4] = protocolFile; v[5] = text;
    v[6] = file; v[7] = logFile; v[8] = reserved; v[9] = protocol; v[10] = bcText;
    append_result("SaveJobResult", 11, v);
    return 1;
}

int FTX_AddContract(const char *dbDir, int type, const char *contractFile, const char *bic, const char *partnerId,
                    const char *userId, const char *r1, const char *r2, const char *r3, char *result)
{
    char typeText[16];
    const char *v[9];
    snprintf(typeText, sizeof typeText, "%d", type);
    v[0] = dbDir; v[1] = typeText; v[2] = contractFile; v[3] = bic; v[4] = partnerId;
    v[5] = userId; v[6] = r1; v[7] = r2; v[8] = r3;
    append_result("FTX_AddContract", 9, v);
    if (result)
    {
        result[0] = 0;
    }
    return 1;
}

int SetEbicsContractDetails(const char *contractFile, const char *partnerId, const char *userId)
{
    const char *v[3];
    v[0] = contractFile; v[1] = partnerId; v[2] = userId;
    append_result("SetEbicsContractDetails", 3, v);
    return 1;
}

int EStrlGetRequestedJob(int *action, char *src, int srcLen, char *target, int targetLen, char *log, int logLen,
                         char *iv, int ivLen, char *key, int keyLen)
{
    load_jobs();
    if (!listen_found)
    {
        return 0;
    }
    if (action)
    {
        *action = int_field(&listen_job, 1);
    }
    copy_out(src, srcLen, field(&listen_job, 2));
    copy_out(target, targetLen, field(&listen_job, 3));
    copy_out(log, logLen, field(&listen_job, 4));
    copy_out(iv, ivLen, field(&listen_job, 5));
    copy_out(key, keyLen, field(&listen_job, 6));
    return 1;
}

int EStrlSetGenKeyJobResult(const char *iv, const char *key)
{
    const char *v[2];
    v[0] = iv; v[1] = key;
    append_result("EStrlSetGenKeyJobResult", 2, v);
    return 1;
}

int EStrlSetCreateBinFromTxtJobResult(const char *target, const char *iv, const char *key)
{
    const char *v[3];
    v[0] = target; v[1] = iv; v[2] = key;
    append_result("EStrlSetCreateBinFromTxtJobResult", 3, v);
    return 1;
}
