/* Stand-in for Windows' wininet.dll per-connection proxy settings, built as libwininet.so for Mono:
   InternetQueryOption / InternetSetOption with INTERNET_OPTION_PER_CONNECTION_OPTION.
   In place of the registry the settings live in a file, WININET_SETTINGS (default ~/.wininet):
   the flags, then the proxy server, bypass list and autoconfig URL as counted UTF-16 strings. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OPTION_REFRESH 37
#define OPTION_SETTINGS_CHANGED 39
#define OPTION_PER_CONNECTION_OPTION 75
#define PER_CONN_FLAGS 1
#define PER_CONN_AUTOCONFIG_URL 4
#define PROXY_TYPE_DIRECT 1

typedef struct
{
    uint32_t option;
    union
    {
        uint32_t value;
        uint16_t *str;
    } v;
} Option;

typedef struct
{
    uint32_t size;
    uint16_t *connection;
    uint32_t count;
    uint32_t error;
    Option *options;
} OptionList;

typedef struct
{
    uint32_t flags;
    uint32_t len[3];
    uint16_t *str[3]; /* server, bypass, autoconfig URL */
} Settings;

static const char *settings_path(char *buf, size_t size)
{
    const char *env = getenv("WININET_SETTINGS");
    if (env && *env)
        return env;
    snprintf(buf, size, "%s/.wininet", getenv("HOME") ? getenv("HOME") : ".");
    return buf;
}

static void load(Settings *s)
{
    char buf[4096];
    FILE *f = fopen(settings_path(buf, sizeof buf), "rb");
    int i;
    memset(s, 0, sizeof *s);
    s->flags = PROXY_TYPE_DIRECT;
    if (!f)
        return;
    if (fread(&s->flags, 4, 1, f) != 1)
        s->flags = PROXY_TYPE_DIRECT;
    for (i = 0; i < 3 && fread(&s->len[i], 4, 1, f) == 1; i++)
    {
        s->str[i] = calloc(s->len[i] + 1, 2);
        s->len[i] = fread(s->str[i], 2, s->len[i], f);
    }
    fclose(f);
}

static int save(const Settings *s)
{
    char buf[4096];
    FILE *f = fopen(settings_path(buf, sizeof buf), "wb");
    int i;
    if (!f)
        return 0;
    fwrite(&s->flags, 4, 1, f);
    for (i = 0; i < 3; i++)
    {
        fwrite(&s->len[i], 4, 1, f);
        fwrite(s->str[i], 2, s->len[i], f);
    }
    return fclose(f) == 0;
}

static void release(Settings *s)
{
    int i;
    for (i = 0; i < 3; i++)
        free(s->str[i]);
}

static uint16_t *copy(const uint16_t *str, uint32_t len)
{
    uint16_t *c = calloc(len + 1, 2);
    if (len)
        memcpy(c, str, len * 2);
    return c;
}

/* Reads the listed options into the list, or (set) writes only the listed options: the others keep
   what they held. A string handed out is the caller's, to free with GlobalFree; an empty one is NULL. */
static int per_connection(int option, OptionList *list, int set)
{
    Settings s;
    uint32_t i;
    int ok = 1;
    if (option != OPTION_PER_CONNECTION_OPTION || !list)
    {
        errno = EINVAL;
        return 0;
    }
    for (i = 0; i < list->count; i++)
        if (list->options[i].option < PER_CONN_FLAGS || list->options[i].option > PER_CONN_AUTOCONFIG_URL)
        {
            list->error = i;
            errno = EINVAL;
            return 0;
        }
    load(&s);
    for (i = 0; i < list->count; i++)
    {
        Option *o = &list->options[i];
        int k = o->option - 2;
        if (o->option == PER_CONN_FLAGS && set)
            s.flags = o->v.value;
        else if (o->option == PER_CONN_FLAGS)
            o->v.value = s.flags;
        else if (set)
        {
            free(s.str[k]);
            for (s.len[k] = 0; o->v.str && o->v.str[s.len[k]]; s.len[k]++)
                ;
            s.str[k] = copy(o->v.str, s.len[k]);
        }
        else
            o->v.str = s.len[k] ? copy(s.str[k], s.len[k]) : NULL;
    }
    if (set && !(ok = save(&s)))
        errno = EACCES;
    release(&s);
    return ok;
}

int InternetQueryOption(void *internet, int option, void *buffer, uint32_t *length)
{
    return per_connection(option, buffer, 0);
}

/* Refresh and settings-changed have nothing to tell here. */
int InternetSetOption(void *internet, int option, void *buffer, uint32_t length)
{
    return option == OPTION_REFRESH || option == OPTION_SETTINGS_CHANGED || per_connection(option, buffer, 1);
}
