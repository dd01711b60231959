/*
 * STAND-IN for the two kernel32 calls that CynoZo's IniFile makes, built into libkernel32.so off
 * Windows (Mono finds it for [DllImport("kernel32")] beside the calling assembly). It keeps the
 * Windows behaviour that IniFile relies on: a NULL section lists the section names and a NULL key
 * the entry names, each ending in NUL, then a final NUL (size - 2 when that does not fit); a value
 * comes back trimmed, or the default (size - 1 when it does not fit). Names compare without regard
 * to case. The file is plain text lines "[section]" and "key=value".
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Reads the whole file; an empty string when it does not exist. */
static char *read_file(const char *file_name)
{
    FILE *f = fopen(file_name, "rb");
    long size = 0;
    char *text;
    if (f != NULL && fseek(f, 0, SEEK_END) == 0)
    {
        size = ftell(f);
        rewind(f);
    }
    text = calloc(size + 1, 1);
    if (f != NULL)
    {
        size = (long)fread(text, 1, size, f);
        fclose(f);
    }
    text[size] = '\0';
    return text;
}

/* Trims white space at both ends of [*start, *end). */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start))
        (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1]))
        (*end)--;
}

static int same_name(const char *name, const char *start, const char *end)
{
    return strlen(name) == (size_t)(end - start) && strncasecmp(name, start, end - start) == 0;
}

/* Walks the lines; calls visit with the current section, whether the line is its header, and the
 * key and value when the line is an entry. */
typedef void (*line_visitor)(void *state, const char *line, const char *line_end, int is_header,
                            const char *section, const char *section_end,
                            const char *key, const char *key_end,
                            const char *value, const char *value_end);

static void walk(const char *text, line_visitor visit, void *state)
{
    const char *line = text, *section = NULL, *section_end = NULL;
    while (*line != '\0')
    {
        const char *line_end = line + strcspn(line, "\r\n");
        const char *start = line, *end = line_end, *key = NULL, *key_end = NULL, *value = NULL, *value_end = NULL;
        int is_header = 0;
        trim(&start, &end);
        if (start < end && *start == '[' && memchr(start, ']', end - start) != NULL)
        {
            is_header = 1;
            section = start + 1;
            section_end = memchr(start, ']', end - start);
            trim(&section, &section_end);
        }
        else if (start < end && *start != ';' && memchr(start, '=', end - start) != NULL)
        {
            key = start;
            key_end = memchr(start, '=', end - start);
            value = key_end + 1;
            value_end = end;
            trim(&key, &key_end);
            trim(&value, &value_end);
        }
        visit(state, line, line_end, is_header, section, section_end, key, key_end, value, value_end);
        line = line_end + strspn(line_end, "\r\n");
    }
}

struct query
{
    const char *section, *key;
    char *buffer;
    int size, length, full;
    const char *found, *found_end;
};

/* Adds one name to a NUL-separated list, truncating as Windows does when it does not fit. */
static void add_name(struct query *q, const char *name, const char *name_end)
{
    int n = (int)(name_end - name);
    if (q->full)
        return;
    if (q->length + n + 2 > q->size)
    {
        n = q->size - 2 - q->length;
        q->full = 1;
        if (n < 0)
        {
            q->length = q->size - 2;
            n = 0;
        }
    }
    memcpy(q->buffer + q->length, name, n);
    q->length += n;
    q->buffer[q->length++] = '\0';
}

static void visit_query(void *state, const char *line, const char *line_end, int is_header,
                       const char *section, const char *section_end,
                       const char *key, const char *key_end,
                       const char *value, const char *value_end)
{
    struct query *q = state;
    (void)line;
    (void)line_end;
    if (q->section == NULL)
    {
        if (is_header)
            add_name(q, section, section_end);
    }
    else if (section != NULL && key != NULL && same_name(q->section, section, section_end))
    {
        if (q->key == NULL)
            add_name(q, key, key_end);
        else if (q->found == NULL && same_name(q->key, key, key_end))
        {
            q->found = value;
            q->found_end = value_end;
        }
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *default_value,
                            char *buffer, int size, const char *file_name)
{
    struct query q = { section, key, buffer, size, 0, 0, NULL, NULL };
    char *text;
    const char *value, *value_end;
    int n;
    if (buffer == NULL || size <= 0)
        return 0;
    if (size < 2 && (section == NULL || key == NULL))
    {
        buffer[0] = '\0';
        return 0;
    }
    text = read_file(file_name);
    walk(text, visit_query, &q);
    if (section == NULL || key == NULL)
    {
        buffer[q.length] = '\0';
        free(text);
        return q.full ? size - 2 : (q.length > 0 ? q.length : 0);
    }
    value = q.found != NULL ? q.found : (default_value != NULL ? default_value : "");
    value_end = q.found != NULL ? q.found_end : value + strlen(value);
    n = (int)(value_end - value);
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = '\0';
    free(text);
    return n;
}

struct update
{
    const char *section, *key, *value;
    FILE *out;
    int in_section, done;
};

/* Writes the entry under the given spelling of its name. */
static void write_entry(struct update *u, const char *key, int key_length)
{
    fprintf(u->out, "%.*s=%s\n", key_length, key, u->value);
    u->done = 1;
}

static void visit_update(void *state, const char *line, const char *line_end, int is_header,
                        const char *section, const char *section_end,
                        const char *key, const char *key_end,
                        const char *value, const char *value_end)
{
    struct update *u = state;
    (void)value;
    (void)value_end;
    if (is_header)
    {
        /* Leaving the section: the entry was not there, so it goes at the section's end. */
        if (u->in_section && !u->done)
            write_entry(u, u->key, (int)strlen(u->key));
        u->in_section = same_name(u->section, section, section_end);
    }
    else if (u->in_section && !u->done && key != NULL && same_name(u->key, key, key_end))
    {
        write_entry(u, key, (int)(key_end - key));
        return;
    }
    fprintf(u->out, "%.*s\n", (int)(line_end - line), line);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file_name)
{
    struct update u = { section, key, value != NULL ? value : "", NULL, 0, 0 };
    size_t name_length = strlen(file_name);
    char *temp_name, *text;
    if (section == NULL || key == NULL)
        return 0;
    temp_name = malloc(name_length + 5);
    sprintf(temp_name, "%s.tmp", file_name);
    u.out = fopen(temp_name, "wb");
    if (u.out == NULL)
    {
        free(temp_name);
        return 0;
    }
    text = read_file(file_name);
    walk(text, visit_update, &u);
    if (u.in_section && !u.done)
        write_entry(&u, key, (int)strlen(key));
    if (!u.done)
    {
        fprintf(u.out, "[%s]\n", section);
        write_entry(&u, key, (int)strlen(key));
    }
    free(text);
    if (fclose(u.out) != 0 || rename(temp_name, file_name) != 0)
    {
        free(temp_name);
        return 0;
    }
    free(temp_name);
    return 1;
}
