/*
 * Stand-in for the Windows file dialogs (comdlg32), which cannot run outside Windows.
 * It asks on standard error and reads the answer, one line, from standard input:
 * an empty line or the end of input is Cancel.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define OFN_PATHMUSTEXIST 0x800
#define OFN_FILEMUSTEXIST 0x1000

/* Field for field as FileService's FileDialogParams; Mono passes the strings as UTF-8. */
typedef struct {
    int32_t StructSize;
    void *Owner;
    void *Instance;
    const char *Filter;
    char *CustomFilter;
    int32_t MaxCustomFilter;
    int32_t FilterIndex;
    char *File;
    int32_t MaxFile;
    char *FileTitle;
    int32_t MaxFileTitle;
    const char *InitialDir;
    const char *Title;
    int32_t Flags;
    int16_t FileOffset;
    int16_t FileExtension;
    const char *DefExt;
    void *CustData;
    void *Hook;
    const char *TemplateName;
    void *PvReserved;
    int32_t dwReserved;
    int32_t FlagsEx;
} FileDialogParams;

/* Reads one line byte by byte, so that nothing after it is taken from the input. */
static void read_line(char *line, size_t size)
{
    size_t length = 0;
    char c;
    while (read(STDIN_FILENO, &c, 1) == 1 && c != '\n') {
        if (length + 1 < size)
            line[length++] = c;
    }
    if (length > 0 && line[length - 1] == '\r')
        length--;
    line[length] = '\0';
}

static int exists(const char *path, int folder)
{
    struct stat info;
    return stat(path, &info) == 0 && (folder ? S_ISDIR(info.st_mode) : S_ISREG(info.st_mode));
}

static int show_dialog(FileDialogParams *ofn)
{
    char answer[4096];
    for (;;) {
        fprintf(stderr, "%s", ofn->Title ? ofn->Title : "");
        if (ofn->File && ofn->File[0])
            fprintf(stderr, " [%s]", ofn->File);
        fprintf(stderr, ": ");
        fflush(stderr);

        read_line(answer, sizeof answer);
        if (answer[0] == '\0')
            return 0;

        const char *name = strrchr(answer, '/');
        name = name ? name + 1 : answer;
        if (!strchr(name, '.') && ofn->DefExt && ofn->DefExt[0]
            && strlen(answer) + strlen(ofn->DefExt) + 2 <= sizeof answer) {
            strcat(answer, ".");
            strcat(answer, ofn->DefExt);
        }

        if (ofn->Flags & OFN_PATHMUSTEXIST) {
            char folder[sizeof answer];
            strcpy(folder, answer);
            char *slash = strrchr(folder, '/');
            if (slash) {
                *(slash == folder ? slash + 1 : slash) = '\0';
                if (!exists(folder, 1)) {
                    fprintf(stderr, "The folder %s does not exist.\n", folder);
                    continue;
                }
            }
        }
        if ((ofn->Flags & OFN_FILEMUSTEXIST) && !exists(answer, 0)) {
            fprintf(stderr, "The file %s does not exist.\n", answer);
            continue;
        }

        size_t length = strlen(answer);
        if (length > (size_t)ofn->MaxFile - 1)
            length = (size_t)ofn->MaxFile - 1;
        memcpy(ofn->File, answer, length);
        ofn->File[length] = '\0';
        return 1;
    }
}

int GetOpenFileName(FileDialogParams *ofn) { return show_dialog(ofn); }

int GetSaveFileName(FileDialogParams *ofn) { return show_dialog(ofn); }
