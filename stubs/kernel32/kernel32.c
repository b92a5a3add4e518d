/*
 * Stand-in for Windows' kernel32 private-profile functions, so that IniFile's
 * [DllImport("kernel32")] calls work under Mono on Linux. Build it into libkernel32.so:
 *   gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
 * Only the three functions that IniFile calls. Section and key names match without regard
 * to case, and spaces around names and values are not part of them.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct
{
    char *text;
    char **lines;
    int count;
} profile;

/* Reads the file into lines, without their line ends; a missing file has none. */
static void load(const char *path, profile *p)
{
    FILE *f = fopen(path, "rb");
    long size;
    char *line, *end;

    p->text = NULL;
    p->lines = NULL;
    p->count = 0;
    if (!f)
        return;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    p->text = malloc(size + 1);
    p->text[fread(p->text, 1, size, f)] = '\0';
    fclose(f);
    p->lines = malloc((size + 1) * sizeof(char *));
    for (line = p->text; *line; line = end + 1)
    {
        end = line + strcspn(line, "\n");
        p->lines[p->count++] = line;
        if (end > line && end[-1] == '\r')
            end[-1] = '\0';
        if (!*end)
            break;
        *end = '\0';
    }
}

static void unload(profile *p)
{
    free(p->text);
    free(p->lines);
}

/* Cuts the spaces around the text that starts at *start and ends before end. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

static int matches(const char *start, const char *end, const char *name)
{
    trim(&start, &end);
    return (size_t)(end - start) == strlen(name) && strncasecmp(start, name, end - start) == 0;
}

/* 0 when the line is no section header, 1 when it heads section, 2 when it heads another. */
static int header(const char *line, const char *section)
{
    const char *open = line + strspn(line, " \t"), *close = strchr(open, ']');

    if (*open != '[' || !close)
        return 0;
    return matches(open + 1, close, section) ? 1 : 2;
}

/* Finds the section's header line, the key's line and the section's last non-blank line; -1 where missing. */
static void locate(profile *p, const char *section, const char *key, int *head, int *found, int *last)
{
    int i, h;
    char *line, *equals;

    *head = *found = *last = -1;
    for (i = 0; i < p->count; i++)
    {
        line = p->lines[i];
        h = header(line, section);
        if (h && *head >= 0)
            break;
        if (h == 1)
            *head = *last = i;
        else if (!h && *head >= 0 && line[strspn(line, " \t")])
        {
            *last = i;
            equals = strchr(line, '=');
            if (*found < 0 && equals && matches(line, equals, key))
                *found = i;
        }
    }
}

/* The text after the key's '=', or NULL; it lives in p until unload. */
static const char *lookup(profile *p, const char *section, const char *key, const char *path)
{
    int head, found, last;

    load(path, p);
    locate(p, section, key, &head, &found, &last);
    return found < 0 ? NULL : strchr(p->lines[found], '=') + 1;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    profile p;
    int head, found, last, i, ok;
    FILE *f;

    load(path, &p);
    locate(&p, section, key, &head, &found, &last);
    /* A NULL value removes the key; when there is none, nothing changes. */
    if ((!value && found < 0) || !(f = fopen(path, "w")))
    {
        unload(&p);
        return !value && found < 0;
    }
    for (i = 0; i < p.count; i++)
    {
        if (i != found)
            fprintf(f, "%s\n", p.lines[i]);
        else if (value)
            fprintf(f, "%s=%s\n", key, value);
        if (i == last && found < 0)
            fprintf(f, "%s=%s\n", key, value);
    }
    if (head < 0)
        fprintf(f, "[%s]\n%s=%s\n", section, key, value);
    ok = fclose(f) == 0;
    unload(&p);
    return ok;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *path)
{
    profile p;
    const char *text = lookup(&p, section, key, path), *end;
    size_t length;

    if (!text)
        text = def ? def : "";
    end = text + strlen(text);
    trim(&text, &end);
    length = end - text;
    if (size <= 0)
        length = 0;
    else
    {
        if (length > (size_t)size - 1)
            length = size - 1;
        /* Never cut a UTF-8 character in two. */
        while (length > 0 && (text[length] & 0xC0) == 0x80)
            length--;
        memcpy(buffer, text, length);
        buffer[length] = '\0';
    }
    unload(&p);
    return (int)length;
}

/* The integer at the start of the key's value, or def when the key is missing. */
int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    profile p;
    const char *text = lookup(&p, section, key, path);
    int number = text ? (int)strtol(text, NULL, 10) : def;

    unload(&p);
    return number;
}
