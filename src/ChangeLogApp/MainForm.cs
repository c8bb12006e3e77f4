using System.IO;
using Microsoft.Web.WebView2.WinForms;

namespace ChangeLogApp
{
    public class MainForm : Form
    {
        public WebView2 WebView { get; private set; }

        public MainForm()
        {
            Text = "ChangeLog Manager";
            Width = 1100;
            Height = 700;
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterScreen;

            // Set form + taskbar icon from ico file
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                        "Assets", "Icons", "icon.ico");
            // Without the icon file the form keeps the default icon instead of failing.
            if (File.Exists(iconPath))
                Icon = new Icon(iconPath);

            WebView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(WebView);
        }

        public async Task InitializeAsync()
        {
            // Use a consistent data folder so the WebView2 environment never changes
            // between runs or when launched from a different directory (e.g. double-clicking a .chlog file)
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ChangeLogApp", "WebView2");

            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, userDataFolder);
            // The environment must be created and awaited before CoreWebView2 is used, since it is
            // null until this completes.
            await WebView.EnsureCoreWebView2Async(env);
            WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "index.html");
            // The page is loaded from a local file URI built from the app's base directory, so
            // wwwroot must ship next to the executable.
            WebView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
        }
    }
}
