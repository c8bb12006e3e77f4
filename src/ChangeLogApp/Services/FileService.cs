/*
 * Shows the native Windows open and save dialogs through P/Invoke into comdlg32 and returns the
 * chosen path, or null when the user cancels. Each public method fills a FileDialogParams struct
 * with its own title, flags and start name, then passes it by reference. The dialog writes the
 * chosen path back into the struct's File buffer.
 */
using System.Runtime.InteropServices;

namespace ChangeLogApp.Services;

public class FileService
{
    /// <summary>
    /// Description and pattern pairs are separated by null characters, as the native filter format
    /// needs.
    /// </summary>
    private const string Filter = "ChangeLog Files (*.chlog)\0*.chlog\0All Files (*.*)\0*.*\0";

    /// <summary>
    /// SetLastError is set, but nothing here reads the error, so a failure and a cancel both give
    /// null.
    /// </summary>
    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetSaveFileName(ref FileDialogParams ofn);

    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetOpenFileName(ref FileDialogParams ofn);

    public string? CreateNewFile()
    {
        // StructSize lets the API check the struct size. MaxFile must match the length of the
        // null-filled File buffer.
        var ofn = new FileDialogParams
        {
            StructSize = Marshal.SizeOf(typeof(FileDialogParams)),
            Filter = Filter,
            File = new string('\0', 260),
            MaxFile = 260,
            DefExt = "chlog",
            Flags = 0x00000802,
            Title = "Neue Datenbank anlegen"
        };

        return GetSaveFileName(ref ofn) ? ofn.File.TrimEnd('\0') : null;
    }

    public string? OpenExistingFile()
    {
        var ofn = new FileDialogParams
        {
            StructSize = Marshal.SizeOf(typeof(FileDialogParams)),
            Filter = Filter,
            File = new string('\0', 260),
            MaxFile = 260,
            Flags = 0x00001800,
            Title = "Datenbank oeffnen"
        };

        return GetOpenFileName(ref ofn) ? ofn.File : null;
    }

    /// <summary>
    /// Returns the name without folder or extension.
    /// </summary>
    public string GetFileName(string path)
    {
        return Path.GetFileNameWithoutExtension(path);
    }

    public string? SaveBackupFile(string currentPath)
    {
        // The current file name is padded with nulls to the 260-character buffer so the dialog
        // opens with it filled in. A name already 260 characters or longer is left unpadded.
        var ofn = new FileDialogParams
        {
            StructSize = Marshal.SizeOf(typeof(FileDialogParams)),
            Filter = Filter,
            File = Path.GetFileName(currentPath).PadRight(260, '\0'),
            MaxFile = 260,
            DefExt = "chlog",
            Flags = 0x00000802,
            Title = "Datenbank sichern"
        };

        return GetSaveFileName(ref ofn) ? ofn.File.TrimEnd('\0') : null;
    }

    public string? PickRestoreFile()
    {
        var ofn = new FileDialogParams
        {
            StructSize = Marshal.SizeOf(typeof(FileDialogParams)),
            Filter = Filter,
            File = new string('\0', 260),
            MaxFile = 260,
            Flags = 0x00001800,
            Title = "Datenbank wiederherstellen"
        };

        return GetOpenFileName(ref ofn) ? ofn.File : null;
    }

    /// <summary>
    /// Field order and types follow the native dialog struct; sequential layout keeps that order
    /// when marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct FileDialogParams
    {
        public int StructSize;
        public IntPtr Owner;
        public IntPtr Instance;
        public string Filter;
        public string CustomFilter;
        public int MaxCustomFilter;
        public int FilterIndex;
        public string File;
        public int MaxFile;
        public string FileTitle;
        public int MaxFileTitle;
        public string InitialDir;
        public string Title;
        public int Flags;
        public short FileOffset;
        public short FileExtension;
        public string DefExt;
        public IntPtr CustData;
        public IntPtr Hook;
        public string TemplateName;
        public IntPtr PvReserved;
        public int dwReserved;
        public int FlagsEx;
    }
}
