/*
 * Obtains and renews an OAuth 2.0 access token for the Drive app-data scope, using a loopback
 * redirect with PKCE for interactive sign-in and a stored refresh token otherwise. Authorize is
 * the entry point: it returns a cached token, trades the refresh token through Exchange, or opens
 * the authorization page and waits on a local TcpListener until ReadCallback and CallbackCode pull
 * out the code, which Exchange trades and BindAccount checks against the expected email. The
 * refresh token, account and scope flag live in instance fields and are kept per Windows user with
 * DPAPI by SaveAuthorization and read back by LoadSaved. The busy flag rejects overlapping
 * Authorize calls and blocks Clear while one is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace CalleRix
{
    internal sealed class GoogleDriveAuth : IDisposable
    {
        internal const string Scope = "https://www.googleapis.com/auth/drive.appdata";
        internal const string ClientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        /// <summary>
        /// Extra DPAPI entropy bound to ClientId, so a file written under another client id fails
        /// to decrypt and LoadSaved treats it as absent.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("My Journal Diary/Google Drive/" + ClientId);
        private readonly JavaScriptSerializer json;
        private readonly HttpClient http;
        private string accessToken;
        private string refreshToken;
        private string account;
        /// <summary>
        /// UTC instant the access token stops being reused; Exchange sets it from expires_in.
        /// </summary>
        private DateTime expires;
        private bool busy;
        /// <summary>
        /// True once a token response or the saved file has confirmed the scope, which lets a later
        /// refresh response that omits its scope field pass.
        /// </summary>
        private bool authorizedScope;
        private readonly string credentialFile;

        public GoogleDriveAuth(string profile = null)
        {
            json = new JavaScriptSerializer { MaxJsonLength = 65536 };
            // Redirects are off, so a 3xx reply reaches the caller as a non-success status.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
            // This assignment changes the TLS setting for the whole process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With no profile there is no file path, and both LoadSaved and SaveAuthorization do
            // nothing.
            if (profile != null) credentialFile = Path.Combine(profile, "google-drive-session.bin");
        }

        /// <summary>
        /// Returns false and leaves every field untouched unless the file decrypts and matches;
        /// Authorize ignores the result.
        /// </summary>
        private bool LoadSaved(string email)
        {
            if (credentialFile == null || string.IsNullOrEmpty(email) || !File.Exists(credentialFile)) return false;
            byte[] raw = null;
            try
            {
                // The same 64 KiB cap as the serializer's MaxJsonLength.
                if (new FileInfo(credentialFile).Length > 65536) return false;
                raw = ProtectedData.Unprotect(File.ReadAllBytes(credentialFile), Entropy, DataProtectionScope.CurrentUser);
                Dictionary<string, object> saved = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
                object client, mail, scope, refresh;
                // Client id and scope must match exactly, the email ignoring case, and the refresh
                // token must be non-empty; any miss rejects the whole file.
                if (!saved.TryGetValue("client", out client) || !string.Equals(client as string, ClientId, StringComparison.Ordinal) || !saved.TryGetValue("email", out mail) || !string.Equals(mail as string, email, StringComparison.OrdinalIgnoreCase) || !saved.TryGetValue("scope", out scope) || !string.Equals(scope as string, Scope, StringComparison.Ordinal) || !saved.TryGetValue("refresh", out refresh) || string.IsNullOrEmpty(refresh as string)) return false;
                account = (string)mail; refreshToken = (string)refresh; authorizedScope = true;
                return true;
            }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }

        private void SaveAuthorization()
        {
            // Skips writing silently until both a refresh token and a bound account exist.
            if (credentialFile == null || string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(account)) return;
            byte[] raw = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, string> { { "client", ClientId }, { "email", account }, { "scope", Scope }, { "refresh", refreshToken } }));
            // A unique name in the same folder, so the final step is a rename rather than a copy.
            string temporary = credentialFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                byte[] encrypted = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) forces the bytes to disk before the swap, so a crash leaves
                    // either the old file or the complete new one.
                    output.Write(encrypted, 0, encrypted.Length); output.Flush(true);
                }
                // File.Replace with no backup swaps in place when a file exists; Move handles the
                // first save.
                if (File.Exists(credentialFile)) File.Replace(temporary, credentialFile, null); else File.Move(temporary, credentialFile);
                File.SetAttributes(credentialFile, File.GetAttributes(credentialFile) | FileAttributes.NotContentIndexed);
            }
            finally { Array.Clear(raw, 0, raw.Length); if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private async Task BindAccount(string requestedEmail)
        {
            // Asks Drive which user owns the new access token.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Endpoint("https://www.googleapis.com/drive/v3/about?fields=user(emailAddress)")))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                using (HttpResponseMessage response = await http.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Could not confirm the connected Drive account. Try connecting again.");
                    Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                    object user, value;
                    // An empty requestedEmail accepts any account. Otherwise the Drive email must
                    // match, ignoring case. Throwing here leaves account null, so nothing is
                    // written to disk, and Authorize drops the new tokens.
                    if (!data.TryGetValue("user", out user) || !((Dictionary<string, object>)user).TryGetValue("emailAddress", out value) || string.IsNullOrEmpty(value as string) || (!String.IsNullOrEmpty(requestedEmail) && !string.Equals(value as string, requestedEmail, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Choose the Google Drive account matching your verified Premium email.");
                    // account is set only after the check passes, and SaveAuthorization needs it
                    // to write anything.
                    account = (string)value;
                    SaveAuthorization();
                }
            }
        }

        /// <summary>
        /// 32 random bytes give a 43-character base64url string, used for both the PKCE verifier
        /// and the state value.
        /// </summary>
        private static string RandomText()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Url64(bytes);
        }

        /// <summary>
        /// Base64url without padding: bytes FB FF encode to "+/8=", which becomes "-_8".
        /// </summary>
        internal static string Url64(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        /// <summary>
        /// PKCE S256 challenge: SHA-256 of the verifier's ASCII bytes, base64url-encoded to 43
        /// characters.
        /// </summary>
        internal static string Challenge(string verifier) { using (SHA256 sha = SHA256.Create()) return Url64(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))); }
        /// <summary>
        /// Compares fixed 32-byte digests and runs all 32 steps, so the loop's timing does not
        /// depend on where the strings differ; null on either side is a mismatch.
        /// </summary>
        private static bool Same(string left, string right)
        {
            if (left == null || right == null) return false;
            using (SHA256 hash = SHA256.Create())
            {
                byte[] x = hash.ComputeHash(Encoding.UTF8.GetBytes(left)), y = hash.ComputeHash(Encoding.UTF8.GetBytes(right)); int diff = 0;
                for (int index = 0; index < x.Length; index++) diff |= x[index] ^ y[index];
                return diff == 0;
            }
        }
        internal static string CallbackCode(string target, string redirect, string state)
        {
            // Accepts only an origin-form path of one leading slash, up to 8192 characters; a "//"
            // start would be read as a new host.
            if (target == null || !target.StartsWith("/", StringComparison.Ordinal) || target.StartsWith("//", StringComparison.Ordinal) || target.Length > 8192) return null;
            Uri expected = new Uri(redirect), actual;
            // Rebuilds the address on the redirect's host and port and requires its path to equal
            // the redirect path, e.g. "/oauth2callback?state=s&code=c" passes for port 50123 while
            // "/favicon.ico" yields null.
            if (!Uri.TryCreate(expected.GetLeftPart(UriPartial.Authority) + target, UriKind.Absolute, out actual) || actual.AbsolutePath != expected.AbsolutePath) return null;
            var values = HttpUtility.ParseQueryString(actual.Query);
            string[] states = values.GetValues("state");
            // Exactly one state value, equal to the pending one; repeated or missing state is
            // rejected.
            if (states == null || states.Length != 1 || !Same(states[0], state)) return null;
            // An error only cancels sign-in after the state matched, so a stray request cannot
            // abort it.
            if (values["error"] != null) throw new OperationCanceledException("Google sign-in was cancelled or blocked. Use an approved My Journal Diary test account.");
            string[] codes = values.GetValues("code");
            // Exactly one non-empty code of at most 4096 characters.
            if (codes == null || codes.Length != 1 || String.IsNullOrEmpty(codes[0]) || codes[0].Length > 4096) return null;
            return codes[0];
        }

        /// <summary>
        /// DIARY_GOOGLE_ENDPOINT, when set to a server such as http://127.0.0.1:8765, takes the place
        /// of Google's server in an address; the path and query stay.
        /// </summary>
        private static string Endpoint(string address)
        {
            string server = Environment.GetEnvironmentVariable("DIARY_GOOGLE_ENDPOINT");
            return string.IsNullOrEmpty(server) ? address : server.TrimEnd('/') + address.Substring(address.IndexOf('/', 8));
        }

        /// <summary>
        /// Reads the client registration embedded in the assembly; the JSON may be flat or nested
        /// under "installed", and its client_id must equal ClientId.
        /// </summary>
        private string ClientSecret()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GoogleDesktopClient"))
            {
                if (stream == null) throw new InvalidOperationException("Windows Google sign-in registration is missing. Contact IxdaVex.");
                Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(new StreamReader(stream).ReadToEnd());
                object installed; if (data.TryGetValue("installed", out installed)) data = (Dictionary<string, object>)installed;
                object id, secret;
                if (!data.TryGetValue("client_id", out id) || (string)id != ClientId || !data.TryGetValue("client_secret", out secret) || string.IsNullOrEmpty(secret as string)) throw new InvalidOperationException("Windows Google sign-in registration is invalid.");
                return (string)secret;
            }
        }

        private async Task Exchange(Dictionary<string, string> fields)
        {
            // Adds the client credentials to the caller's dictionary before posting it.
            fields["client_id"] = ClientId; fields["client_secret"] = ClientSecret();
            using (FormUrlEncodedContent body = new FormUrlEncodedContent(fields))
            using (HttpResponseMessage response = await http.PostAsync(Endpoint("https://oauth2.googleapis.com/token"), body))
            {
                string text = await response.Content.ReadAsStringAsync();
                // The reply is read in full before this length check.
                if (text.Length > 65536) throw new InvalidOperationException("Invalid Google sign-in response.");
                if (!response.IsSuccessStatusCode)
                {
                    // invalid_grant means the refresh token is dead, so it is forgotten and the
                    // saved file deleted; other failures keep both.
                    if (text.Contains("invalid_grant"))
                    {
                        refreshToken = null;
                        if (credentialFile != null && File.Exists(credentialFile)) File.Delete(credentialFile);
                    }
                    throw new InvalidOperationException("Google authorization expired or was revoked. Reconnect Google Drive; your diary is unchanged.");
                }
                Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(text);
                object value;
                if (!data.TryGetValue("access_token", out value) || String.IsNullOrEmpty(value as string)) throw new InvalidOperationException("Google did not provide Drive authorization.");
                // scope is a space-separated list; padding both sides with spaces matches only a
                // whole entry, so a longer scope that merely begins with Scope does not count.
                object scope; if (data.TryGetValue("scope", out scope)) { if (!((" " + scope + " ").Contains(" " + Scope + " "))) throw new InvalidOperationException("Drive app-data permission was not granted."); authorizedScope = true; }
                else if (!authorizedScope) throw new InvalidOperationException("Drive app-data permission was not granted.");
                accessToken = (string)value;
                // expires_in is clamped to 60..3600 seconds, default 300: 3599 stays 3599, 30
                // becomes 60.
                expires = DateTime.UtcNow.AddSeconds(data.TryGetValue("expires_in", out value) ? Math.Max(60, Math.Min(3600, Convert.ToInt32(value))) : 300);
                // A refresh response usually lacks refresh_token, and then the existing one is
                // kept.
                if (data.TryGetValue("refresh_token", out value)) refreshToken = value as string;
                // During interactive sign-in account is null here, so saving waits for
                // BindAccount.
                if (account != null) SaveAuthorization();
            }
        }

        /// <summary>
        /// interactive forces the browser flow; refresh skips the cached token; accountEmail is the
        /// account the session must belong to.
        /// </summary>
        public async Task<string> Authorize(bool interactive, bool refresh, string accountEmail)
        {
            // A second call made while the first is awaiting is rejected rather than queued.
            if (busy) throw new InvalidOperationException("Google sign-in is already in progress.");
            busy = true;
            try
            {
                // Loads from disk only when nothing is in memory; a missing or mismatched file
                // just leaves refreshToken null.
                if (!interactive && refreshToken == null) LoadSaved(accountEmail);
                if (!interactive && account != null && !String.Equals(account, accountEmail, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Reconnect with the Google account for this diary.");
                // The cached token is reused only while more than 60 seconds of life remain.
                if (!interactive && !refresh && accessToken != null && expires > DateTime.UtcNow.AddSeconds(60)) return accessToken;
                if (!interactive && refreshToken != null)
                {
                    try { await Exchange(new Dictionary<string, string>{{"grant_type","refresh_token"},{"refresh_token",refreshToken}}); return accessToken; }
                    catch { accessToken = null; throw; }
                }
                if (!interactive) throw new InvalidOperationException("Connect Google Drive once to enable automatic reconnection.");
                // Called for its checks, so a missing registration fails before any page opens.
                ClientSecret();
                string verifier = RandomText(), state = RandomText();
                // Port 0 lets the system pick a free loopback port; the backlog is 4.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(4);
                try
                {
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    string redirect = "http://127.0.0.1:" + port + "/oauth2callback";
                    Dictionary<string, string> parameters = new Dictionary<string, string>{{"client_id",ClientId},{"redirect_uri",redirect},{"response_type","code"},{"scope",Scope},{"state",state},{"code_challenge",Challenge(verifier)},{"code_challenge_method","S256"},{"access_type","offline"},{"prompt","select_account consent"}};
                    // login_hint is sent only for a non-empty email under 320 characters.
                    if (!string.IsNullOrEmpty(accountEmail) && accountEmail.Length < 320) parameters["login_hint"] = accountEmail;
                    string query = ""; foreach (var pair in parameters) query += (query.Length==0?"":"&") + Uri.EscapeDataString(pair.Key)+"="+Uri.EscapeDataString(pair.Value);
                    DiaryWindow.OpenExternal(Endpoint("https://accounts.google.com/o/oauth2/v2/auth") + "?" + query);
                    // One three-minute deadline covers all connections; requests that yield no
                    // code return null and the loop accepts the next one.
                    DateTime deadline = DateTime.UtcNow.AddMinutes(3); string incoming = null;
                    while (incoming == null)
                    {
                        Task<TcpClient> acceptTask = listener.AcceptTcpClientAsync(); TimeSpan remaining = deadline - DateTime.UtcNow;
                        // On timeout the pending accept is abandoned, and listener.Stop in the
                        // finally block ends it.
                        if (remaining <= TimeSpan.Zero || await Task.WhenAny(acceptTask, Task.Delay(remaining)) != acceptTask) throw new InvalidOperationException("Google sign-in timed out. Try connecting again.");
                        // ReadCallback blocks on socket reads, so it runs on a pool thread; a
                        // cancellation it throws ends sign-in.
                        using (TcpClient client = await acceptTask) incoming = await Task.Run(() => ReadCallback(client, redirect, state));
                    }
                    // The old session is dropped before the exchange, and authorizedScope is reset
                    // so this response must state the granted scope itself.
                    accessToken = refreshToken = account = null;
                    authorizedScope = false;
                    await Exchange(new Dictionary<string, string>{{"grant_type","authorization_code"},{"code",incoming},{"redirect_uri",redirect},{"code_verifier",verifier}});
                    // If the Drive account cannot be confirmed or does not match, the new tokens
                    // are discarded.
                    try { await BindAccount(accountEmail); } catch { accessToken = refreshToken = null; throw; }
                    return accessToken;
                }
                finally { listener.Stop(); }
            }
            finally { busy = false; }
        }

        private static string ReadCallback(TcpClient client, string redirect, string state)
        {
            // Five-second socket timeouts make a silent connection fail with an IOException, which
            // ends in null.
            client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
            try
            {
                using (NetworkStream stream = client.GetStream())
                {
                    // leaveOpen keeps the NetworkStream usable for writing the reply.
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    string requestLine = ReadLine(reader, 8192); if (requestLine == null) return null;
                    string[] parts = requestLine.Split(' '); string incoming = null; OperationCanceledException cancelled = null;
                    int headerBytes = 0;
                    // The headers, at most 80 lines and 16384 characters, are read and discarded
                    // so the reply follows the whole request.
                    for (int index = 0; index < 80; index++) { string header = ReadLine(reader, 4096); if (String.IsNullOrEmpty(header)) break; headerBytes += header.Length; if (headerBytes > 16384) return null; }
                    if (parts.Length == 3 && parts[0] == "GET") { try { incoming = CallbackCode(parts[1], redirect, state); } catch (OperationCanceledException ex) { cancelled = ex; } }
                    // A cancelled sign-in still gets the 200 page, so the browser shows it before
                    // the exception is rethrown.
                    bool success = incoming != null || cancelled != null;
                    string message = success ? "Authorization received. Return to My Journal Diary. You may close this tab." : "This request does not match the pending My Journal Diary sign-in.";
                    byte[] body = Encoding.UTF8.GetBytes(message);
                    string headers = "HTTP/1.1 " + (success ? "200 OK" : "400 Bad Request") + "\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n";
                    byte[] response = Encoding.ASCII.GetBytes(headers); stream.Write(response, 0, response.Length); stream.Write(body, 0, body.Length);
                    if (cancelled != null) throw cancelled;
                    return incoming;
                }
            }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Reads one character at a time up to LF and trims a trailing CR; end of stream with
        /// nothing read gives null, and passing limit throws an IOException that ReadCallback turns
        /// into null.
        /// </summary>
        private static string ReadLine(StreamReader reader, int limit)
        {
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int value = reader.Read(); if (value < 0) return line.Length == 0 ? null : line.ToString(); if (value == 10) return line.ToString().TrimEnd('\r');
                if (line.Length >= limit) throw new IOException("HTTP line too long"); line.Append((char)value);
            }
        }

        /// <summary>
        /// Forgets the saved file and all in-memory state; refuses while Authorize is running.
        /// </summary>
        public void Clear()
        {
            if (busy) throw new InvalidOperationException("Google sign-in is in progress.");
            if (credentialFile != null && File.Exists(credentialFile)) File.Delete(credentialFile);
            accessToken = refreshToken = account = null; authorizedScope = false; expires = DateTime.MinValue;
        }

        /// <summary>
        /// Drops the tokens and disposes the HttpClient, after which this instance cannot make
        /// requests.
        /// </summary>
        public void Dispose() { accessToken = refreshToken = null; http.Dispose(); }
    }
}
