/*
 * Hosts the diary's web page in an embedded WebView2 browser and acts as the page's only bridge to
 * the desktop. The page is served from a folder next to the executable through a virtual host
 * name. Every other network request is blocked, except a few Drive and subscription API paths and
 * inline data: or blob: URLs, and user-clicked outside links reach the system browser only if they
 * match a short allow-list. The page sends JSON messages carrying a numeric id and an action;
 * Receive dispatches each action and answers through Reply with the same id, so Initialize must
 * have created the browser core before messages arrive. A timer compares the clock with a saved
 * reminder time and raises a tray balloon.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Speech.Recognition;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CalleRix
{
    public sealed class DiaryWindow : Form
    {
        /// <summary>
        /// Virtual origin mapped onto the local diary folder in Initialize; IsLocal accepts only
        /// this host on https port 443, and messages from any other source are ignored.
        /// </summary>
        const string Origin = "https://selnelia.invalid/";
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// The raised MaxJsonLength lets large payloads such as photo exports and sync snapshots
        /// pass through both deserialization in Receive and serialization in Reply.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 160000000 };
        readonly string profile;
        readonly GoogleDriveAuth google;
        /// <summary>
        /// Created lazily by the first voice action and disposed when the window loses focus, on
        /// voiceCancel and on close.
        /// </summary>
        DiaryVoice voice;
        /// <summary>
        /// Polls every 15 seconds, so each minute of the day is seen by about four ticks and a
        /// reminder minute cannot slip past unseen.
        /// </summary>
        readonly System.Windows.Forms.Timer reminderTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        readonly NotifyIcon notification = new NotifyIcon { Icon = System.Drawing.SystemIcons.Information, Text = "My Journal Diary", Visible = true };
        /// <summary>
        /// Saved reminder time in 24-hour HH:mm form, loaded from reminder.txt in Initialize and
        /// replaced by setReminder.
        /// </summary>
        string reminder = "";
        /// <summary>
        /// Date (yyyy-MM-dd) of the last balloon shown, so the reminder fires at most once per day
        /// even though several ticks fall in the same minute.
        /// </summary>
        string lastNotice = "";

        /// <summary>
        /// 157,286,400 bytes (150 MiB), the cap on a single sync snapshot both when read and when
        /// appended.
        /// </summary>
        const int FolderLimit = 150 * 1024 * 1024;
        // Windows access rules exist only on Windows; elsewhere files and folders keep the user's defaults.
        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// A snapshot name must be solveren-, then 1 to 200 letters, digits, underscores or
        /// hyphens, then .json; \A and \z anchor the whole name, so no path separators or extra
        /// dots can get in.
        /// </summary>
        const string SnapshotName = @"\Asolveren-[A-Za-z0-9_-]{1,200}\.json\z";

        /// <summary>
        /// The default profile lives under the user's local application data folder.
        /// </summary>
        public DiaryWindow() : this(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelneliaWebView2")) { }

        /// <summary>
        /// The same profile path is handed to the Drive sign-in helper and later holds the reminder
        /// file, folder grants and the browser's user data.
        /// </summary>
        internal DiaryWindow(string localProfile)
        {
            profile = localProfile;
            google = new GoogleDriveAuth(profile);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            notification.Icon = Icon;
            Text = "My Journal Diary";
            Width = 1300; Height = 880; MinimumSize = new System.Drawing.Size(780, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(247, 248, 243);
            web.Dock = DockStyle.Fill;
            // Leaving the window stops any voice capture and tells the page it went to the
            // background; script errors are ignored because the browser may not be ready or may be
            // closing.
            Deactivate += async (sender, args) =>
            {
                if (voice != null)
                {
                    voice.Dispose();
                }
                try
                {
                    if (web.CoreWebView2 != null)
                    {
                        await web.ExecuteScriptAsync(
                            "window.dispatchEvent(new Event('solveren-app-background'))");
                    }
                }
                catch
                {
                }
            };
            Controls.Add(web);
            // Browser setup is deferred until the form is first shown; Initialize is async, so the
            // form appears before the web view is ready.
            Shown += async (sender, args) => await Initialize();
            // The timer is stopped before the tray icon is disposed, so no later tick uses the
            // icon.
            FormClosed += (sender, args) =>
            {
                reminderTimer.Stop();
                notification.Dispose();
                if (voice != null) { voice.Dispose(); }
                google.Dispose();
                web.Dispose();
            };
            reminderTimer.Tick += ReminderTick;
        }

        async Task Initialize()
        {
            try
            {
                // On first run the profile folder may not exist yet; a missing or unreadable file
                // (IOException covers not-found cases) only leaves the reminder unset. Trim
                // removes a trailing newline so the value can still equal an HH:mm clock reading.
                reminder = File.ReadAllText(Path.Combine(profile, "reminder.txt")).Trim();
            }
            catch (IOException)
            {
            }
            try
            {
                // The profile folder is locked down before the browser creates its user data
                // inside it, so the new VaultProfile subfolder inherits the restricted rules.
                ProtectProfile(profile);
                var env = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(profile, "VaultProfile"));
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                // The browser Back key or Alt+Left is swallowed and forwarded to the page's own
                // back handler, if the page defines one, instead of letting the browser walk its
                // history.
                web.KeyDown += (sender, args) =>
                {
                    bool wantsBack = args.KeyCode == Keys.BrowserBack ||
                        (args.KeyCode == Keys.Left && args.Alt);
                    if (!wantsBack) { return; }
                    args.Handled = true;
                    args.SuppressKeyPress = true;
                    // Deferred with BeginInvoke so the key event returns at once; script failures
                    // are ignored because the page may be mid-load.
                    BeginInvoke(new Action(async () =>
                    {
                        try
                        {
                            await core.ExecuteScriptAsync(
                                "if(window.SOLVERENHandleBack)window.SOLVERENHandleBack()");
                        }
                        catch
                        {
                        }
                    }));
                };
                // No developer tools, context menus, host objects, saved passwords or autofill
                // data in the embedded browser.
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                // Files under the diary folder next to the executable are served under the virtual
                // host, with cross-origin resource sharing denied.
                core.SetVirtualHostNameToFolderMapping(
                    "selnelia.invalid", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diary"),
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // Top-level navigation may only stay on the virtual host; anything else is
                // cancelled and, only if the user started it, passed to OpenThemeSource's
                // allow-list.
                core.NavigationStarting += (sender, args) =>
                {
                    if (!IsLocal(args.Uri))
                    {
                        args.Cancel = true;
                        if (args.IsUserInitiated) { OpenThemeSource(args.Uri); }
                    }
                };
                // Pop-ups never open inside the app: marking the request handled without supplying
                // a window suppresses it, with the same user-initiated hand-off as navigation.
                core.NewWindowRequested += (sender, args) =>
                {
                    args.Handled = true;
                    if (args.IsUserInitiated) { OpenThemeSource(args.Uri); }
                };
                // Every permission request from the page is refused without a prompt.
                core.PermissionRequested += (sender, args) =>
                {
                    args.State = CoreWebView2PermissionState.Deny;
                };
                // Browser downloads are cancelled; exports go through the saveFile and saveImage
                // actions instead.
                core.DownloadStarting += (sender, args) => { args.Cancel = true; };
                // The * filter with context All routes every request through the handler below.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (sender, args) =>
                {
                    // Only the virtual host, the Drive API paths, the subscription API paths and
                    // inline data: or blob: URLs go through. Anything else gets an empty 403
                    // response instead of reaching the network; for example, an image from another
                    // https site is answered with 403.
                    if (!IsLocal(args.Request.Uri) && !IsDrive(args.Request.Uri) && !IsPremium(args.Request.Uri) &&
                        !args.Request.Uri.StartsWith("data:", StringComparison.Ordinal) &&
                        !args.Request.Uri.StartsWith("blob:", StringComparison.Ordinal))
                    {
                        args.Response = env.CreateWebResourceResponse(
                            new MemoryStream(new byte[0]), 403, "Request blocked", "Content-Type: text/plain");
                    }
                };
                // Messages are hooked up before the first navigation so no early page message is
                // missed, and the reminder timer starts only after setup succeeded.
                core.WebMessageReceived += Receive;
                core.Navigate(Origin + "index.html");
                reminderTimer.Start();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // A missing runtime gets its own explanation; any other startup failure shows its
                // message. Both cases close the window.
                MessageBox.Show(this,
                    "Microsoft Edge WebView2 Runtime is required. See START-HERE.txt for Microsoft's runtime download, then reopen My Journal Diary. No diary files have been changed.",
                    "WebView2 Runtime required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "My Journal Diary could not start. Your diary has not been erased.\n\n" + error.Message,
                    "Startup issue", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Refuses a profile that is a symbolic link or junction, so the folder cannot be
        /// redirected elsewhere, then creates it and, on Windows, replaces its access list.
        /// </summary>
        internal static void ProtectProfile(string directory)
        {
            if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("The diary profile must be a local application directory, not a directory link.");
            }
            Directory.CreateDirectory(directory);
            if (!Windows) { return; }
            DirectorySecurity security = new DirectorySecurity();
            // true, false: inherited rules are blocked and not copied, so only the three rules
            // added below remain.
            security.SetAccessRuleProtection(true, false);
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            // Full control for the current user, the local system account and the built-in
            // administrators; the container and object inheritance flags pass these rules to every
            // file and subfolder created later.
            var sids = new[] {
                WindowsIdentity.GetCurrent().User,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            };
            foreach (var sid in sids)
            { security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow)); }
            Directory.SetAccessControl(directory, security);
            // Also asks Windows search not to index the folder's contents.
            File.SetAttributes(directory, File.GetAttributes(directory) | FileAttributes.NotContentIndexed);
        }

        /// <summary>
        /// Builds the same three-account, inheritance-blocked rule set for a single file, used when
        /// writing and finishing exports.
        /// </summary>
        static FileSecurity PrivateFileSecurity()
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            var sids = new[] {
                WindowsIdentity.GetCurrent().User,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            };
            foreach (var sid in sids)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, AccessControlType.Allow));
            }
            return security;
        }

        static void WritePrivateExport(string path, byte[] data)
        {
            // FileMode.CreateNew fails if the path already exists, and on Windows the access rules
            // are applied at creation, so the content never sits in a file with inherited permissions.
            using (var stream = Windows ? new FileStream(path, FileMode.CreateNew, FileSystemRights.Write,
                FileShare.None, 4096, FileOptions.None, PrivateFileSecurity())
                : new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                // Flush(true) forces the data to disk before the file is renamed into place.
                stream.Flush(true);
            }
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.NotContentIndexed);
        }

        /// <summary>
        /// Sends an outside link to the system browser only if it is on a fixed allow-list;
        /// anything else is dropped silently, and a missing handler (Win32Exception) is ignored.
        /// </summary>
        static void OpenThemeSource(string value)
        {
            // The single mail link is matched exactly, ignoring case, and passed on unchanged.
            if (string.Equals(value, "mailto:support@ixdavex.com", StringComparison.OrdinalIgnoreCase))
            {
                try { OpenExternal(value); } catch (Win32Exception) { }
                return;
            }
            Uri uri;
            // Only plain https on the default port, with no user name or password in the address,
            // is considered.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                !uri.IsDefaultPort || uri.UserInfo.Length != 0)
            { return; }
            // Allowed: three exact pages on the publisher host, the store's subscriptions page,
            // and photo search pages on two image hosts. For example, a path starting /s/photos/
            // passes on the second image host, while /photos/ alone does not.
            var allowed = (uri.Host == "ixdavex.com" &&
                         (uri.AbsolutePath == "/tools/" || uri.AbsolutePath == "/" ||
                          uri.AbsolutePath == "/dear-diary-android-privacy-policy/")) ||
                         (uri.Host == "play.google.com" &&
                          uri.AbsolutePath == "/store/account/subscriptions") ||
                         ((uri.Host == "www.pexels.com" || uri.Host == "unsplash.com") &&
                          uri.AbsolutePath.StartsWith(uri.Host == "www.pexels.com"
                          ? "/search/" : "/s/photos/", StringComparison.Ordinal));
            if (!allowed) { return; }
            // AbsoluteUri is the parsed, normalized form, not the raw string the page sent.
            try { OpenExternal(uri.AbsoluteUri); }
            catch (Win32Exception) { }
        }

        /// <summary>
        /// Opens an address with the user's default handler. Off Windows that is xdg-open, because
        /// Mono's shell execute starts no handler there.
        /// </summary>
        internal static void OpenExternal(string address)
        {
            Process.Start(Windows
                ? new ProcessStartInfo(address) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", address) { UseShellExecute = false });
        }

        /// <summary>
        /// Exact match on the virtual origin; any other scheme, host or port fails.
        /// </summary>
        static bool IsLocal(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                uri.Scheme == "https" && uri.Host == "selnelia.invalid" && uri.Port == 443;
        }

        /// <summary>
        /// Subscription API calls: https on port 443 to the publisher host, no credentials in the
        /// address, and a path under the v1 or v2 diary REST route.
        /// </summary>
        internal static bool IsPremium(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
                uri.Host == "ixdavex.com" && uri.Port == 443 &&
                uri.UserInfo.Length == 0 &&
                Regex.IsMatch(uri.AbsolutePath, @"^/wp-json/solveren-diary/v[12]/");
        }

        /// <summary>
        /// Drive v3 endpoints only: files or files/..., optionally under upload/, and the about
        /// resource. For example, /drive/v3/files/abc passes, /drive/v2/files does not, and
        /// /drive/v3/filesX fails because files must be followed by / or the end of the path.
        /// </summary>
        internal static bool IsDrive(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
                uri.Host == "www.googleapis.com" && uri.Port == 443 &&
                Regex.IsMatch(uri.AbsolutePath, @"^/(?:upload/)?drive/v3/(?:files(?:/|$)|about$)");
        }

        /// <summary>
        /// Dispatches one page request. It is async void because it is an event handler; every
        /// failure inside is caught and, once the id is known, answered with a generic error so the
        /// page still gets an answer for that id.
        /// </summary>
        async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Only the app's own origin may call in; other sources get no reply at all.
            if (!IsLocal(args.Source))
            {
                return;
            }
            string id = null;
            try
            {
                var request = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                id = Read(request, "id");
                string action = Read(request, "action");
                // The id must be 1 to 12 digits, otherwise the message is dropped without a reply.
                // A missing id makes Read throw while id is still null, so that case gets no reply
                // either.
                if (!Regex.IsMatch(id, @"^\d{1,12}$"))
                { return; }
                if (action == "openCheckout")
                {
                    string rawUrl = Read(request, "url");
                    Uri uri;
                    // Checkout links must be https on the default port with no credentials, on one
                    // of three exact payment hosts; subdomains do not match.
                    if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out uri) ||
                        uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
                        (uri.Host != "rzp.io" && uri.Host != "pages.razorpay.com" &&
                         uri.Host != "razorpay.com"))
                    { throw new InvalidOperationException("Invalid checkout URL."); }
                    OpenExternal(uri.AbsoluteUri);
                    Reply(id, new { opened = true }, null);
                    return;
                }
                // Every action beginning with voice shares one DiaryVoice, created on first use
                // with PostToPage as its way to push results back to the page.
                if (action.StartsWith("voice", StringComparison.Ordinal))
                {
                    if (voice == null) { voice = new DiaryVoice(PostToPage); }
                    if (action == "voiceCapabilities")
                    {
                        Reply(id, voice.Capabilities(), null);
                    }
                    else if (action == "voiceStart")
                    {
                        voice.Start(Read(request, "session"), Read(request, "language"));
                        Reply(id, new { local = true }, null);
                    }
                    else if (action == "voiceStop")
                    {
                        // Stop is awaited so the reply goes out only after capture has finished.
                        await voice.Stop();
                        Reply(id, new { }, null);
                    }
                    else if (action == "voiceCancel")
                    {
                        voice.Dispose();
                        Reply(id, new { }, null);
                    }
                    else { throw new InvalidOperationException("Unknown voice action"); }
                    return;
                }
                // The folder picker runs here on the UI thread; cancelling answers with a null
                // result rather than an error.
                if (action == "syncFolderChoose")
                {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                    {
                        dialog.Description = "Choose a synced folder for My Journal Diary";
                        dialog.ShowNewFolderButton = true;
                        if (dialog.ShowDialog(this) != DialogResult.OK) { Reply(id, null, null); return; }
                        var root = Path.GetFullPath(dialog.SelectedPath);
                        // The app works in a fixed subfolder of the chosen location, never in the
                        // chosen folder itself.
                        var folder = Path.Combine(root, "My Journal Diary encrypted sync");
                        Directory.CreateDirectory(folder);
                        // Records the choice as a grant file named after a hash of the folder path
                        // and holding the full path. FolderOperation later accepts only folders
                        // with a matching grant, so the page cannot name arbitrary folders.
                        var grant = FolderGrant(folder);
                        Directory.CreateDirectory(Path.GetDirectoryName(grant));
                        File.WriteAllText(grant, folder);
                        Reply(id, folder, null);
                    }
                    return;
                }
                if (action.StartsWith("syncFolder", StringComparison.Ordinal))
                {
                    // The other sync folder actions do their file work on a thread-pool thread so
                    // the window stays responsive; the form may close meanwhile, hence the
                    // disposal check before replying.
                    object result = await Task.Run(() => FolderOperation(action, request));
                    if (!IsDisposed)
                    {
                        Reply(id, result, null);
                    }
                    return;
                }
                if (action == "driveAuthorize")
                {
                    object interactiveValue;
                    object refreshValue;
                    object accountValue;
                    request.TryGetValue("interactive", out interactiveValue);
                    request.TryGetValue("refresh", out refreshValue);
                    request.TryGetValue("accountEmail", out accountValue);
                    // Flags count only if they are real JSON booleans; missing or other-typed
                    // values mean false, and a non-string account email becomes null.
                    bool interactive = interactiveValue is bool && (bool)interactiveValue;
                    bool refresh = refreshValue is bool && (bool)refreshValue;
                    string accountEmail = accountValue as string;
                    try
                    {
                        var token = await google.Authorize(interactive, refresh, accountEmail);
                        if (!IsDisposed) { Reply(id, new { accessToken = token }, null); }
                    }
                    catch (Exception error)
                    {
                        if (!IsDisposed)
                        {
                            // Only expected errors (invalid operation or cancellation) pass their
                            // own message to the page; anything else gets a fixed hint.
                            Reply(id, null, (error is InvalidOperationException || error is OperationCanceledException)
                                ? error.Message
                                : "Google sign-in could not complete. Check connectivity and try again.");
                        }
                    }
                    return;
                }
                // Clears the Drive sign-in through the auth helper.
                if (action == "driveClear") { google.Clear(); Reply(id, new { cleared = true }, null); return; }
                if (action == "saveFile" || action == "saveImage")
                {
                    // GetFileName strips any folder part the page sends, so only a bare name is
                    // offered as the suggested file name.
                    string fileName = Path.GetFileName(Read(request, "name"));
                    string data = Read(request, "data");
                    // Names over 120 characters or data over 150 million characters are refused
                    // before any other check.
                    if (fileName.Length > 120 || data.Length > 150000000)
                    {
                        throw new InvalidOperationException("File is too large.");
                    }
                    string extension = Path.GetExtension(fileName).ToLowerInvariant();
                    byte[] image = null;
                    if (action == "saveImage")
                    {
                        // A photo must be a base64 data URL of JPEG, PNG, WebP or GIF, at most 15
                        // million characters, and the file extension must match the type. For
                        // example, data:image/jpeg needs name.jpg, while data:image/png needs
                        // name.png.
                        Match decoded = Regex.Match(data, @"^data:image/(jpeg|png|webp|gif);base64,([A-Za-z0-9+/=]+)$");
                        if (!decoded.Success || data.Length > 15000000 || extension != (decoded.Groups[1].Value == "jpeg" ? ".jpg" : "." + decoded.Groups[1].Value))
                        { throw new InvalidOperationException("Invalid photo export."); }
                        image = Convert.FromBase64String(decoded.Groups[2].Value);
                    }
                    else if (extension != ".json" && extension != ".txt" && extension != ".ics")
                    {
                        throw new InvalidOperationException("Unsupported file type.");
                    }
                    // The filter offers only the one extension; DefaultExt drops its leading dot,
                    // so .json gives json.
                    using (SaveFileDialog dialog = new SaveFileDialog
                    {
                        FileName = fileName,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        Filter = "My Journal Diary file (*" + extension + ")|*" + extension,
                        AddExtension = true,
                        DefaultExt = extension.Substring(1),
                        OverwritePrompt = true
                    })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            Reply(id, new { saved = false }, null);
                            return;
                        }
                        string directory = Path.GetDirectoryName(dialog.FileName);
                        // The export is first written to a uniquely named temporary file in the
                        // destination folder, on the same volume, so it can be moved into place in
                        // one step.
                        string exportTemporary = Path.Combine(directory,
                            ".selnelia-" + Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            WritePrivateExport(exportTemporary, image ??
                                new UTF8Encoding(false).GetBytes(data));
                            // An existing target is swapped with File.Replace, and a new one is
                            // moved into place, so a failed write does not leave a half-written
                            // file under the chosen name.
                            if (File.Exists(dialog.FileName))
                            {
                                File.Replace(exportTemporary, dialog.FileName, null);
                            }
                            else
                            {
                                File.Move(exportTemporary, dialog.FileName);
                            }
                            // A replaced file can keep the old file's access rules, so the private
                            // rules are applied again to the final file.
                            if (Windows) { File.SetAccessControl(dialog.FileName, PrivateFileSecurity()); }
                            File.SetAttributes(dialog.FileName,
                                File.GetAttributes(dialog.FileName) | FileAttributes.NotContentIndexed);
                        }
                        finally
                        {
                            // Removes the temporary file if the replace or move did not consume
                            // it.
                            if (File.Exists(exportTemporary)) { File.Delete(exportTemporary); }
                        }
                        Reply(id, new { saved = true, location = Path.GetDirectoryName(dialog.FileName) }, null);
                    }
                }
                else if (action == "setReminder")
                {
                    string value = Read(request, "time");
                    // Accepts 00:00 to 23:59 with two-digit fields; 7:05 and 24:00 are rejected.
                    if (!Regex.IsMatch(value, @"^(?:[01]\d|2[0-3]):[0-5]\d$"))
                    {
                        throw new InvalidOperationException("Choose a valid time.");
                    }
                    // Written to disk before the in-memory value changes, so a failed write leaves
                    // the old reminder active and is reported as an error.
                    File.WriteAllText(Path.Combine(profile, "reminder.txt"), value);
                    reminder = value;
                    Reply(id, new { enabled = true, background = false }, null);
                }
                else { throw new InvalidOperationException("Unknown request."); }
            }
            catch (Exception)
            {
                // With no id the request cannot be matched by the page, so nothing is sent back.
                if (id != null)
                {
                    Reply(id, null, "Could not complete the local operation. Check available storage and file permissions.");
                }
            }
        }

        /// <summary>
        /// Maps a folder path to its grant file: the SHA-256 of the path's UTF-8 bytes as 64
        /// uppercase hex characters under SyncFolders in the profile. The string is hashed as
        /// given, so two spellings of one folder get different grants.
        /// </summary>
        string FolderGrant(string folder)
        {
            using (var sha = SHA256.Create())
            {
                var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder))).Replace("-", "");
                return Path.Combine(profile, "SyncFolders", hash);
            }
        }

        /// <summary>
        /// Runs one sync folder action after checking that the folder has a grant, that the grant
        /// still holds exactly this path, and that the folder exists.
        /// </summary>
        object FolderOperation(string action, Dictionary<string, object> request)
        {
            string folder = Read(request, "folder");
            string grant = FolderGrant(folder);
            if (!File.Exists(grant) || File.ReadAllText(grant) != folder || !Directory.Exists(folder))
            {
                throw new InvalidOperationException("The selected sync folder is unavailable.");
            }
            if (action == "syncFolderCheck") { return true; }
            if (action == "syncFolderList")
            {
                var names = new System.Collections.Generic.List<string>();
                // The * pattern is only a first pass; each name is checked again against
                // SnapshotName.
                foreach (var file in Directory.EnumerateFiles(folder, "solveren-*.json"))
                {
                    string name = Path.GetFileName(file);
                    if (Regex.IsMatch(name, SnapshotName)) { names.Add(name); }
                    // The count check comes after adding, so at most 1001 names are returned.
                    if (names.Count > 1000) { break; }
                }
                return names;
            }
            // Read, remove and append need a snapshot name matching SnapshotName, which keeps the
            // path inside the granted folder.
            string snapshot = Read(request, "file");
            if (!Regex.IsMatch(snapshot, SnapshotName)) { throw new InvalidOperationException("Invalid snapshot name."); }
            string path = Path.Combine(folder, snapshot);
            if (action == "syncFolderRead")
            {
                // Size is checked on the open stream before reading; decoding uses strict UTF-8,
                // so invalid bytes throw and become the generic error reply.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > FolderLimit) { throw new InvalidOperationException("Snapshot too large."); }
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true))) { return reader.ReadToEnd(); }
                }
            }
            if (action == "syncFolderRemove") { File.Delete(path); return true; }
            if (action != "syncFolderAppend") { throw new InvalidOperationException("Unknown sync folder operation."); }
            string data = Read(request, "data");
            // The limit applies to the UTF-8 byte count, not the character count.
            if (Encoding.UTF8.GetByteCount(data) > FolderLimit) { throw new InvalidOperationException("Snapshot too large."); }
            // Writing to a temporary file and then moving it means no reader sees a partly written
            // snapshot; Move fails if the name already exists, so append never overwrites. After a
            // successful move the finally delete finds no file and does nothing.
            string temporary = Path.Combine(folder, ".solveren-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, data, new UTF8Encoding(false));
                File.Move(temporary, path);
            }
            finally { File.Delete(temporary); }
            return true;
        }

        /// <summary>
        /// Each required field must be present and be a JSON string; anything else throws, which
        /// Receive turns into the generic error reply.
        /// </summary>
        static string Read(Dictionary<string, object> request, string name)
        {
            object value;
            if (!request.TryGetValue(name, out value) || !(value is string))
            {
                throw new InvalidOperationException("Invalid request.");
            }
            return (string)value;
        }

        /// <summary>
        /// Answers a page request under the id it came with; it needs CoreWebView2, which exists
        /// once Initialize has run.
        /// </summary>
        void Reply(string id, object value, string error)
        {
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(
                new { id = id, result = value, error = error }));
        }

        /// <summary>
        /// Compares the current clock minute, formatted with invariant culture, to the saved time.
        /// </summary>
        void ReminderTick(object sender, EventArgs args)
        {
            var now = DateTime.Now;
            var today = now.ToString("yyyy-MM-dd");
            // For example, with reminder 21:30 the first tick at 21:30 shows the balloon and
            // stores today's date, and the remaining ticks in that minute see lastNotice equal to
            // today and do nothing.
            if (now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) == reminder && lastNotice != today)
            {
                lastNotice = today;
                notification.ShowBalloonTip(10000, "A moment for your diary",
                    "Take a breath. Your private diary is ready.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Pushes messages the page did not request, from the voice helper. They may arrive on
        /// other threads, so delivery is marshalled to the UI thread; after disposal they are
        /// dropped.
        /// </summary>
        void PostToPage(object message)
        {
            if (IsDisposed) { return; }
            Action deliver = () =>
            {
                if (web.CoreWebView2 != null)
                {
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(message));
                }
            };
            if (InvokeRequired) { BeginInvoke(deliver); }
            else { deliver(); }
        }
    }
}
