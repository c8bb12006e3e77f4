// Stand-in for the WebView2 browser control, which cannot run outside Windows.
// In place of the page it reads web messages from standard input, one a line, and writes what
// the program posts to standard output, one message a line. The control shows both as text.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly ListBox _log = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };

        public WebView2()
        {
            Controls.Add(_log);
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Show(string line) => _log.Items.Add(line);
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _control;
        private Thread? _reader;

        internal CoreWebView2(WinForms.WebView2 control) => _control = control;

        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri)
        {
            _control.Show(uri);
            var address = new Uri(uri);
            if (address.IsFile && !File.Exists(address.LocalPath))
                Console.Error.WriteLine("Page not found: " + address.LocalPath);

            if (_reader != null) return;
            _reader = new Thread(ReadMessages) { IsBackground = true };
            _reader.Start();
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.Out.WriteLine(webMessageAsString);
            Console.Out.Flush();
            _control.Show(webMessageAsString);
        }

        // Reads byte by byte, so that nothing past a line's newline is taken from the input that
        // the file dialog stand-in reads its answers from.
        private void ReadMessages()
        {
            var input = Console.OpenStandardInput();
            var line = new MemoryStream();
            while (true)
            {
                var next = input.ReadByte();
                if (next != -1 && next != '\n')
                {
                    line.WriteByte((byte)next);
                    continue;
                }

                var message = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                line.SetLength(0);
                if (message.Length > 0)
                    _control.Invoke(new Action(() =>
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message))));
                if (next == -1) break;
            }

            _control.Invoke(new Action(() => _control.FindForm()?.Close()));
        }
    }
}
