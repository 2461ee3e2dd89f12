/* Stand-in for the parts of Windows' kernel32.dll that BelriRel calls (console and memory),
   built as libkernel32.so for Mono. Not Windows: a console here is a terminal, and a console
   control event is SIGINT to the processes that the caller started. */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

void *GetConsoleWindow(void)
{
    return isatty(0) || isatty(1) || isatty(2) ? (void *)1 : NULL;
}

int AllocConsole(void)
{
    return 1;
}

int SetConsoleCtrlHandler(void *handler, int add)
{
    return 1;
}

/* The service's console holds just the processes that it started: its children. */
int GenerateConsoleCtrlEvent(unsigned ctrlEvent, unsigned processGroupId)
{
    DIR *proc = opendir("/proc");
    struct dirent *e;
    if (!proc)
        return 0;
    while ((e = readdir(proc)) != NULL)
    {
        char path[300], line[512], *end;
        int ppid;
        FILE *f;
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        if ((f = fopen(path, "r")) == NULL)
            continue;
        /* pid (comm) state ppid ...: comm may hold anything, so read past its last ')'. */
        if (fgets(line, sizeof line, f) && (end = strrchr(line, ')')) && sscanf(end + 1, " %*c %d", &ppid) == 1 && ppid == getpid())
            kill(atoi(line), SIGINT);
        fclose(f);
    }
    closedir(proc);
    return 1;
}

void *GlobalFree(void *mem)
{
    free(mem);
    return NULL;
}
