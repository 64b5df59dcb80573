/*
 * Tests the sync folder actions: syncFolderChoose picks a folder in the Browse For Folder dialog,
 * makes a sync folder inside it and records a grant in the profile, and the check, append, list,
 * read and remove actions then work on that folder and on snapshot file names. Choose is the
 * shared first step, and each test sends its messages in order with rising ids.
 */
using System.IO;
using Xunit;

namespace CalleRix
{
    public class SyncFolderTests
    {
        static string Folder(string id, string action, string folder, string file = null, string data = null)
        {
            return "{\"id\":\"" + id + "\",\"action\":\"" + action + "\",\"folder\":\"" + folder + "\"" +
                (file == null ? "" : ",\"file\":\"" + file + "\"") + (data == null ? "" : ",\"data\":\"" + data + "\"") + "}";
        }

        /// <summary>Chooses the first folder in the dialog, the desktop, and gives the sync folder made in it.</summary>
        static string Choose(Diary diary)
        {
            diary.Send("{\"id\":\"1\",\"action\":\"syncFolderChoose\"}");
            // Tab, Down and Return select the tree's first entry, the desktop, and accept it.
            Diary.Press("Browse For Folder", "Tab Down Return");
            // The program makes this subfolder inside the chosen one and answers with its path.
            string folder = Path.Combine(diary.Home, "Desktop", "My Journal Diary encrypted sync");
            Assert.Equal(Diary.Reply("1", "\"" + folder + "\""), diary.Next());
            return folder;
        }

        [Fact]
        public void ChoosingAFolderCreatesAndGrantsItAndCancellingAnswersNull()
        {
            using (var diary = new Diary())
            {
                string folder = Choose(diary);
                Assert.True(Directory.Exists(folder));
                string[] grants = Directory.GetFiles(Path.Combine(diary.Profile(), "SyncFolders"));
                // Exactly one grant file, holding the folder's path as text.
                Assert.Equal(folder, File.ReadAllText(Assert.Single(grants)));
                diary.Send("{\"id\":\"2\",\"action\":\"syncFolderChoose\"}");
                Diary.Press("Browse For Folder", "Escape");
                Assert.Equal(Diary.Reply("2", "null"), diary.Next());
            }
        }

        [Fact]
        public void SnapshotsAreAppendedListedReadAndRemoved()
        {
            using (var diary = new Diary())
            {
                string folder = Choose(diary);
                Assert.Equal(Diary.Reply("2", "true"), diary.Ask(Folder("2", "syncFolderCheck", folder)));
                // Each append writes a new snapshot and answers true.
                Assert.Equal(Diary.Reply("3", "true"), diary.Ask(Folder("3", "syncFolderAppend", folder, "solveren-2026-12-18.json", "first")));
                Assert.Equal(Diary.Reply("4", "true"), diary.Ask(Folder("4", "syncFolderAppend", folder, "solveren-2026-12-19.json", "second")));
                string listed = diary.Ask(Folder("5", "syncFolderList", folder));
                // The list's order is not fixed, so either order of the two names passes.
                Assert.True(listed == Diary.Reply("5", "[\"solveren-2026-12-18.json\",\"solveren-2026-12-19.json\"]") ||
                    listed == Diary.Reply("5", "[\"solveren-2026-12-19.json\",\"solveren-2026-12-18.json\"]"), listed);
                Assert.Equal(Diary.Reply("6", "\"first\""), diary.Ask(Folder("6", "syncFolderRead", folder, "solveren-2026-12-18.json")));
                Assert.Equal(Diary.Reply("7", "true"), diary.Ask(Folder("7", "syncFolderRemove", folder, "solveren-2026-12-19.json")));
                // After one snapshot is removed, only the other file remains in the folder.
                Assert.Equal(new[] { Path.Combine(folder, "solveren-2026-12-18.json") }, Directory.GetFiles(folder));
            }
        }

        [Fact]
        public void FolderRulesRefuseOtherFoldersNamesOverwritesAndInvalidText()
        {
            using (var diary = new Diary())
            {
                string folder = Choose(diary);
                // Only the chosen folder, spelled as it was answered.
                Assert.Equal(Diary.Failed("2"), diary.Ask(Folder("2", "syncFolderCheck", diary.Home)));
                Assert.Equal(Diary.Failed("3"), diary.Ask(Folder("3", "syncFolderCheck", folder + "/")));
                // Only snapshot names, inside the folder.
                Assert.Equal(Diary.Failed("4"), diary.Ask(Folder("4", "syncFolderAppend", folder, "../solveren-x.json", "x")));
                Assert.Equal(Diary.Failed("5"), diary.Ask(Folder("5", "syncFolderAppend", folder, "mvr-x.json", "x")));
                // Neither refused append left a .json file beside the sync folder.
                Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(folder), "*.json"));
                // An append never overwrites.
                Assert.Equal(Diary.Reply("6", "true"), diary.Ask(Folder("6", "syncFolderAppend", folder, "solveren-a.json", "first")));
                Assert.Equal(Diary.Failed("7"), diary.Ask(Folder("7", "syncFolderAppend", folder, "solveren-a.json", "second")));
                Assert.Equal("first", File.ReadAllText(Path.Combine(folder, "solveren-a.json")));
                // The list holds snapshot names alone, and a snapshot must be UTF-8.
                File.WriteAllText(Path.Combine(folder, "solveren-x y.json"), "x");
                // 0xC3 opens a two-byte UTF-8 sequence but 0x28 is not a continuation byte, so
                // this file is listed yet cannot be read.
                File.WriteAllBytes(Path.Combine(folder, "solveren-b.json"), new byte[] { 0x61, 0xC3, 0x28 });
                string listed = diary.Ask(Folder("8", "syncFolderList", folder));
                Assert.True(listed == Diary.Reply("8", "[\"solveren-a.json\",\"solveren-b.json\"]") ||
                    listed == Diary.Reply("8", "[\"solveren-b.json\",\"solveren-a.json\"]"), listed);
                Assert.Equal(Diary.Failed("9"), diary.Ask(Folder("9", "syncFolderRead", folder, "solveren-b.json")));
            }
        }
    }
}
