using Newtonsoft.Json;

namespace ChangeLogApp.Models;

public class ChangelogEntryItem
{
    public int Id { get; set; }
    public int ChangelogEntryId { get; set; }
    /// <summary>
    /// Not sent to the page, because the entry already holds its items.
    /// </summary>
    [JsonIgnore]
    public ChangelogEntry? Entry { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
