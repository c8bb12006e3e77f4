/*
 * Holds one remembered file's shown name, full path and last-opened time.
 */
namespace ChangeLogApp.Models;

public class RecentFileRecord
{
    public string DisplayName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public DateTime LastOpenedAt { get; set; }
}
