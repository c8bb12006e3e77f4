/*
 * Holds the single open database context and performs all entry reads and writes through it.
 * LoadDatabase must come first; every other public method goes through Context, which throws while
 * nothing is loaded. Writes pass through NormalizeEntry, which trims text and reduces types to the
 * allowed list. Reads go through GetDisplayItems, which turns an item-less entry with its own Type
 * and Description into one displayed item.
 */
using ChangeLogApp.Models;
using Microsoft.EntityFrameworkCore;

namespace ChangeLogApp.Services;

public class DatabaseService
{
    /// <summary>
    /// Whitelist for item and entry types; NormalizeType returns the stored spelling of a match.
    /// </summary>
    private static readonly string[] AllowedTypes = [Strings.x(), Strings.Y(), Strings.y(), Strings.Z()];

    private AppDbContext? _context;

    private AppDbContext Context =>
        _context ?? throw new InvalidOperationException("Es ist keine Datenbank geoeffnet.");

    /// <summary>
    /// The previous context is disposed before being replaced, and the schema upgrade runs on every
    /// load.
    /// </summary>
    public void LoadDatabase(string dbPath)
    {
        _context?.Dispose();
        _context = new AppDbContext(dbPath);
        Context.EnsureCreatedAndUpgraded();
    }

    public void UnloadDatabase()
    {
        _context?.Dispose();
        _context = null;
    }

    /// <summary>
    /// Entries are read without change tracking, so editing the returned objects never affects the
    /// context. Order is newest date first, then newest creation time.
    /// </summary>
    public List<ChangelogEntry> GetAllEntries()
    {
        var entries = Context.Entries
            .AsNoTracking()
            .Include(entry => entry.Items)
            .OrderByDescending(entry => entry.Date)
            .ThenByDescending(entry => entry.CreatedAt)
            .ToList();

        foreach (var entry in entries)
        {
            // Entries with stored items show only those with a non-blank description, ordered by
            // SortOrder, then Id.
            entry.Items = GetDisplayItems(entry)
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Id)
                .ToList();
        }

        return entries;
    }

    public void AddEntry(ChangelogEntry entry)
    {
        NormalizeEntry(entry);
        Context.Entries.Add(entry);
        Context.SaveChanges();
    }

    /// <summary>
    /// Item rows are never edited in place: the old rows are deleted and new ones inserted.
    /// SortOrder is renumbered here without gaps. Example: items valid, blank, valid get SortOrder
    /// 0 and 2 from NormalizeEntry, then 0 and 1 here.
    /// </summary>
    public void UpdateEntry(ChangelogEntry entry)
    {
        NormalizeEntry(entry);

        var existing = Context.Entries
            .Include(stored => stored.Items)
            .FirstOrDefault(stored => stored.Id == entry.Id);

        if (existing == null)
        {
            // Unlike DeleteEntry, an unknown id throws here.
            throw new InvalidOperationException("Der ausgewaehlte Eintrag wurde nicht gefunden.");
        }

        existing.Version = entry.Version;
        existing.Date = entry.Date;
        existing.Title = entry.Title;
        existing.Description = entry.Description;
        existing.Type = entry.Type;
        Context.EntryItems.RemoveRange(existing.Items);
        existing.Items = entry.Items
            .Select((item, index) => new ChangelogEntryItem
            {
                Type = item.Type,
                Description = item.Description,
                SortOrder = index
            })
            .ToList();

        Context.SaveChanges();
    }

    public void DeleteEntry(int id)
    {
        // Deleting an unknown id silently does nothing.
        var entry = Context.Entries
            .Include(stored => stored.Items)
            .FirstOrDefault(stored => stored.Id == id);

        if (entry == null)
        {
            return;
        }

        Context.Entries.Remove(entry);
        Context.SaveChanges();
    }

    /// <summary>
    /// Version, Title and Description must be non-null, since Trim is called on them. SortOrder is
    /// assigned before filtering, so dropped items leave gaps. Items whose type is not allowed or
    /// whose description is blank are dropped.
    /// </summary>
    private static void NormalizeEntry(ChangelogEntry entry)
    {
        entry.Version = entry.Version.Trim();
        entry.Title = entry.Title.Trim();
        entry.Description = entry.Description.Trim();
        entry.Type = NormalizeType(entry.Type);

        var items = entry.Items ?? [];
        entry.Items = items
            .Select((item, index) => new ChangelogEntryItem
            {
                Type = NormalizeType(item.Type),
                Description = item.Description.Trim(),
                SortOrder = index
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Type) && !string.IsNullOrWhiteSpace(item.Description))
            .ToList();
    }

    private static IEnumerable<ChangelogEntryItem> GetDisplayItems(ChangelogEntry entry)
    {
        if (entry.Items.Count > 0)
        {
            return entry.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.Description));
        }

        // Entry-level Type and Description become a single item with SortOrder 0.
        if (!string.IsNullOrWhiteSpace(entry.Type) && !string.IsNullOrWhiteSpace(entry.Description))
        {
            return [
                new ChangelogEntryItem
                {
                    Type = NormalizeType(entry.Type),
                    Description = entry.Description,
                    SortOrder = 0
                }
            ];
        }

        return [];
    }

    /// <summary>
    /// A null, blank or unknown type yields an empty string. A match ignores case and surrounding
    /// spaces and returns the whitelist's own spelling.
    /// </summary>
    private static string NormalizeType(string? type)
    {
        return AllowedTypes.FirstOrDefault(item => string.Equals(item, type?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? string.Empty;
    }
}
