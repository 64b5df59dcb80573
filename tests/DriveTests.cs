/*
 * Tests the driveAuthorize and driveClear actions against the local sign-in server: an interactive
 * call for the expected account returns an access token and saves a session file in the profile,
 * silent calls reuse or refresh it, and a later run on the same home restores it. Wrong accounts
 * and missing or revoked sessions each get their own error reply, and CallbackCode is checked
 * directly on redirect paths.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CalleRix
{
    public class DriveTests
    {
        static string Authorize(string id, bool interactive, bool refresh, string account)
        {
            // Booleans go in as bare JSON true or false; the account is pasted in unescaped, so
            // test values hold no quotes.
            return "{\"id\":\"" + id + "\",\"action\":\"driveAuthorize\",\"interactive\":" + (interactive ? "true" : "false") +
                ",\"refresh\":" + (refresh ? "true" : "false") + ",\"accountEmail\":\"" + account + "\"}";
        }

        static string Token(string reply)
        {
            // The reply must be exactly a success holding only an access token; group 1 is the
            // token, which the tests compare between calls.
            Match token = Regex.Match(reply, "^{\"id\":\"\\d+\",\"result\":{\"accessToken\":\"([^\"]+)\"},\"error\":null}$");
            Assert.True(token.Success, reply);
            return token.Groups[1].Value;
        }

        static string Session(Diary diary) { return Path.Combine(diary.Profile(), "google-drive-session.bin"); }

        [Fact]
        public void SignInIsKeptRefreshedAndRestoredOnTheNextStart()
        {
            using (var server = new SignInServer())
            {
                string home;
                using (var diary = new Diary(google: server.Address))
                {
                    home = diary.Home;
                    string token = Token(diary.Ask(Authorize("5", true, false, SignInServer.Account)));
                    Assert.True(File.Exists(Session(diary)));
                    // A silent call without refresh gives back the same token; with refresh it
                    // gives a new one.
                    Assert.Equal(token, Token(diary.Ask(Authorize("6", false, false, SignInServer.Account))));
                    Assert.NotEqual(token, Token(diary.Ask(Authorize("7", false, true, SignInServer.Account))));
                    // A silent request for another account than the saved one is refused.
                    Assert.Equal(Diary.Reply("8", "null", "\"Reconnect with the Google account for this diary.\""),
                        diary.Ask(Authorize("8", false, false, "other@example.com")));
                }
                // The second run on the same home must find the saved session without an
                // interactive call.
                using (var diary = new Diary(home, google: server.Address))
                {
                    Token(diary.Ask(Authorize("9", false, false, SignInServer.Account)));
                }
            }
        }

        [Fact]
        public void SignInNeedsAConnectionAndTheVerifiedAccount()
        {
            using (var server = new SignInServer())
            using (var diary = new Diary(google: server.Address))
            {
                // Without a saved session a silent call is refused.
                Assert.Equal(Diary.Reply("5", "null", "\"Connect Google Drive once to enable automatic reconnection.\""),
                    diary.Ask(Authorize("5", false, false, SignInServer.Account)));
                // The server always signs in its one account, so asking for another is refused and
                // no session is saved.
                Assert.Equal(Diary.Reply("6", "null", "\"Choose the Google Drive account matching your verified Premium email.\""),
                    diary.Ask(Authorize("6", true, false, "other@example.com")));
                Assert.False(File.Exists(Session(diary)));
                // The rejected account's tokens are not kept for a later silent call.
                Assert.Equal(Diary.Reply("7", "null", "\"Connect Google Drive once to enable automatic reconnection.\""),
                    diary.Ask(Authorize("7", false, false, "other@example.com")));
            }
        }

        [Fact]
        public void RevokedSignInDropsTheSavedSession()
        {
            using (var server = new SignInServer())
            using (var diary = new Diary(google: server.Address))
            {
                Token(diary.Ask(Authorize("5", true, false, SignInServer.Account)));
                // The restarted server has forgotten the tokens it issued, so the refresh fails
                // and the program deletes its session.
                server.Restart();
                Assert.Equal(Diary.Reply("6", "null", "\"Google authorization expired or was revoked. Reconnect Google Drive; your diary is unchanged.\""),
                    diary.Ask(Authorize("6", false, true, SignInServer.Account)));
                Assert.False(File.Exists(Session(diary)));
            }
        }

        [Fact]
        public void DriveClearDeletesTheSavedSession()
        {
            using (var server = new SignInServer())
            using (var diary = new Diary(google: server.Address))
            {
                Token(diary.Ask(Authorize("5", true, false, SignInServer.Account)));
                Assert.Equal(Diary.Reply("6", "{\"cleared\":true}"), diary.Ask("{\"id\":\"6\",\"action\":\"driveClear\"}"));
                Assert.False(File.Exists(Session(diary)));
            }
        }

        [Fact]
        public void CallbackTakesOnlyThisSignInsCode()
        {
            const string redirect = "http://127.0.0.1:5000/oauth2callback";
            // Accepted only on the redirect's path with exactly one code and one matching state.
            Assert.Equal("abc", GoogleDriveAuth.CallbackCode("/oauth2callback?code=abc&state=s1", redirect, "s1"));
            // A wrong state, a repeated state, another path, a path starting with two slashes and
            // two codes each give null.
            Assert.Null(GoogleDriveAuth.CallbackCode("/oauth2callback?code=abc&state=s2", redirect, "s1"));
            Assert.Null(GoogleDriveAuth.CallbackCode("/oauth2callback?code=abc&state=s1&state=s1", redirect, "s1"));
            Assert.Null(GoogleDriveAuth.CallbackCode("/favicon.ico?code=abc&state=s1", redirect, "s1"));
            Assert.Null(GoogleDriveAuth.CallbackCode("//evil/oauth2callback?code=abc&state=s1", redirect, "s1"));
            Assert.Null(GoogleDriveAuth.CallbackCode("/oauth2callback?code=a&code=b&state=s1", redirect, "s1"));
            // An error parameter cancels the sign-in by throwing instead of giving null.
            Assert.Throws<OperationCanceledException>(() => GoogleDriveAuth.CallbackCode("/oauth2callback?error=access_denied&state=s1", redirect, "s1"));
        }
    }
}
