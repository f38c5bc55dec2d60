/* Stand-in for Windows' shell32.dll: SHGetFolderPath answers CSIDL 25 (the common desktop)
   with $PUBLIC/Desktop, as Windows' %PUBLIC%\Desktop. */
#include <stdio.h>
#include <stdlib.h>

#define CSIDL_COMMON_DESKTOPDIRECTORY 25
#define MAX_PATH 260

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, unsigned dwFlags, char *pszPath)
{
    const char *pub = getenv("PUBLIC");
    if (nFolder != CSIDL_COMMON_DESKTOPDIRECTORY || pub == NULL)
        return -1;
    snprintf(pszPath, MAX_PATH, "%s/Desktop", pub);
    return 0;
}
