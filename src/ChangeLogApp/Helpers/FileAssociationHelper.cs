using Microsoft.Win32;

namespace ChangeLogApp.Helpers;

public static class FileAssociationHelper
{
    private const string Extension = ".chlog";
    private const string ProgId = "ChangeLogApp.chlog";

    /// <summary>
    /// Registers .chlog for the current user, so that opening such a file starts this program with
    /// the file's path as its argument.
    /// </summary>
    public static void RegisterFileAssociation()
    {
        using (var extension = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Extension}"))
            extension.SetValue(string.Empty, ProgId);

        using var command = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}\shell\open\command");
        command.SetValue(string.Empty, $"\"{Application.ExecutablePath}\" \"%1\"");
    }
}
