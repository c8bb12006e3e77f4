/*
 * Keeps a list of recently opened files as indented JSON in a per-user local application data
 * folder. The list is reread from disk on each call and rewritten after each change, so no state
 * stays in memory beyond the file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ChangeLogApp.Models;

namespace ChangeLogApp.Services;

public class RecentFilesService
{
    /// <summary>
    /// AddOrUpdate keeps at most this many records; Remove keeps the cap.
    /// </summary>
    private const int MaxItems = 10;
    private readonly string _recentFilesListPath;

    public RecentFilesService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChangeLogApp");
        Directory.CreateDirectory(folder);
        _recentFilesListPath = Path.Combine(folder, "recent_files.json");
    }

    public List<RecentFileRecord> GetRecentFiles()
    {
        return LoadRecentFiles()
            .OrderByDescending(item => item.LastOpenedAt)
            .ToList();
    }

    /// <summary>
    /// Paths are made absolute and compared ignoring case, so one file opened via different
    /// spellings stays a single record. Example: with ten records, a new path goes first and the
    /// last record in stored order is dropped.
    /// </summary>
    public void AddOrUpdate(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var normalizedPath = Path.GetFullPath(path);
        var items = LoadRecentFiles();

        // Removes an existing record first so the re-added path moves to the top.
        items.RemoveAll(item => string.Equals(item.FullPath, normalizedPath, StringComparison.OrdinalIgnoreCase));
        items.Insert(0, new RecentFileRecord
        {
            DisplayName = Path.GetFileNameWithoutExtension(normalizedPath),
            FullPath = normalizedPath,
            LastOpenedAt = DateTime.Now
        });

        SaveRecentFiles(items.Take(MaxItems).ToList());
    }

    public void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var normalizedPath = Path.GetFullPath(path);
        var items = LoadRecentFiles();
        items.RemoveAll(item => string.Equals(item.FullPath, normalizedPath, StringComparison.OrdinalIgnoreCase));
        SaveRecentFiles(items);
    }

    /// <summary>
    /// Missing, unreadable or invalid JSON all count as an empty list; the next save overwrites the
    /// file.
    /// </summary>
    private List<RecentFileRecord> LoadRecentFiles()
    {
        try
        {
            if (!File.Exists(_recentFilesListPath))
            {
                return [];
            }

            var json = File.ReadAllText(_recentFilesListPath);
            return JsonConvert.DeserializeObject<List<RecentFileRecord>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Write errors are not caught and reach the caller.
    /// </summary>
    private void SaveRecentFiles(List<RecentFileRecord> items)
    {
        var json = JsonConvert.SerializeObject(items, Formatting.Indented);
        File.WriteAllText(_recentFilesListPath, json);
    }
}
