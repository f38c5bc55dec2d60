/* Stand-in for the vendor's HD-ShortcutHandler.dll: CreateShortcut writes a small text file at
   the shortcut path naming its target, icon and arguments. 0 on success. */
#include <stdio.h>

int CreateShortcut(const char *target, const char *shortcutName, const char *desc,
                   const char *iconPath, const char *targetArgs, int initializeCom)
{
    FILE *f = fopen(shortcutName, "w");
    if (f == NULL)
        return 1;
    fprintf(f, "target=%s\nicon=%s\nargs=%s\n", target, iconPath, targetArgs);
    return fclose(f) != 0;
}
