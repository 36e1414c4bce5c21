/*
 * Stand-in for the WebView2 control and its runtime (Microsoft Edge), which do not run on Linux
 * under Mono. It is compiled in place of the Microsoft.Web.WebView2 package off Windows and holds
 * only the types and members that PlayerWindow uses, under the package's names. It renders no page:
 * the control shows the page's address, a log of what the program sent to the page, and one input
 * line. Enter makes the line something the current page does (see CoreWebView2.Perform).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; private set; }

        /// <summary>
        /// The runtime keeps its browser profile in the user data folder, so the folder is created
        /// here, and a profile move has something to copy.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment(Directory.CreateDirectory(userDataFolder).FullName));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        Disconnected = 11,
        OperationCanceled = 14
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1
    }

    public class CoreWebView2FrameInfo
    {
        internal CoreWebView2FrameInfo(string source) { Source = source; }
        public string Source { get; private set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess; HttpStatusCode = httpStatusCode; WebErrorStatus = webErrorStatus;
        }
        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) { IsNewDocument = isNewDocument; }
        public bool IsNewDocument { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated, CoreWebView2FrameInfo originalSourceFrameInfo)
        {
            Uri = uri; IsUserInitiated = isUserInitiated; OriginalSourceFrameInfo = originalSourceFrameInfo;
        }
        public string Uri { get; private set; }
        public bool IsUserInitiated { get; private set; }
        public CoreWebView2FrameInfo OriginalSourceFrameInfo { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        /// <summary>
        /// The page's input line posts only strings, so this never throws the runtime's
        /// ArgumentException for other messages.
        /// </summary>
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly List<string> documentScripts = new List<string>();
        private bool offline;
        private bool gameShown;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; Source = "about:blank"; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        /// <summary>
        /// The stand-in runs in the program's own process.
        /// </summary>
        public uint BrowserProcessId
        {
            get { using (Process self = Process.GetCurrentProcess()) { return (uint)self.Id; } }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            view.Log("script for every document, " + javaScript.Length + " characters");
            return Task.FromResult(documentScripts.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Runs no script: the answer is the JSON that the page's one query, whether a game is
        /// shown, would give.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            view.Log("script: " + javaScript);
            return Task.FromResult(gameShown ? "true" : "false");
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            view.Log("message: " + webMessageAsString);
        }

        public void Navigate(string uri)
        {
            Uri address;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out address)) throw new ArgumentException("Invalid address.", "uri");
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, 0, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            Source = uri;
            view.ShowAddress(uri);
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(true));
            NavigationCompleted?.Invoke(this, offline ?
                new CoreWebView2NavigationCompletedEventArgs(false, 0, CoreWebView2WebErrorStatus.Disconnected) :
                new CoreWebView2NavigationCompletedEventArgs(true, 200, CoreWebView2WebErrorStatus.Unknown));
        }

        /// <summary>
        /// Makes an input line something the current page does: follow a link, ask for a new
        /// window, enter or leave fullscreen, show or hide the game, lose or regain the network, lose
        /// a process, or else post the line as a web message.
        /// </summary>
        internal void Perform(string line)
        {
            line = line.Trim();
            Uri address;
            if (line.Length == 0) { return; }
            if (line == "fullscreen")
            {
                ContainsFullScreenElement = !ContainsFullScreenElement;
                ContainsFullScreenElementChanged?.Invoke(this, null);
            }
            else if (line == "game") { gameShown = !gameShown; }
            else if (line == "offline") { offline = !offline; }
            else if (line == "renderer exits" || line == "browser exits")
            {
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(line == "browser exits" ?
                    CoreWebView2ProcessFailedKind.BrowserProcessExited : CoreWebView2ProcessFailedKind.RenderProcessExited));
            }
            else if (line.StartsWith("open ", StringComparison.Ordinal))
            {
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(
                    line.Substring(5).Trim(), true, new CoreWebView2FrameInfo(Source)));
            }
            else if (line.Contains("://") && System.Uri.TryCreate(line, UriKind.Absolute, out address)) { Navigate(line); }
            else { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line)); }
            view.Log("page: " + line);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly ListBox log = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(log);
            Controls.Add(address);
            Controls.Add(input);
            // Keys pressed anywhere in the control raise its own KeyDown, as they do in the browser.
            foreach (Control part in Controls) { part.KeyDown += delegate(object sender, KeyEventArgs e) { OnKeyDown(e); }; }
            input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) { return; }
                e.SuppressKeyPress = true;
                string line = input.Text;
                input.Clear();
                CoreWebView2.Perform(line);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(true);
        }

        internal void ShowAddress(string uri) { address.Text = uri; }

        internal void Log(string line) { log.TopIndex = log.Items.Add(line); }
    }
}
