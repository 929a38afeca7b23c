/* Stand-in plumbing for the default browser, loaded with LD_PRELOAD into the launcher.
 * Mono 6.8 shell-executes a URL only when a file named by the URL exists: it looks for
 * <folder>/http://host/... and never reaches its xdg-open fallback. Here such a path is answered
 * as the browser stand-in that $BROWSER names, and executing it runs $BROWSER with the URL. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static const char *url_in(const char *path) {
  const char *found = path ? strstr(path, "/http:/") : NULL;
  if (!found && path) found = strstr(path, "/https:/");
  return found && getenv("BROWSER") ? found + 1 : NULL;
}

int access(const char *path, int mode) {
  int (*real)(const char *, int) = dlsym(RTLD_NEXT, "access");
  return real(url_in(path) ? getenv("BROWSER") : path, mode);
}

int stat(const char *path, struct stat *buffer) {
  int (*real)(const char *, struct stat *) = dlsym(RTLD_NEXT, "stat");
  return real(url_in(path) ? getenv("BROWSER") : path, buffer);
}

int execve(const char *path, char *const argv[], char *const envp[]) {
  int (*real)(const char *, char *const[], char *const[]) = dlsym(RTLD_NEXT, "execve");
  const char *url = url_in(path);
  if (!url) return real(path, argv, envp);
  char *const browser[] = { getenv("BROWSER"), (char *)url, NULL };
  return real(browser[0], browser, envp);
}
