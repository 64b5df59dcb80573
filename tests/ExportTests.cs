/*
 * Tests the saveFile and saveImage actions through the Save As dialog, driven with xdotool:
 * confirmed saves land in the diary's home and reply with that location, a cancelled dialog
 * replies saved false, and names or data that break the rules get the failure reply before any
 * dialog opens.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalleRix
{
    public class ExportTests
    {
        /// <summary>
        /// Every byte value from 0 to 255 once, so any change made in decoding shows.
        /// </summary>
        static readonly byte[] Photo = Enumerable.Range(0, 256).Select(value => (byte)value).ToArray();

        static string Save(string id, string action, string name, string data)
        {
            return "{\"id\":\"" + id + "\",\"action\":\"" + action + "\",\"name\":\"" + name + "\",\"data\":\"" + data + "\"}";
        }

        static string Saved(string id, Diary diary)
        {
            // A confirmed save replies with the folder saved into, which is the home folder in
            // these tests.
            return Diary.Reply(id, "{\"saved\":true,\"location\":\"" + diary.Home + "\"}");
        }

        [Fact]
        public void SaveFileWritesExactlyTheDataReplacesOnlyWhenConfirmedAndCancelSavesNothing()
        {
            using (var diary = new Diary())
            {
                string file = Path.Combine(diary.Home, "diary.json");
                // The C# escapes send {\"entries\":[]} inside the JSON string, which the program
                // must write as {"entries":[]}.
                diary.Send(Save("1", "saveFile", "diary.json", "{\\\"entries\\\":[]}"));
                Diary.Press("Save As", "Return");
                Assert.Equal(Saved("1", diary), diary.Next());
                Assert.Equal("{\"entries\":[]}", File.ReadAllText(file));
                // The dialog asks before it replaces the file.
                diary.Send(Save("2", "saveFile", "diary.json", "second"));
                // The first Return accepts the name, the second confirms replacing the existing
                // file.
                Diary.Press("Save As", "Return Return");
                Assert.Equal(Saved("2", diary), diary.Next());
                Assert.Equal("second", File.ReadAllText(file));
                diary.Send(Save("3", "saveFile", "diary.json", "third"));
                Diary.Press("Save As", "Escape");
                Assert.Equal(Diary.Reply("3", "{\"saved\":false}"), diary.Next());
                Assert.Equal("second", File.ReadAllText(file));
            }
        }

        [Fact]
        public void SaveImageWritesTheDecodedBytes()
        {
            using (var diary = new Diary())
            {
                diary.Send(Save("1", "saveImage", "photo.png", "data:image/png;base64," + Convert.ToBase64String(Photo)));
                Diary.Press("Save As", "Return");
                Assert.Equal(Saved("1", diary), diary.Next());
                Assert.Equal(Photo, File.ReadAllBytes(Path.Combine(diary.Home, "photo.png")));
            }
        }

        [Fact]
        public void ExportRulesAnswerBeforeAnyDialog()
        {
            using (var diary = new Diary())
            {
                // Refused in turn: an .exe name, a .jpg name for PNG data, and data that is not an
                // image.
                Assert.Equal(Diary.Failed("1"), diary.Ask(Save("1", "saveFile", "diary.exe", "x")));
                Assert.Equal(Diary.Failed("2"), diary.Ask(Save("2", "saveImage", "photo.jpg", "data:image/png;base64," + Convert.ToBase64String(Photo))));
                Assert.Equal(Diary.Failed("3"), diary.Ask(Save("3", "saveImage", "photo.png", "data:text/plain;base64,eA==")));
            }
        }
    }
}
