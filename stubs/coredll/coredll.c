/*
 * Stand-in for the TK-16L controller's coredll.dll (Windows CE), for running the updater under
 * Mono on Linux. Built as libcoredll.so, which Mono loads for DllImport("coredll.dll") from beside
 * the exe or from LD_LIBRARY_PATH. It holds only the three functions the updater calls with no
 * Windows CE check: CreateProcess, which runs "cmd.exe /c <script>" as /bin/sh <script> (with '\'
 * turned into '/'), GetExitCodeProcess and CloseHandle.
 */
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>

#define STILL_ACTIVE 0x103

extern char **environ;

/* The updater's ProcessInfo class. */
typedef struct {
    void *hProcess;
    void *hThread;
    int32_t ProcessId;
    int32_t ThreadId;
} ProcessInfo;

/* The last child that was reaped, so that its exit code can be asked for again. */
static pid_t ended_pid;
static int32_t ended_code;

int CreateProcess(const char *imageName, const char *cmdLine, void *processAttributes,
                  void *threadAttributes, int inheritHandles, int32_t creationFlags,
                  void *environment, void *currentDir, unsigned char *startupInfo, ProcessInfo *pi)
{
    if (imageName == NULL || strcmp(imageName, "cmd.exe") != 0 || cmdLine == NULL ||
        strncmp(cmdLine, "/c ", 3) != 0)
        return 0;

    char *script = strdup(cmdLine + 3);
    if (script == NULL)
        return 0;
    for (char *c = script; *c; c++)
        if (*c == '\\')
            *c = '/';

    char *argv[] = { "sh", script, NULL };
    pid_t pid;
    int failed = posix_spawn(&pid, "/bin/sh", NULL, NULL, argv, environ);
    free(script);
    if (failed)
        return 0;

    pi->hProcess = (void *)(intptr_t)pid;
    pi->hThread = NULL;
    pi->ProcessId = pid;
    pi->ThreadId = 0;
    return 1;
}

/* Gives STILL_ACTIVE while the child runs and its exit code once it has ended. */
int GetExitCodeProcess(void *handle, int32_t *exitCode)
{
    pid_t pid = (pid_t)(intptr_t)handle;
    if (pid != ended_pid) {
        int status;
        pid_t r = waitpid(pid, &status, WNOHANG);
        if (r == 0) {
            *exitCode = STILL_ACTIVE;
            return 1;
        }
        if (r != pid)
            return 0;
        ended_pid = pid;
        ended_code = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
    }
    *exitCode = ended_code;
    return 1;
}

/* Lets go of a process handle from CreateProcess; the thread handle it gives is NULL. */
int CloseHandle(void *handle)
{
    pid_t pid = (pid_t)(intptr_t)handle;
    if (pid == 0)
        return 0;
    if (pid == ended_pid)
        ended_pid = 0;
    return 1;
}
