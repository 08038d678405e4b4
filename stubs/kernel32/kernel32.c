/*
 * Stand-in for kernel32.dll (built as libkernel32.so next to NorviVo.exe, linked with -ldl):
 * the two calls the EBICS part makes.
 *   LoadLibrary: really loads the library; "<dir>/<base>.dll" loads "<dir>/lib<base>.so",
 *     falling back to the name as given.
 *   GetPrivateProfileStringA: really reads a Windows INI file ([section], key=value; section and
 *     key case-insensitive; values trimmed; ';' comment lines; CRLF tolerated).
 */
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

void *LoadLibrary(const char *name)
{
    void *handle = NULL;
    const char *slash;
    size_t len;

    if (!name)
    {
        return NULL;
    }
    len = strlen(name);
    slash = strrchr(name, '/');
    if (len > 4 && strcasecmp(name + len - 4, ".dll") == 0)
    {
        size_t dirLen = slash ? (size_t)(slash - name) + 1 : 0;
        char *so = malloc(len + 8);
        if (so)
        {
            memcpy(so, name, dirLen);
            strcpy(so + dirLen, "lib");
            strncat(so, name + dirLen, len - dirLen - 4);
            strcat(so, ".so");
            handle = dlopen(so, RTLD_NOW);
            free(so);
        }
    }
    if (!handle)
    {
        handle = dlopen(name, RTLD_NOW);
    }
    return handle;
}

/* Trims blanks, tabs and line ends at both ends, in place; returns the new start. */
static char *trim(char *s)
{
    char *e;
    while (*s && isspace((unsigned char)*s))
    {
        s++;
    }
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
    {
        *--e = 0;
    }
    return s;
}

static int copy_out(char *buf, int size, const char *value)
{
    size_t n;
    if (!buf || size <= 0)
    {
        return 0;
    }
    n = strlen(value);
    if (n > (size_t)size - 1)
    {
        n = (size_t)size - 1;
    }
    memcpy(buf, value, n);
    buf[n] = 0;
    return (int)n;
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *defaultValue,
                             char *buf, int size, const char *fileName)
{
    char line[4096];
    int inSection = 0;
    FILE *f;

    if (!defaultValue)
    {
        defaultValue = "";
    }
    if (!section || !key || !fileName || !(f = fopen(fileName, "r")))
    {
        return copy_out(buf, size, defaultValue);
    }
    while (fgets(line, sizeof line, f))
    {
        char *s = trim(line);
        char *eq;
        if (*s == 0 || *s == ';')
        {
            continue;
        }
        if (*s == '[')
        {
            char *close = strchr(s, ']');
            if (close)
            {
                *close = 0;
            }
            inSection = strcasecmp(trim(s + 1), section) == 0;
            continue;
        }
        if (!inSection || !(eq = strchr(s, '=')))
        {
            continue;
        }
        *eq = 0;
        if (strcasecmp(trim(s), key) == 0)
        {
            int n = copy_out(buf, size, trim(eq + 1));
            fclose(f);
            return n;
        }
    }
    fclose(f);
    return copy_out(buf, size, defaultValue);
}
