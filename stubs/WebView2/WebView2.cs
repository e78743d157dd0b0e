// Stand-in for the members of Microsoft's WebView2 that Gnosis uses. The real control needs the
// Edge runtime and Windows' own libraries; this one shows a page's text, runs no script, and
// takes the page's side of the message channel from the process's standard streams: each line
// on standard input is what the page does next, and each message to the page is a line out.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new() { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16) };

        public WebView2() => Controls.Add(page);

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Uri? Source
        {
            get => CoreWebView2?.Address;
            set => CoreWebView2.Navigate(value!.AbsoluteUri);
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>
        /// The environment argument is ignored in this stub, while the real control builds its
        /// browser from the environment it is given.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Display(string text, bool found)
        {
            page.Text = text;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(found));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Allow = 1,
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored in this stub; the real method uses them for the browser
        /// executable and the user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// These settings have no effect in this stub; in the real control they turn developer
        /// tools, the status bar and zoom on or off.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
        private readonly SynchronizationContext ui;

        private Thread? reader;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public CoreWebView2Settings Settings { get; } = new();

        public string DocumentTitle { get; private set; } = "";

        internal Uri? Address { get; private set; }

        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// The access kind is ignored in this stub, while the real mapping uses it to decide which
        /// origins may load the folder's files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            folders[hostName] = folderPath;

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        /// <summary>What the shown page does: post a message, open a pop-up, or follow a link.</summary>
        private void Page(string line)
        {
            if (line.StartsWith("{"))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Address?.AbsoluteUri ?? "about:blank", line));
            }
            else if (line.StartsWith("open "))
            {
                // This stub never checks Handled, so an unhandled request opens nothing; the real
                // control opens a pop-up window when no handler sets Handled.
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(line.Substring(5).Trim()));
            }
            else
            {
                Navigate(line);
            }
        }

        internal void Navigate(string uri)
        {
            // The page acts once the first one is shown: each line on standard input is handed to
            // the UI thread in turn, and the end of input closes nothing.
            if (reader == null)
            {
                TextReader input = Console.In;
                reader = new Thread(() =>
                {
                    for (string? line; (line = input.ReadLine()) != null;)
                    {
                        string next = line.Trim();
                        if (next.Length > 0) ui.Send(_ => Page(next), null);
                    }
                }) { IsBackground = true, Name = "WebView2 page" };
                reader.Start();
            }
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? address))
            {
                view.Display("", false);
                return;
            }
            Address = address;
            string? file = folders.TryGetValue(address.Host, out string? folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'))
                : null;
            bool found = file != null && File.Exists(file);
            string html = found ? File.ReadAllText(file) : "";
            DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).Trim();
            DocumentTitleChanged?.Invoke(this, DocumentTitle);
            string text = Regex.Replace(html, @"<(script|style|title)\b.*?</\1>|<[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            view.Display(WebUtility.HtmlDecode(Regex.Replace(text, @"\s*\n\s*", Environment.NewLine)).Trim(), found);
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }

        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

        public string Uri { get; }

        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }

        public string WebMessageAsJson { get; }
    }
}
