// Stand-in for the Microsoft.Web.WebView2 package, compiled only off Windows, where its browser
// runtime does not run. It has only the members the main window calls: instead of rendering the
// page, it names the document it was sent to, lets a person type a web message (the JSON request
// the page would post) and shows each message the program posts back.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
        public string WebMessageAsJson { get { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(message); } }
    }

    public sealed class CoreWebView2
    {
        private readonly Action<string> shown;
        private readonly Action<string> posted;
        internal CoreWebView2(Action<string> shown, Action<string> posted) { this.shown = shown; this.posted = posted; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            // Unlike WebView2, which loads the page, this stub renders nothing: it shows the first
            // 48 characters of the address with its length, or a refusal when a NavigationStarting
            // handler set Cancel.
            shown(args.Cancel ? "navigation refused (" + uri.Length + " chars)" : "document: " + uri.Substring(0, Math.Min(uri.Length, 48)) + "... (" + uri.Length + " chars)");
        }

        public void PostWebMessageAsString(string message) { posted(message); }

        internal void Receive(string message) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Label document = new Label { Dock = DockStyle.Top, Height = 24, Text = "WebView2 stand-in: type a web message and press Enter" };
        private readonly TextBox message = new TextBox { Dock = DockStyle.Fill };
        private readonly Button send = new Button { Dock = DockStyle.Right, Width = 160, Text = "Post web message" };
        private readonly TextBox replies = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            var row = new Panel { Dock = DockStyle.Top, Height = 28 };
            row.Controls.Add(message);
            row.Controls.Add(send);
            Controls.Add(replies);
            Controls.Add(row);
            Controls.Add(document);
            send.Click += delegate { Post(); };
            message.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Post(); } };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            // Unlike the real call, which starts the browser runtime and finishes later, this stub
            // makes the core at once and returns a task that is already complete; messages posted
            // back are appended to the text box instead of reaching a page.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(text => document.Text = text, text => replies.AppendText(text + Environment.NewLine));
            return Task.FromResult(0);
        }

        private void Post()
        {
            if (CoreWebView2 != null) CoreWebView2.Receive(message.Text);
        }
    }
}
