/*
 * Stores one changelog entry. Items holds its child lines, while Type and Description are the
 * entry-level fields that display code falls back on.
 */
namespace ChangeLogApp.Models;

public class ChangelogEntry
{
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public List<ChangelogEntryItem> Items { get; set; } = [];
}
