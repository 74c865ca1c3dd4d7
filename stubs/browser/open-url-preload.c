/* Stand-in for the desktop shell's URL handler, loaded into Mono with LD_PRELOAD.
 * Debian's Mono 6.8 shell-executes a URL by treating it as a program path, which it
 * never finds. This library lets such a path (one that contains "http:/" or
 * "https:/") pass access() and stat(), and turns its execve() into the stand-in
 * browser named by CYTEZO_BROWSER, called with the URL. Every other call goes on
 * to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *url_in(const char *path)
{
    const char *found;
    if (path == NULL) return NULL;
    found = strstr(path, "https:/");
    return found != NULL ? found : strstr(path, "http:/");
}

static const char *browser(void)
{
    const char *value = getenv("CYTEZO_BROWSER");
    return value != NULL && value[0] != '\0' ? value : NULL;
}

int access(const char *path, int mode)
{
    static int (*next)(const char *, int);
    if (url_in(path) != NULL && browser() != NULL) return 0;
    if (next == NULL) next = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return next(path, mode);
}

int stat(const char *path, struct stat *buffer)
{
    static int (*next)(const char *, struct stat *);
    if (next == NULL) next = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    return next(url_in(path) != NULL && browser() != NULL ? browser() : path, buffer);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*next)(const char *, char *const[], char *const[]);
    if (next == NULL) next = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    if (url_in(path) != NULL && browser() != NULL) {
        char *const browser_argv[] = { (char *)browser(), (char *)url_in(path), NULL };
        return next(browser(), browser_argv, envp);
    }
    return next(path, argv, envp);
}
