/*
 * Maps changelog entries and their child items onto a SQLite file and brings files created by
 * older schemas up to the current layout. The path is given to the constructor and only used once
 * EF Core configures the context. EnsureCreatedAndUpgraded must run before other use: it creates a
 * missing database, then opens one connection that the column check and the raw SQL upgrade steps
 * share, and closes it even when a step throws.
 */
using Microsoft.EntityFrameworkCore;
using System.Data.Common;

namespace ChangeLogApp.Models;

public class AppDbContext : DbContext
{
    /// <summary>
    /// File path that OnConfiguring places into the SQLite connection string.
    /// </summary>
    private readonly string _dbPath;

    public DbSet<ChangelogEntry> Entries { get; set; } = null!;
    public DbSet<ChangelogEntryItem> EntryItems { get; set; } = null!;

    public AppDbContext(string dbPath)
    {
        _dbPath = dbPath;
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite($"Data Source={_dbPath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ChangelogEntry>(entity =>
        {
            entity.ToTable("Entries");
            entity.Property(entry => entry.Title).HasDefaultValue(string.Empty);
            entity.Property(entry => entry.Description).HasDefaultValue(string.Empty);
            // Cascade delete removes an entry's items with it, both in tracked graphs and via the
            // foreign key in the database.
            entity.HasMany(entry => entry.Items)
                .WithOne(item => item.Entry)
                .HasForeignKey(item => item.ChangelogEntryId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ChangelogEntryItem>(entity =>
        {
            entity.ToTable("EntryItems");
            entity.Property(item => item.Type).HasDefaultValue(string.Empty);
            entity.Property(item => item.Description).HasDefaultValue(string.Empty);
        });
    }

    /// <summary>
    /// EnsureCreated only builds the schema when the database is missing, so the following steps
    /// upgrade existing files. Each step can run on every load without changing an up-to-date file.
    /// </summary>
    public void EnsureCreatedAndUpgraded()
    {
        Database.EnsureCreated();
        Database.OpenConnection();

        try
        {
            EnsureEntryColumns();
            CreateEntryItemsTable();
            CreateEntryItemsIndex();
        }
        finally
        {
            Database.CloseConnection();
        }
    }

    private void EnsureEntryColumns()
    {
        if (!ColumnExists("Entries", "Title"))
        {
            // SQLite needs a default to add a NOT NULL column to a table that already holds rows.
            Database.ExecuteSqlRaw("ALTER TABLE Entries ADD COLUMN Title TEXT NOT NULL DEFAULT ''; ");
        }
    }

    private void CreateEntryItemsTable()
    {
        // The columns and cascade rule mirror the model mapping, so the table looks the same
        // whether it was made here or by EnsureCreated.
        Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS EntryItems (
                    Id INTEGER NOT NULL CONSTRAINT PK_EntryItems PRIMARY KEY AUTOINCREMENT,
                    ChangelogEntryId INTEGER NOT NULL,
                    Type TEXT NOT NULL DEFAULT '',
                    Description TEXT NOT NULL DEFAULT '',
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    CONSTRAINT FK_EntryItems_Entries_ChangelogEntryId
                        FOREIGN KEY (ChangelogEntryId) REFERENCES Entries (Id) ON DELETE CASCADE
                );");
    }

    private void CreateEntryItemsIndex()
    {
        Database.ExecuteSqlRaw("CREATE INDEX IF NOT EXISTS IX_EntryItems_ChangelogEntryId ON EntryItems (ChangelogEntryId);");
    }

    private bool ColumnExists(string tableName, string columnName)
    {
        // ExecuteReader needs an open connection, so this relies on EnsureCreatedAndUpgraded
        // having opened it.
        using var command = Database.GetDbConnection().CreateCommand();
        command.CommandText = "SELECT * FROM pragma_table_info($tableName);";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$tableName";
        parameter.Value = tableName;
        command.Parameters.Add(parameter);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
