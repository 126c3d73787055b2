/* Stand-in for shell32.dll's SHGetFolderPath: the common (all users) folders the deploy tools ask
 * for are folders under $HOME/Public, created when missing. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_PATH 260
#define E_INVALIDARG 0x80070057

int SHGetFolderPath(void *hwndOwner, int csidl, void *token, unsigned int flags, char *path)
{
    const char *folder;
    const char *home = getenv("HOME");
    char *slash;
    switch (csidl & 0xFF) {
    case 0x19: folder = "Public/Desktop"; break;
    case 0x16: folder = "Public/Start Menu"; break;
    case 0x2e: folder = "Public/Documents"; break;
    case 0x36: folder = "Public/Pictures"; break;
    default: path[0] = 0; return (int)E_INVALIDARG;
    }
    snprintf(path, MAX_PATH, "%s/%s", home ? home : "", folder);
    for (slash = strchr(path + 1, '/'); slash; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        mkdir(path, 0755);
        *slash = '/';
    }
    mkdir(path, 0755);
    return 0;
}
