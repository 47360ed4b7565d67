/*
 * Drives the library jobs through a running scene. Scene.Start builds it on a root, Scene.Run
 * types commands such as select, set, click, key, drop and wait into it, and Scene.Text,
 * Scene.Dump and Scene.On read back labels, element trees and values taken on the scene side. Each
 * fact builds its own library with Lib and checks both the UI and the files on disk, such as
 * metadata.json, bookmarks.json and the Trash folder under the root. Scene.Restart starts the
 * scene again on the same root, which shows what was persisted, and Host.QueueLine supplies the
 * answer to the next dialog.
 */
using UnityEngine;
using Xunit;

namespace DOUGA.Tests
{
    /// <summary>The library jobs, each driven by typed commands on a scene the start builds.</summary>
    public class LibraryJobsTests
    {
        /// <summary>
        /// Builds a root with clip.mp4 (1 s) and pic.png, plus a sub folder that holds only
        /// photo.jpg; sub comes back as a full path.
        /// </summary>
        private static string Lib(out string sub)
        {
            string root = TestEnv.NewDir();
            sub = Directory.CreateDirectory(Path.Combine(root, "sub")).FullName;
            TestEnv.MakeClip(root, "clip.mp4", 1);
            TestEnv.MakeImage(root, "pic.png");
            TestEnv.MakeImage(sub, "photo.jpg");
            return root;
        }

        /// <summary>
        /// Returns false while the file does not exist yet, so it also works for files the app has
        /// not written.
        /// </summary>
        private static bool Has(string file, string text) => File.Exists(file) && File.ReadAllText(file).Contains(text);

        [Fact]
        public void RootDialogRefreshAndF2ChangeTheRootAndCountIt()
        {
            string root = Lib(out string sub);
            Scene.Start(root);
            // This first click has no answer queued; only the second click, after sub is queued,
            // changes the root.
            Scene.Run("click ChangeRootButton");
            Host.QueueLine(sub);
            Scene.Run("click ChangeRootButton", "wait 0.5");
            // sub holds one file and no folders, hence the counts 1 and 0.
            Assert.StartsWith("Total Items: 1  Folders: 0", Scene.Text("StatusLabel"));
            // The new root is kept in PlayerPrefs under RootPath.
            Assert.Equal(sub, Scene.On(() => PlayerPrefs.GetString("RootPath")));

            TestEnv.MakeImage(sub, "late.png");
            // late.png was added outside the app; Refresh picks it up, so the count goes from 1 to
            // 2.
            Scene.Run("click RefreshButton", "wait 0.5");
            Assert.StartsWith("Total Items: 2", Scene.Text("StatusLabel"));

            // F2 switches the root to StreamingAssets, so that folder is created beforehand.
            Directory.CreateDirectory(Application.streamingAssetsPath);
            Scene.Run("key F2", "wait 0.5");
            Assert.Equal(Application.streamingAssetsPath, Scene.On(() => PlayerPrefs.GetString("RootPath")));
            Assert.Contains("StreamingAssets", Scene.Text("SystemMessageLabel"));
        }

        [Fact]
        public void SelectingFillsThePanelOrShowsTheSelectionOrFolderMessage()
        {
            string root = Lib(out _);
            Scene.Start(root);
            Scene.Run("select FileTreeView clip.mp4", "wait 0.5");
            // NameField is read on the scene side as a TextField value.
            Assert.Equal("clip.mp4", Scene.On(() => ((UnityEngine.UIElements.TextField)Host.Find("NameField")).value));
            Assert.Contains("HueSlider", Scene.Dump("EffectsPanel"));
            // The 1 s clip shows 00:01 in the time label.
            Assert.Contains("00:01", Scene.Text("TimeLabel"));

            // With two files selected, the message label counts items and folders instead of
            // filling the panel.
            Scene.Run("select FileTreeView clip.mp4 pic.png");
            Assert.Equal("Selection: 2 Items, 0 Folders", Scene.Text("SystemMessageLabel"));
            Scene.Run("select FileTreeView sub");
            // A single folder shows its name in the preview placeholder.
            Assert.Equal("Folder: sub", Scene.Text("PreviewPlaceholder"));
        }

        [Fact]
        public void SearchFiltersByTextAndTypeAndKeepsTheToggles()
        {
            string root = Lib(out _);
            Scene.Start(root);
            // The text search for clip leaves pic.png out of the tree, and Clear brings it back.
            Scene.Run("set SearchInput clip", "click SearchButton");
            Assert.DoesNotContain("pic.png", Scene.Dump("FileTreeView"));
            Scene.Run("click SearchClearButton");
            Assert.Contains("pic.png", Scene.Dump("FileTreeView"));

            // Unchecking the PNG type hides png files while the mp4 stays listed.
            Scene.Run("set SearchPngToggle false");
            Assert.DoesNotContain("pic.png", Scene.Dump("FileTreeView"));
            Assert.Contains("clip.mp4", Scene.Dump("FileTreeView"));
            // The toggle comes back unchecked after a restart, so its state is persisted.
            Scene.Restart(root);
            Assert.Contains("SearchPngToggle \"PNG\" = false", Scene.Dump("SearchArea"));
        }

        [Fact]
        public void MetadataIsWrittenForEachSelectedRowAndShownAfterARestart()
        {
            string root = Lib(out _);
            string meta = Path.Combine(root, "metadata.json");
            Scene.Start(root);
            // The note commits on blur; the wait gives the hue change time to reach metadata.json.
            Scene.Run("select FileTreeView clip.mp4", "set NotesField a note", "blur", "set HueSlider 0.3", "wait 0.8");
            Assert.True(Has(meta, "a note") && Has(meta, "0.3"));

            // With two rows selected, the tags and the rating are written to both entries.
            Scene.Run("select FileTreeView clip.mp4 pic.png", "set TagsField both", "key Return", "set RatingSlider 4", "wait 0.8");
            // Splitting on the quoted tag gives one more part than there are matches, so 3 parts
            // mean 2 entries.
            Assert.Equal(2, File.ReadAllText(meta).Split("\"both\"").Length - 1);

            // After the restart the panel reads pic.png's values back from disk.
            Scene.Restart(root);
            Scene.Run("select FileTreeView pic.png");
            string panel = Scene.Dump("PropertiesPanel");
            Assert.Contains("TagsField \"Tags\" = both", panel);
            Assert.Contains("RatingSlider \"Rating\" = 4", panel);
        }

        [Fact]
        public void BookmarksToggleAndAreRemovedFromTheirTree()
        {
            string root = Lib(out _);
            string marks = Path.Combine(root, "bookmarks.json");
            Scene.Start(root);
            Scene.Run("select FileTreeView pic.png", "focus NameField", "key B"); // typing B in a field bookmarks nothing
            Assert.False(Has(marks, "pic.png"));
            // Both the button and B pressed with the tree focused add a bookmark.
            Scene.Run("select FileTreeView clip.mp4", "click BookmarkButton", "select FileTreeView pic.png", "focus FileTreeView", "key B");
            Assert.True(Has(marks, "clip.mp4") && Has(marks, "pic.png"));

            // The Delete key in the focused bookmarks tree removes the entry from bookmarks.json.
            Scene.Run("click BookmarksFoldout", "select BookmarksTreeView clip.mp4", "focus BookmarksTreeView", "key Delete");
            Assert.False(Has(marks, "clip.mp4"));
            // The context menu removes the entry as well, and the tree drops its row.
            Scene.Run("select BookmarksTreeView pic.png", "rclick BookmarksTreeView", "click \"Delete Bookmark\"");
            Assert.False(Has(marks, "pic.png"));
            Assert.DoesNotContain("pic.png", Scene.Dump("BookmarksTreeView"));
        }

        [Fact]
        public void RenameCarriesMetadataAndBulkAndSequentialRenameNumberFiles()
        {
            string root = Lib(out string sub);
            TestEnv.MakeImage(root, "pic2.png");
            Scene.Start(root);
            // Tags are set before the rename so that their move to the new name can be checked;
            // the new name keeps .mp4.
            Scene.Run("select FileTreeView clip.mp4", "set TagsField t1", "key Return", "set NameField movie", "click RenameButton");
            Assert.True(File.Exists(Path.Combine(root, "movie.mp4")));
            Assert.Equal("リネーム完了: movie.mp4", Scene.Text("SystemMessageLabel"));
            // metadata.json now keys the entry by the new name.
            Assert.Contains("\"movie.mp4\"", File.ReadAllText(Path.Combine(root, "metadata.json")));

            // Several rows: a folder among them is refused with its message; files of one folder are numbered.
            Scene.Run("select FileTreeView pic.png sub", "set NameField x", "click RenameButton");
            Assert.Contains("フォルダが含まれている", Scene.Text("SystemMessageLabel"));
            // Two files of one folder get the base name plus three-digit numbers starting at 001,
            // each keeping its extension.
            Scene.Run("select FileTreeView pic.png pic2.png", "set NameField shot", "click RenameButton", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(root, "shot001.png")) && File.Exists(Path.Combine(root, "shot002.png")));
            // No dialog reporting a cancel was shown.
            Assert.DoesNotContain("Cancelled", Scene.Dump());

            // A move that fails partway (a file gone) puts the files already moved back under their names.
            Scene.Run("select FileTreeView shot001.png shot002.png");
            // shot002.png is deleted after it was selected, so moving the second file fails.
            File.Delete(Path.Combine(root, "shot002.png"));
            Scene.Run("set NameField z", "click RenameButton", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(root, "shot001.png")));
            // The only png left is shot001.png under its old name; nothing renamed to z remains.
            Assert.Equal(new[] { "shot001.png" }, Directory.GetFiles(root, "*.png").Select(Path.GetFileName));
            // OK dismisses the dialog still open after the failed run.
            Scene.Run("click OK");

            TestEnv.MakeImage(sub, "b.png");
            TestEnv.MakeImage(sub, "c.png");
            // sub now holds b.png, c.png and photo.jpg, and the menu item asks for confirmation
            // first.
            Scene.Run("click RefreshButton", "wait 0.3", "select FileTreeView sub", "rclick sub", "click \"連番リネーム (画像)\"");
            // c.png is removed while the confirmation is open, so the run fails on it.
            File.Delete(Path.Combine(sub, "c.png"));
            Scene.Run("click Yes", "wait 0.3");
            // The failed run leaves every remaining name unchanged.
            Assert.Equal(new[] { "b.png", "photo.jpg" }, Directory.GetFiles(sub).Select(Path.GetFileName).Order());
            Scene.Run("click OK", "rclick sub", "click \"連番リネーム (画像)\"", "click Yes", "wait 0.3");
            // The second run turns b.png into 001.png and photo.jpg into 002.jpg, each keeping its
            // own extension.
            Assert.Equal(new[] { "001.png", "002.jpg" }, Directory.GetFiles(sub).Select(Path.GetFileName).Order());
            // F4 opens the same confirmation for the selected folder, with its file count.
            Scene.Run("key F4");
            Assert.Contains("件のすべてのファイル (001...)を連番にリネームしますか", Scene.Dump());
        }

        [Fact]
        public void NewFolderCopyCutPasteDeleteAndEmptyTrash()
        {
            string root = Lib(out string sub);
            Scene.Start(root);
            // New Folder is created inside the selected folder.
            Scene.Run("select FileTreeView sub", "click NewFolderButton", "wait 0.3");
            Assert.True(Directory.Exists(Path.Combine(sub, "New Folder")));

            // Ctrl+C and then Ctrl+V on sub copies the file, so pic.png is in both places.
            Scene.Run("select FileTreeView pic.png", "focus FileTreeView", "key C ctrl", "select FileTreeView sub", "key V ctrl", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(sub, "pic.png")) && File.Exists(Path.Combine(root, "pic.png")));
            // Esc after Ctrl+X drops the cut, so the paste moves nothing.
            Scene.Run("select FileTreeView clip.mp4", "key X ctrl", "key Esc", "select FileTreeView sub", "key V ctrl", "wait 0.3");
            Assert.False(File.Exists(Path.Combine(sub, "clip.mp4")));
            // A cut and paste through the context menu moves clip.mp4 into sub.
            Scene.Run("select FileTreeView clip.mp4", "rclick clip.mp4", "click \"移動 (切り取り)\"", "select FileTreeView sub", "rclick sub", "click 貼り付け", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(sub, "clip.mp4")));

            // Deleting moves the file into a Trash folder under the root.
            Scene.Run("select FileTreeView pic.png", "rclick pic.png", "click 削除", "click Yes", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(root, "Trash", "pic.png")));
            // Deleting from Trash removes everything in it for good.
            Scene.Run("select FileTreeView Trash", "rclick Trash", "click 完全に削除", "click Yes", "wait 0.3");
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Trash")));
        }

        [Fact]
        public void DroppedFilesAreCopiedIntoTheSelectedFolderAndRowsDragIntoFolders()
        {
            string root = Lib(out string sub);
            string outside = TestEnv.MakeImage(TestEnv.NewDir(), "dropped.png");
            Scene.Start(root);
            // The pointer is off the rows (a row under it would be the target), so the selection decides.
            Scene.On(() => Input.mousePosition = new Vector3(-50, -50, 0));
            // The dropped file is copied into sub, the selected folder.
            Scene.Run("select FileTreeView sub", $"drop {outside}", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(sub, "dropped.png")));
            Assert.Equal("インポート完了", Scene.Text("SystemMessageLabel"));
            // The tree still lists the root after the import.
            Assert.Contains(Path.GetFileName(root), Scene.Dump("FileTreeView"));

            // Dragging the row onto sub puts pic.png there.
            Scene.Run("select FileTreeView pic.png", "drag pic.png sub", "wait 0.3");
            Assert.True(File.Exists(Path.Combine(sub, "pic.png")));
        }

        [Fact]
        public void LayoutButtonsCycleSwapCollapseAndQuit()
        {
            string root = Lib(out _);
            Scene.Start(root);
            string first = Scene.Text("ViewModeButton");
            Scene.Run("click ViewModeButton");
            string second = Scene.Text("ViewModeButton");
            Scene.Run("click ViewModeButton", "click ViewModeButton");
            // Three clicks bring the label back while one does not, so the button cycles through
            // three modes.
            Assert.Equal(first, Scene.Text("ViewModeButton"));
            Assert.NotEqual(first, second);

            Scene.Run("click SwitchLayoutButton");
            // The swapped layout survives the restart: RightSplitView becomes the first child of
            // MainSplitView.
            Scene.Restart(root);
            Assert.StartsWith("TwoPaneSplitView MainSplitView\n  TwoPaneSplitView RightSplitView", Scene.Dump("MainSplitView").Replace("\r", ""));

            // Opening the Bookmarks foldout closes the Library foldout.
            Scene.Run("click BookmarksFoldout");
            Assert.Contains("LibraryFoldout \"Library\" = closed", Scene.Dump("LibraryContent"));
            Scene.Run("click ExpandPreviewButton");
            // Expanding the preview takes the tabs pane out of the tree, and expanding the width
            // takes out the library pane.
            Assert.DoesNotContain("TabsPane", Scene.Dump("RightSplitView"));
            Scene.Run("click ExpandWidthButton");
            Assert.DoesNotContain("LibraryPane", Scene.Dump("MainSplitView"));

            // Window mode switches to full screen, and Quit sets the quit request.
            Scene.Run("click WindowModeButton");
            Assert.True(Scene.On(() => Screen.fullScreen));
            Scene.Run("click QuitButton", "wait 0.3");
            Assert.True(Scene.On(() => PlayerLoop.QuitRequested));
        }

        [Fact]
        public void LanguageRelabelsInPlaceAndF12ReloadsInTheOther()
        {
            string root = Lib(out _);
            Scene.Start(root);
            Scene.Run("select FileTreeView clip.mp4");
            // The labels start in Japanese, and the toggle relabels them in place without a
            // reload.
            Assert.Equal("動画をエクスポート", Scene.Text("ExportButton"));
            Scene.Run("click LanguageToggleButton");
            Assert.Equal("Export Video", Scene.Text("ExportButton"));
            // The toggle's label shows the current language and the one it would switch to.
            Assert.Equal("EN → JP", Scene.Text("LanguageToggleButton"));

            // F12 reloads the scene in the other language without quitting, and the tree is filled
            // again.
            Scene.Run("key F12", "wait 0.5");
            Assert.False(Scene.On(() => PlayerLoop.QuitRequested));
            Assert.Equal("JP → EN", Scene.Text("LanguageToggleButton"));
            Assert.Contains("clip.mp4", Scene.Dump("FileTreeView"));
        }

        [Fact]
        public void OpenFolderUrlAndHelpReachTheirStandIns()
        {
            string root = Lib(out _);
            var logs = new List<string>();
            Application.LogCallback grab = (m, s, t) => logs.Add(m);
            Scene.Start(root);
            // The handler is attached only after start, so it catches just the logs the commands
            // produce, and the finally block removes it.
            Application.logMessageReceived += grab;
            try
            {
                // Open with an empty URL gives a message instead of opening anything.
                Scene.Run("click OpenFolderButton", "select FileTreeView clip.mp4", "set URL \"\"", "click Open");
                Assert.Equal("URLが入力されていません", Scene.Text("SystemMessageLabel"));
                Scene.Run("key F1");
                Assert.Equal("ヘルプページをブラウザで開きます", Scene.Text("SystemMessageLabel"));
            }
            finally { Application.logMessageReceived -= grab; }
            // No log line reports an exception or a call to explorer.exe, and the app keeps
            // running.
            Assert.DoesNotContain(logs, m => m.Contains("Exception") || m.Contains("explorer.exe"));
            Assert.False(Scene.On(() => PlayerLoop.QuitRequested));
        }
    }
}
