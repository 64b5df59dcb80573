/*
 * Tests the host window around the page: the profile folder, the setReminder action and its saved
 * file, which messages get answered, the origin check on messages, opening links, the back key,
 * focus loss during dictation, and the address checks for Drive and premium requests. Most tests
 * go through Diary, and one calls the private Receive handler by reflection with a foreign source.
 * The last two call the static IsDrive and IsPremium directly. Some tests start X tools, namely
 * xdotool, a window manager and xmessage, so they need a display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace CalleRix
{
    public class WindowTests
    {
        /// <summary>
        /// A valid request with id "1" and a two-digit HH:mm time; its reply reports enabled true
        /// and background false.
        /// </summary>
        const string Reminder = "{\"id\":\"1\",\"action\":\"setReminder\",\"time\":\"07:30\"}";
        /// <summary>
        /// The script the host runs on the page when the window loses focus, as the focus test
        /// expects.
        /// </summary>
        const string Background = "window.dispatchEvent(new Event('solveren-app-background'))";

        [Fact]
        public void StartCreatesTheProfileAndOpensThePage()
        {
            using (var diary = new Diary())
            {
                Assert.True(Directory.Exists(Path.Combine(diary.Profile(), "VaultProfile")));
            }
        }

        [Fact]
        public void SetReminderSavesAValidTime()
        {
            using (var diary = new Diary())
            {
                Assert.Equal(Diary.Reply("1", "{\"enabled\":true,\"background\":false}"), diary.Ask(Reminder));
                Assert.Equal("07:30", File.ReadAllText(Path.Combine(diary.Profile(), "reminder.txt")));
                // "7:30" lacks the leading zero, so id 2 fails and no new time is written over the
                // saved one.
                Assert.Equal(Diary.Failed("2"), diary.Ask("{\"id\":\"2\",\"action\":\"setReminder\",\"time\":\"7:30\"}"));
            }
        }

        [Fact]
        public void SavedReminderShowsTheNoticeAtItsMinute()
        {
            // The first check comes 15 seconds after the start, and must fall in the same minute.
            while (DateTime.Now.Second > 35) { Thread.Sleep(1000); }
            string home = Diary.NewHome();
            Directory.CreateDirectory(Diary.Profile(home));
            // Saves the current minute with a trailing newline, so the notice can only appear if
            // the saved time is read despite the newline.
            File.WriteAllText(Path.Combine(Diary.Profile(home), "reminder.txt"), DateTime.Now.ToString("HH:mm") + "\n");
            using (new Diary(home))
            {
                // Mono shows the notice as a window named after its text.
                Assert.NotNull(Diary.Run("timeout", "25 xdotool search --sync --name \"^Take a breath. Your private diary is ready.$\""));
            }
        }

        [Fact]
        public void OnlyMessagesWithAValidIdGetAReply()
        {
            using (var diary = new Diary())
            {
                // Four messages that get no reply: no id, an id with a letter, a 13-digit id, and
                // a numeric rather than string id. Ask is expected to return the failure for 9, so
                // none of them may have written a reply, and none may save the reminder file.
                diary.Send("{\"action\":\"setReminder\",\"time\":\"07:30\"}");
                diary.Send("{\"id\":\"1a\",\"action\":\"setReminder\",\"time\":\"07:30\"}");
                diary.Send("{\"id\":\"1234567890123\",\"action\":\"setReminder\",\"time\":\"07:30\"}");
                diary.Send("{\"id\":1,\"action\":\"setReminder\",\"time\":\"07:30\"}");
                Assert.Equal(Diary.Failed("9"), diary.Ask("{\"id\":\"9\",\"action\":\"lockDiary\"}"));
                Assert.False(File.Exists(Path.Combine(diary.Profile(), "reminder.txt")));
            }
        }

        [Fact]
        public void MessagesFromAnotherDocumentAreIgnored()
        {
            string profile = Diary.NewHome();
            using (var window = new DiaryWindow(profile))
            {
                // Receive is private, so reflection calls it with a null sender and a message from
                // another origin; the reminder file must not appear in the profile afterwards.
                typeof(DiaryWindow).GetMethod("Receive", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window,
                    new object[] { null, new CoreWebView2WebMessageReceivedEventArgs("https://example.com/", Reminder) });
            }
            Assert.False(File.Exists(Path.Combine(profile, "reminder.txt")));
        }

        [Fact]
        public void ClickedLinksOpenOnlyListedPagesAndTheWindowStays()
        {
            var listed = new[] { "https://ixdavex.com/tools/", "https://www.pexels.com/search/forest/", "https://unsplash.com/s/photos/sea", "mailto:support@ixdavex.com" };
            // Refused: another path on a listed host, a photo page instead of a search, a
            // non-default port, an unknown host, and a host on port 8443.
            var others = new[] { "https://ixdavex.com/other/", "https://unsplash.com/photos/x", "https://www.pexels.com:8443/search/x/", "https://example.com/", "https://selnelia.invalid:8443/index.html" };
            using (var diary = new Diary())
            {
                // Each link is sent as a raw line; Opened returns what was opened outside the
                // window, compared without regard to order.
                foreach (var link in listed.Concat(others)) { diary.Send(link); }
                // No page loads, and the page still answers from its own origin.
                Assert.Equal(Diary.Reply("1", "{\"enabled\":true,\"background\":false}"), diary.Ask(Reminder));
                Assert.Equal(listed.OrderBy(link => link), diary.Opened().OrderBy(link => link));
            }
        }

        [Fact]
        public void AltLeftRunsThePageBackHandler()
        {
            using (var diary = new Diary())
            {
                // Sends the keys to the window titled "My Journal Diary"; the host then runs the
                // page's back handler script, which Next reads.
                Diary.Press("My Journal Diary", "alt+Left");
                Assert.Equal("if(window.SOLVERENHandleBack)window.SOLVERENHandleBack()", diary.Next());
            }
        }

        [Fact]
        public void LosingFocusStopsDictationAndTellsThePage()
        {
            string microphone = Path.GetTempFileName();
            // One utterance of 60 words keeps dictation running while the focus changes.
            File.WriteAllText(microphone, string.Join(" ", Enumerable.Repeat("word", 60)));
            // Activation needs a window manager; another window takes the focus.
            var manager = Diary.Start("matchbox-window-manager", "-use_titlebar no");
            Process other = null;
            try
            {
                // Gives the window manager time to start before the diary window opens.
                Thread.Sleep(500);
                using (var diary = new Diary(microphone: microphone))
                {
                    diary.Send("{\"id\":\"4\",\"action\":\"voiceStart\",\"session\":\"s1\",\"language\":\"en-US\"}");
                    Assert.Contains(diary.During(1000), line => line.Contains("\"partial\""));
                    other = Diary.Start("xmessage", "another window");
                    // Once xmessage takes the focus, the background script runs, and the silence
                    // of the next 1.5 seconds shows that dictation stopped without a final.
                    Assert.Contains(Background, diary.During(3000));
                    Assert.Empty(diary.During(1500));
                }
            }
            finally
            {
                // Runs even when an assert fails; other stays null if xmessage was never started.
                if (other != null) { Diary.Stop(other); }
                Diary.Stop(manager);
            }
        }

        /// <summary>
        /// Only https on the default port counts, with drive/v3/files, its upload path, or
        /// drive/v3/about with a query; "aboutme", v2, http and port 8443 are refused.
        /// </summary>
        [Theory]
        [InlineData("https://www.googleapis.com/drive/v3/files", true)]
        [InlineData("https://www.googleapis.com/upload/drive/v3/files/abc?uploadType=media", true)]
        [InlineData("https://www.googleapis.com/drive/v3/about?fields=user", true)]
        [InlineData("https://www.googleapis.com/drive/v3/aboutme", false)]
        [InlineData("https://www.googleapis.com/drive/v2/files", false)]
        [InlineData("http://www.googleapis.com/drive/v3/files", false)]
        [InlineData("https://www.googleapis.com:8443/drive/v3/files", false)]
        public void DriveRequestsAreTheFilesAndAboutApis(string address, bool drive)
        {
            Assert.Equal(drive, DiaryWindow.IsDrive(address));
        }

        /// <summary>
        /// v1 and v2 of the diary API count; v3, user info in the address, an explicit port or
        /// plain http are refused.
        /// </summary>
        [Theory]
        [InlineData("https://ixdavex.com/wp-json/solveren-diary/v1/verify", true)]
        [InlineData("https://ixdavex.com/wp-json/solveren-diary/v2/verify", true)]
        [InlineData("https://ixdavex.com/wp-json/solveren-diary/v3/verify", false)]
        [InlineData("https://user@ixdavex.com/wp-json/solveren-diary/v1/verify", false)]
        [InlineData("https://ixdavex.com:8443/wp-json/solveren-diary/v1/verify", false)]
        [InlineData("http://ixdavex.com/wp-json/solveren-diary/v1/verify", false)]
        public void PremiumRequestsAreTheDiaryApi(string address, bool premium)
        {
            Assert.Equal(premium, DiaryWindow.IsPremium(address));
        }
    }
}
