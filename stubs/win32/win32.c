/*
 * Stand-in for the Windows API calls (kernel32, advapi32) that Mono and .NET on Linux lack.
 * Built with gcc as libkernel32.so and libadvapi32.so; Mono finds them through <dllmap>, .NET
 * under its probing names. Strings are UTF-8 (CharSet.Ansi/Auto on Linux).
 *  - GetPrivateProfileString/WritePrivateProfileString: Windows INI semantics (sections and keys
 *    case-insensitive, whitespace trimmed, the default when the file or key is missing).
 *  - SetSystemTime records the time it was asked to set in SetSystemTime.log (working folder)
 *    and never changes the machine's clock.
 *  - CreateProcess starts the command line (a .exe with mono) detached and returns its process id;
 *    CloseHandle has nothing to close.
 *  - LogonUser, CreateProcessWithLogonW, CreateProcessAsUser (a sign-in service) always refuse.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/wait.h>

typedef struct { char *text; size_t len; } buffer;

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(n + 1);
    size_t got = fread(text, 1, n, f);
    text[got] = 0;
    fclose(f);
    if (got >= 3 && (unsigned char)text[0] == 0xEF && (unsigned char)text[1] == 0xBB && (unsigned char)text[2] == 0xBF)
        memmove(text, text + 3, got - 2);
    return text;
}

/* Trims [start, end) of spaces, tabs and CR. */
static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start)) (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1])) (*end)--;
}

static int same(const char *a, const char *a_end, const char *b)
{
    size_t n = strlen(b);
    return (size_t)(a_end - a) == n && strncasecmp(a, b, n) == 0;
}

/* Finds key in section; returns the value span, or 0 when missing. */
static int lookup(const char *text, const char *section, const char *key, const char **value, const char **value_end)
{
    int in_section = 0;
    for (const char *line = text; line && *line;)
    {
        const char *eol = strchr(line, '\n');
        const char *end = eol ? eol : line + strlen(line);
        const char *s = line, *e = end;
        trim(&s, &e);
        if (s < e && *s == '[')
        {
            const char *close = memchr(s, ']', e - s);
            if (close) { const char *ns = s + 1, *ne = close; trim(&ns, &ne); in_section = same(ns, ne, section); }
        }
        else if (in_section && s < e && *s != ';')
        {
            const char *eq = memchr(s, '=', e - s);
            if (eq)
            {
                const char *ks = s, *ke = eq, *vs = eq + 1, *ve = e;
                trim(&ks, &ke);
                trim(&vs, &ve);
                if (same(ks, ke, key))
                {
                    if (ve - vs >= 2 && ((*vs == '"' && ve[-1] == '"') || (*vs == '\'' && ve[-1] == '\''))) { vs++; ve--; }
                    *value = vs; *value_end = ve;
                    return 1;
                }
            }
        }
        line = eol ? eol + 1 : NULL;
    }
    return 0;
}

static unsigned copy_out(const char *s, size_t n, char *out, unsigned size)
{
    if (!out || size == 0) return 0;
    if (n > size - 1) n = size - 1;
    memcpy(out, s, n);
    out[n] = 0;
    return (unsigned)n;
}

unsigned GetPrivateProfileString(const char *section, const char *key, const char *def, char *out, unsigned size, const char *path)
{
    char *text = read_file(path);
    const char *vs, *ve;
    unsigned n;
    if (text && section && key && lookup(text, section, key, &vs, &ve))
        n = copy_out(vs, ve - vs, out, size);
    else
    {
        const char *ds = def ? def : "", *de = ds + strlen(ds);
        while (de > ds && isspace((unsigned char)de[-1])) de--;
        n = copy_out(ds, de - ds, out, size);
    }
    free(text);
    return n;
}
unsigned GetPrivateProfileStringA(const char *s, const char *k, const char *d, char *o, unsigned n, const char *p)
{ return GetPrivateProfileString(s, k, d, o, n, p); }

static void append(buffer *b, const char *s, size_t n)
{
    b->text = realloc(b->text, b->len + n + 1);
    memcpy(b->text + b->len, s, n);
    b->len += n;
    b->text[b->len] = 0;
}

/* Sets, adds or (value NULL) deletes key in section; key NULL deletes the whole section. */
int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    if (!section || !path) return 0;
    char *text = read_file(path);
    buffer out = { NULL, 0 };
    int in_section = 0, found_section = 0, done = 0;
    const char *nl = (text && strstr(text, "\r\n")) ? "\r\n" : "\n";
    for (const char *line = text; line && *line;)
    {
        const char *eol = strchr(line, '\n');
        const char *next = eol ? eol + 1 : line + strlen(line);
        const char *s = line, *e = eol ? eol : next;
        trim(&s, &e);
        int keep = 1;
        if (s < e && *s == '[')
        {
            if (in_section && !done && key && value)
            {
                append(&out, key, strlen(key)); append(&out, "=", 1); append(&out, value, strlen(value)); append(&out, nl, strlen(nl));
                done = 1;
            }
            const char *close = memchr(s, ']', e - s);
            const char *ns = s + 1, *ne = close ? close : e;
            trim(&ns, &ne);
            in_section = same(ns, ne, section);
            found_section |= in_section;
            if (in_section && !key) keep = 0;
        }
        else if (in_section)
        {
            if (!key) keep = 0;
            else
            {
                const char *eq = memchr(s, '=', e - s);
                const char *ks = s, *ke = eq ? eq : e;
                trim(&ks, &ke);
                if (eq && *s != ';' && same(ks, ke, key))
                {
                    keep = 0;
                    if (value && !done)
                    {
                        append(&out, key, strlen(key)); append(&out, "=", 1); append(&out, value, strlen(value)); append(&out, nl, strlen(nl));
                        done = 1;
                    }
                }
            }
        }
        if (keep)
        {
            append(&out, line, next - line);
            if (!eol) append(&out, nl, strlen(nl));
        }
        line = *next ? next : NULL;
    }
    if (key && value && !done)
    {
        if (!found_section)
        {
            append(&out, "[", 1); append(&out, section, strlen(section)); append(&out, "]", 1); append(&out, nl, strlen(nl));
        }
        else if (in_section) { /* the section is the last one: the key goes at the end */ }
        append(&out, key, strlen(key)); append(&out, "=", 1); append(&out, value, strlen(value)); append(&out, nl, strlen(nl));
    }
    free(text);
    /* Written beside the file, then renamed over it, so a reader never sees half a file. */
    size_t plen = strlen(path);
    char *tmp = malloc(plen + 32);
    snprintf(tmp, plen + 32, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    int ok = f && fwrite(out.text ? out.text : "", 1, out.len, f) == out.len;
    if (f) fclose(f);
    ok = ok && rename(tmp, path) == 0;
    if (!ok) unlink(tmp);
    free(tmp);
    free(out.text);
    return ok;
}
int WritePrivateProfileStringA(const char *s, const char *k, const char *v, const char *p)
{ return WritePrivateProfileString(s, k, v, p); }

typedef struct { unsigned short year, month, day_of_week, day, hour, minute, second, milliseconds; } SYSTEMTIME;

int SetSystemTime(const SYSTEMTIME *time)
{
    FILE *f = fopen("SetSystemTime.log", "a");
    if (!f) return 0;
    fprintf(f, "%04u-%02u-%02uT%02u:%02u:%02u.%03uZ\n", time->year, time->month, time->day,
            time->hour, time->minute, time->second, time->milliseconds);
    fclose(f);
    return 1;
}

/* The sign-in service is not rebuilt: every logon is refused (ERROR_LOGON_FAILURE). */
int LogonUser(void) { return 0; }
int LogonUserW(void) { return 0; }
int CreateProcessWithLogonW(void) { return 0; }
int CreateProcessAsUser(void) { return 0; }
int CreateProcessAsUserW(void) { return 0; }

typedef struct { void *process; void *thread; int process_id; int thread_id; } PROCESS_INFORMATION;

/* Splits a Windows command line: arguments by spaces, "..." quoted. */
static char **split_command_line(const char *line, int *count)
{
    char **argv = calloc(strlen(line) + 3, sizeof(char *));
    int n = 0;
    const char *p = line;
    while (*p)
    {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        buffer arg = { NULL, 0 };
        append(&arg, "", 0);
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++)
        {
            if (*p == '"') quoted = !quoted;
            else append(&arg, p, 1);
        }
        argv[n++] = arg.text;
    }
    *count = n;
    return argv;
}

int CreateProcess(const char *application, const char *command_line, void *process_attributes, void *thread_attributes,
                  int inherit_handles, int creation_flags, void *environment, const char *current_directory,
                  void *startup_info, PROCESS_INFORMATION *info)
{
    int count;
    char **args = split_command_line(command_line ? command_line : application, &count);
    if (count == 0) return 0;
    size_t len = strlen(args[0]);
    int mono = len > 4 && strcasecmp(args[0] + len - 4, ".exe") == 0;
    char **argv = calloc(count + 2, sizeof(char *));
    int a = 0;
    if (mono) argv[a++] = "mono";
    for (int i = 0; i < count; i++) argv[a++] = args[i];
    int pipe_fd[2];
    if (pipe(pipe_fd) != 0) return 0;
    /* Started twice removed, so it never stays behind as a zombie of the caller. */
    pid_t child = fork();
    if (child == 0)
    {
        setsid();
        pid_t grandchild = fork();
        if (grandchild == 0)
        {
            close(pipe_fd[0]);
            close(pipe_fd[1]);
            if (current_directory && chdir(current_directory) != 0) _exit(127);
            execvp(argv[0], argv);
            _exit(127);
        }
        if (write(pipe_fd[1], &grandchild, sizeof grandchild) != sizeof grandchild) _exit(1);
        _exit(0);
    }
    close(pipe_fd[1]);
    pid_t pid = -1;
    if (child > 0)
    {
        if (read(pipe_fd[0], &pid, sizeof pid) != sizeof pid) pid = -1;
        waitpid(child, NULL, 0);
    }
    close(pipe_fd[0]);
    for (int i = 0; i < count; i++) free(args[i]);
    free(args);
    free(argv);
    if (pid <= 0) return 0;
    memset(info, 0, sizeof *info);
    info->process_id = pid;
    return 1;
}
int CreateProcessA(const char *a, const char *c, void *pa, void *ta, int ih, int cf, void *e, const char *d, void *si, PROCESS_INFORMATION *pi)
{ return CreateProcess(a, c, pa, ta, ih, cf, e, d, si, pi); }

int CloseHandle(void *handle) { return 1; }
