using ChangeLogApp;
using ChangeLogApp.Helpers;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Register .chlog file association
        FileAssociationHelper.RegisterFileAssociation();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif

        var form = new MainForm();
        var controller = new AppController();

        form.Load += async (s, e) =>
        {
            await form.InitializeAsync();
            // The controller attaches only after InitializeAsync, since Attach subscribes on
            // CoreWebView2, which exists only once the WebView2 environment is ready.
            controller.Attach(form.WebView);

            // Open file if launched via double-click association
            if (args.Length > 0 && args[0].EndsWith(".chlog", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first argument is considered, and only when it ends in .chlog,
                // case-insensitively.
                controller.OpenFileFromArgs(args[0]);
            }
        };

        Application.Run(form);
    }
}
