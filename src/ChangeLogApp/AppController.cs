/*
 * Connects a page hosted in WebView2 to one changelog data file. The page sends JSON messages to
 * OnWebMessage, which routes each by its "action" field to a handler. The handlers create, open,
 * close, delete, back up or restore the file, or edit its entries, and each reply goes back to the
 * page as JSON through SendToJs. The current file path, the database service and the recent-files
 * list are the shared state. Most handlers finish with SendState, which resends the full view each
 * time. Messages only arrive after Attach, and Attach needs a CoreWebView2 that is already
 * initialized.
 */
using ChangeLogApp.Models;
using ChangeLogApp.Services;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace ChangeLogApp
{
    public class AppController
    {
        private readonly DatabaseService _db = new();
        private readonly FileService _fileService = new();
        private readonly RecentFilesService _recentFiles = new();

        /// <summary>
        /// Stays null until Attach runs, so any reply sent before then is dropped in SendToJs.
        /// </summary>
        private WebView2? _webView;
        /// <summary>
        /// A null value means no file is open, and SendState, HandleBackup and HandleRestore all
        /// check it.
        /// </summary>
        private string? _currentFilePath;

        public void Attach(WebView2 webView)
        {
            _webView = webView;
            // This line reads CoreWebView2, so it throws if the control has not been initialized
            // yet.
            webView.CoreWebView2.WebMessageReceived += OnWebMessage;
        }

        /// <summary>Open a file directly — used when launched via double-click file association.</summary>
        public void OpenFileFromArgs(string path) => OpenFile(path);

        // ── main message router ───────────────────────────────
        private void OnWebMessage(object? sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Parsing happens inside the try, so a message that is not valid JSON becomes an
                // error payload and does not escape the event handler.
                var json   = JObject.Parse(e.TryGetWebMessageAsString());
                var action = json["action"]?.ToString();

                switch (action)
                {
                    case "newFile":               HandleNewFile();             break;
                    case "openFile":              HandleOpenFile();            break;
                    // This call uses the default reportMissing of true, so choosing a recent file
                    // that has since vanished shows a warning.
                    case "openFileByPath":        OpenFile(json["path"]?.ToString()); break;
                    case "closeFile":             HandleCloseFile();           break;
                    case "deleteFile":            HandleDeleteFile();          break;
                    case "addEntry":              HandleAddEntry(json["data"]); break;
                    case "updateEntry":           HandleUpdateEntry(json["data"]); break;
                    // A missing or null id falls back to 0, and HandleDeleteEntry ignores it.
                    case "deleteEntry":           HandleDeleteEntry(json["id"]?.Value<int>() ?? 0); break;
                    case "backup":                HandleBackup();              break;
                    case "restore":               HandleRestore();             break;
                    case "getState":              SendState();                 break;
                    case "openUrl":
                        var url = json["url"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(url) && (url.StartsWith("http://") || url.StartsWith("https://")))
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){ UseShellExecute = true });
                        break;
                    default:
                        // An action that is missing or null produces the message "Unknown action:
                        // ".
                        SendToJs(new { error = "Unknown action: " + action });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any handler exception ends here as a bare { error } message, and state is not
                // resent.
                SendToJs(new { error = ex.Message });
            }
        }

        // ── File operations ───────────────────────────────────
        private void HandleNewFile()
        {
            var path = _fileService.CreateNewFile();
            if (path == null) { SendToJs(new { action="Cancelled" }); return; }
            LoadFile(path);
        }

        private void HandleOpenFile()
        {
            var path = _fileService.OpenExistingFile();
            if (path == null) { SendToJs(new { action="Cancelled" }); return; }
            // The path has just come from the dialog, so a missing file only updates the recent
            // list and state, with no warning.
            OpenFile(path, reportMissing: false);
        }

        private void HandleCloseFile()
        {
            _currentFilePath = null;
            _db.UnloadDatabase();
            SendState();
        }

        private void HandleDeleteFile()
        {
            if (_currentFilePath == null) return;
            var path = _currentFilePath;
            // The path is cleared and the database unloaded before the delete. That way the
            // success branch reports no file open, and on failure LoadFile reopens the same path.
            _currentFilePath = null;
            _db.UnloadDatabase();
            try
            {
                if (File.Exists(path)) File.Delete(path);
                _recentFiles.Remove(path);
                SendState();
            }
            catch (Exception ex)
            {
                SendToJs(new { action="notification", kind="error", message = $"Could not delete file:\n{ex.Message}" });
                LoadFile(path); // restore state
            }
        }

        private void HandleAddEntry(JToken? data)
        {
            if (data == null) return;
            var entry = data.ToObject<ChangelogEntry>()!;
            // The page's CreatedAt value is always replaced with the local time now.
            entry.CreatedAt = DateTime.Now;
            _db.AddEntry(entry);
            SendState();
        }

        private void HandleUpdateEntry(JToken? data)
        {
            if (data == null) return;
            var entry = data.ToObject<ChangelogEntry>()!;
            _db.UpdateEntry(entry);
            SendState();
        }

        private void HandleDeleteEntry(int id)
        {
            // Non-positive ids return with no reply, so the page receives no fresh state.
            if (id <= 0) return;
            _db.DeleteEntry(id);
            SendState();
        }

        private void HandleBackup()
        {
            if (_currentFilePath == null)
            {
                SendToJs(new { action="notification", kind="warning", message="Please open a file first." });
                return;
            }

            var dest = _fileService.SaveBackupFile(_currentFilePath);
            // Cancelling here returns silently, unlike new and open, which reply "Cancelled".
            if (dest == null) return;

            try
            {
                File.Copy(_currentFilePath, dest, overwrite: true);
                SendToJs(new { action="notification", kind="info", message="Backup saved successfully" });
            }
            catch (Exception ex)
            {
                SendToJs(new { action="notification", kind="error", message = $"Backup failed:\n{ex.Message}" });
            }
        }

        private void HandleRestore()
        {
            if (_currentFilePath == null)
            {
                SendToJs(new { action="notification", kind="warning", message="Please open a file first." });
                return;
            }

            var source = _fileService.PickRestoreFile();
            if (source == null) return;

            try
            {
                // The database is unloaded before the copy overwrites the open file, then reloaded
                // from the same path so the restored content is what gets listed.
                _db.UnloadDatabase();
                File.Copy(source, _currentFilePath, overwrite: true);
                _db.LoadDatabase(_currentFilePath);
                SendToJs(new { action="notification", kind="info", message="Restore completed — data reloaded" });
                SendState();
            }
            catch (Exception ex)
            {
                // This reloads whatever is now at the current path and resends state, so the page
                // reflects the file on disk.
                _db.LoadDatabase(_currentFilePath); // reload original
                SendToJs(new { action="notification", kind="error", message = $"Restore failed:\n{ex.Message}" });
                SendState();
            }
        }

        // ── Helpers ───────────────────────────────────────────
        private void SendState()
        {
            // With no file open, the database is not queried and an empty list is sent.
            var entries  = _currentFilePath != null ? _db.GetAllEntries() : new List<ChangelogEntry>();

            SendToJs(new
            {
                action       = "state",
                isFileOpen   = _currentFilePath != null,
                fileName     = _currentFilePath != null ? _fileService.GetFileName(_currentFilePath) : "No file open",
                recentFiles  = _recentFiles.GetRecentFiles(),
                entries      = entries
            });
        }

        private void OpenFile(string? path, bool reportMissing = true)
        {
            // A null or blank path returns without any reply to the page.
            if (string.IsNullOrWhiteSpace(path)) return;

            if (!File.Exists(path))
            {
                // The stale path is dropped from the recent list, and SendState then sends the
                // shortened list.
                _recentFiles.Remove(path);
                if (reportMissing)
                    SendToJs(new { action="notification", kind="warning", message="File no longer exists." });
                SendState();
                return;
            }

            LoadFile(path);
        }

        private void LoadFile(string path)
        {
            // The order is path, then database load, then recent list, then state. A load that
            // throws leaves the recent list unchanged and ends in the router's catch.
            _currentFilePath = path;
            _db.LoadDatabase(path);
            _recentFiles.AddOrUpdate(path);
            SendState();
        }

        private void SendToJs(object payload)
        {
            // DateTime values such as CreatedAt are written as year-month-day and 24-hour time to
            // the second, with no offset.
            var json = JsonConvert.SerializeObject(payload, new JsonSerializerSettings
            {
                DateFormatString = "yyyy-MM-dd HH:mm:ss"
            });
            _webView?.CoreWebView2.PostWebMessageAsString(json);
        }
    }
}
