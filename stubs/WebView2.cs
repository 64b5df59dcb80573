// Stand-in for Microsoft Edge WebView2 (the Microsoft.Web.WebView2 package), compiled only where the
// real control cannot run. It holds only the members that DiaryWindow uses and does the engine's part
// for it. The page's side is this process's standard input and output: a line starting with "{" is a
// message the page posts, any other line is a link the user clicked. Messages to the page, scripts and
// the status of each load are written to standard output, one line each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment is ignored and the call finishes at once; the real control starts a
            // browser process and completes later.
            CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
            return Task.FromResult(true);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        // The page takes every key, as the browser does, so Mono's form does not keep the arrows for
        // moving between controls.
        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2HostResourceAccessKind { DenyCors = 2 }

    public enum CoreWebView2PermissionState { Deny = 2 }

    public enum CoreWebView2WebResourceContext { All = 0 }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // A null folder throws here, while the real call falls back to a default user data
            // folder.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            // The content and headers are dropped; only the status and reason are kept, to be
            // printed.
            return new CoreWebView2WebResourceResponse { StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings are stored but change nothing in this stub, unlike the real browser.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool userInitiated) { Uri = uri; IsUserInitiated = userInitiated; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool filtered;
        string document = "about:blank";

        internal CoreWebView2(SynchronizationContext ui)
        {
            // The page's lines are read on a background thread and handled on the UI thread.
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string text = line;
                    ui.Post(state => FromPage(text), null);
                }
            }) { IsBackground = true }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // The placeholder page opens no windows, asks for no permissions and starts no downloads.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting { add { } remove { } }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here.
            folders[hostName] = folderPath;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // The filter's address and context are ignored: once any filter is added, every
            // navigation in this stub goes to WebResourceRequested, where the real control raises
            // it only for requests that match a filter.
            filtered = true;
        }

        public void Navigate(string uri)
        {
            Load(uri, false);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine(webMessageAsJson);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine(javaScript);
            // Always answers the JSON null, where the real call gives the script's result as JSON.
            return Task.FromResult("null");
        }

        void FromPage(string line)
        {
            if (line.StartsWith("{", StringComparison.Ordinal))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(document, line));
            }
            else { Load(line.Trim(), true); }
        }

        void Load(string uri, bool userInitiated)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { return; }
            if (filtered)
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs(uri);
                WebResourceRequested?.Invoke(this, requested);
                if (requested.Response != null)
                {
                    Console.WriteLine(requested.Response.StatusCode + " " + requested.Response.ReasonPhrase + " " + uri);
                    return;
                }
            }
            Uri address;
            string folder;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out address) || !folders.TryGetValue(address.Host, out folder) ||
                !File.Exists(Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath.TrimStart('/')))))
            {
                Console.WriteLine("404 Not Found " + uri);
                return;
            }
            document = address.AbsoluteUri;
            Console.WriteLine("200 OK " + document);
        }
    }
}
