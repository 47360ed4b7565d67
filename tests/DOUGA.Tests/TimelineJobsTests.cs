/*
 * Exercises the timeline tab's work tray: filling it from the library, dropping overlays and
 * soundtracks on cards, per-card settings, sequence playback, joining the tray into one video, and
 * the stamp batch. Most tests build the tray with typed drags and clicks, then read it back
 * through dumps of WorkTrayContent and the values of named fields. Once Bookmarks is clicked and
 * the library folds away, names such as a.mp4 or main-label refer to tray labels, so clicks and
 * right-clicks act on cards.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace DOUGA.Tests
{
    public class TimelineJobsTests
    {
        /// <summary>
        /// Counts dump lines that start with two spaces and VisualElement; these tests take that
        /// count as the number of cards in the tray.
        /// </summary>
        private static int Cards() => Scene.Dump("WorkTrayContent").Split("\n").Count(l => l.StartsWith("  VisualElement"));

        private static string Value(string name) => Scene.On(() => ValueNow(name));

        // Scene.WaitFor's condition runs on the scene's thread, so it reads the elements directly.
        private static string ValueNow(string name) => Host.Find(name) switch
        {
            TextField t => t.value,
            Slider s => s.value.ToString("0.##", CultureInfo.InvariantCulture),
            TextElement t => t.text,
            _ => "",
        };

        /// <summary>Tray [a.mp4 with stamp.png overlay, c.png with d.wav soundtrack], built by drags from the library.</summary>
        private static string StartWithTray(Action<string> moreMedia = null)
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeClip(root, "a.mp4", 1);
            TestEnv.MakeImage(root, "c.png");
            TestEnv.MakeWav(root, "d.wav", 1.5);
            TestEnv.MakeImage(Directory.CreateDirectory(Path.Combine(root, "sub")).FullName, "stamp.png", "32x32");
            moreMedia?.Invoke(root);
            Scene.Start(root);
            // Drops c.png and a.mp4 on the tray as cards, and d.wav on a card's main-label.
            Scene.Run("click TabTimeline",
                "select FileTreeView c.png", "drag c.png WorkTrayScrollView",
                "select FileTreeView a.mp4", "drag a.mp4 WorkTrayScrollView",
                "select FileTreeView d.wav", "drag d.wav main-label");
            // Waits until the soundtrack shows in the tray before cards are moved and the overlay
            // added.
            Assert.True(Scene.WaitFor(() => Host.Dump("WorkTrayContent").Contains("d.wav")));
            Scene.Run("click →", "expand FileTreeView sub", "select FileTreeView stamp.png", "drag stamp.png main-label",
                "click Bookmarks"); // the library folds away, so names now point at the tray's labels
            return root;
        }

        private static string StartWithClipAndImage()
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeClip(root, "a.mp4", 1);
            TestEnv.MakeImage(root, "c.png");
            Scene.Start(root);
            return root;
        }

        [Fact]
        public void FillingTheTray()
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeClip(root, "a.mp4", 1);
            TestEnv.MakeImage(root, "c.png");
            TestEnv.MakeImage(Directory.CreateDirectory(Path.Combine(root, "sub")).FullName, "x.png");
            Scene.Start(root);

            // Only the root's two files, a.mp4 and c.png, are added; x.png in sub is not.
            Scene.Run("click TabTimeline", "click AddCurrentFolderButton");
            Assert.Equal("2 items added to Tray.", Scene.Text("SystemMessageLabel"));
            // After clearing, a double-click and a drag each add one card, giving 2.
            Scene.Run("click CleanTrayButton", "dclick a.mp4", "select FileTreeView c.png", "drag c.png WorkTrayScrollView");
            Assert.Equal(2, Cards());
            Assert.Contains("c.png", Scene.Dump("WorkTrayContent"));

            // Folder Play on sub leaves the tray with its one image, so the count drops to 1.
            Scene.Run("rclick sub", "click フォルダ再生");
            Assert.Equal("Folder Play: 1 items added.", Scene.Text("SystemMessageLabel"));
            Assert.Equal(1, Cards());
            Assert.Contains("x.png", Scene.Dump("WorkTrayContent"));
            Assert.Matches("/ 00:05", Scene.Text("TimeLabel")); // the image plays for its 5 s
        }

        [Fact]
        public void DropsOnCardsSetOverlayAndSoundtrack()
        {
            StartWithTray();
            string tray = Scene.Dump("WorkTrayContent");
            // The overlay label follows a.mp4's card and the soundtrack label follows c.png's.
            Assert.Matches("a.mp4\"\\s+VisualElement\\s+Image\\s+Label main-label \"stamp.png[\\s\\S]*c.png\"\\s+VisualElement\\s+Image\\s+Label main-label \"d.wav", tray);
            Scene.Run("click c.png");
            // With a 1.5 s soundtrack dropped on it, the image card's duration reads 1.5.
            Assert.Equal("1.5", Value("DurationSlider"));
        }

        [Fact]
        public void TrayCardsSelectMoveRemoveAndSetSliders()
        {
            StartWithTray();
            Scene.Run("click stamp.png");
            // Selecting the overlay card shows its opacity slider in the footer and its image in
            // the preview.
            Assert.Contains("OpacitySlider", Scene.Dump("TraySettingsFooter"));
            Assert.Contains("PreviewOverlayImage", Scene.Dump("PreviewContainer"));
            Assert.Equal("stamp.png", Value("NameField"));
            // Settings stay with their card: 0.4 opacity on stamp.png and 7 s on c.png survive
            // selecting other cards.
            Scene.Run("set OpacitySlider 0.4", "click d.wav");
            Assert.Equal("d.wav", Value("NameField"));
            Scene.Run("click c.png", "set DurationSlider 7", "click a.mp4", "click stamp.png");
            Assert.Equal("0.4", Value("OpacitySlider"));
            Scene.Run("click c.png");
            Assert.Equal("7", Value("DurationSlider"));

            // → moves the selected card, c.png, ahead of a.mp4.
            Scene.Run("click →");
            Assert.Matches("c.png[\\s\\S]*a.mp4", Scene.Dump("WorkTrayContent"));
            // A right-click on a card's label removes that card, leaving 1.
            Scene.Run("rclick main-label");
            Assert.Equal(1, Cards());
            Scene.Run("click CleanTrayButton");
            Assert.Equal(0, Cards());
            Assert.Equal("作業トレイをクリアしました", Scene.Text("SystemMessageLabel"));
        }

        [Fact]
        public void SequencePlaysTheTrayInOrderAndRepeats()
        {
            StartWithClipAndImage();
            // a.mp4 runs 1 s and c.png is set to 1 s; selecting a.mp4 starts from the front of the
            // tray.
            Scene.Run("click TabTimeline", "dclick a.mp4", "dclick c.png", "click Bookmarks",
                "click c.png", "set DurationSlider 1", "click a.mp4");

            // With sequence on, the name turns to c.png after a.mp4's 1 s, then back to a.mp4
            // after c.png's 1 s.
            Assert.True(Scene.WaitFor(() => ValueNow("NameField") == "c.png", 5)); // the video ran to its end
            Assert.True(Scene.WaitFor(() => ValueNow("NameField") == "a.mp4", 5)); // the image's second, then back to the start
            // T switches the sequence off, so for 2 s the video loops and c.png is never selected;
            // the mode button then switches it back on.
            Scene.Run("key T");
            Assert.False(Scene.WaitFor(() => ValueNow("NameField") == "c.png", 2)); // sequence off: the video loops
            Scene.Run("click TimelineModeButton");
            Assert.True(Scene.WaitFor(() => ValueNow("NameField") == "c.png", 5));
        }

        [Fact]
        public void ConcatJoinsTheTrayIntoTheOutputFolder()
        {
            string root = StartWithClipAndImage();
            Scene.Run("click TabTimeline", "click ConcatButton");
            // Joining an empty tray leaves no output folder under the root.
            Assert.False(Directory.Exists(Path.Combine(root, "出力動画"))); // empty tray: only its warning

            // A 1 s video plus the image held for 20 s gives about 21 s of output, checked within
            // 20.9..21.1 s.
            Scene.Run("dclick a.mp4", "dclick c.png", "click Bookmarks", "click c.png", "set DurationSlider 20");
            // Both presses before a frame runs: a fast machine joins the tray within one command's frames.
            string shown = Scene.On(() => Host.Click("ConcatButton") + Host.Dump("ExportProgressOverlay") + Host.Click("ConcatButton") + Host.Dump("ExportProgressOverlay"));
            // The first press shows the joining progress and the second shows the cancel prompt;
            // the prompt is left unanswered, so the join still completes.
            Assert.Contains("Concatenating...", shown);
            Assert.Contains("出力をキャンセルしますか？", shown);

            // The joined file takes the first card's name plus _Combined and is written into the
            // 出力動画 folder under the root.
            string output = Path.Combine(root, "出力動画", "a_Combined.mp4");
            Assert.True(Scene.WaitFor(() => ValueNow("SystemMessageLabel") == "出力完了", 60));
            Assert.InRange(TestEnv.Seconds(output), 20.9, 21.1);
        }

        [Fact]
        public void StampBatchStampsEverySameSizeVideoAndKeepsBackups()
        {
            // b.mp4 shares a.mp4's 160x120 size, while e.mp4 at 128x96 does not.
            string root = StartWithTray(r => { TestEnv.MakeClip(r, "b.mp4", 1); TestEnv.MakeClip(r, "e.mp4", 1, "128x96"); });
            long before = new FileInfo(Path.Combine(root, "a.mp4")).Length;
            // Clicks a card's main-label and starts the stamp batch, which asks for confirmation
            // before it runs.
            Scene.Run("click main-label", "click \"Run Stamp Batch\"");
            Assert.True(Scene.WaitFor(() => Host.Dump().Contains("スタンプ一括処理を開始しますか？"), 5));
            Scene.Run("click Yes");

            // An empty dump of the progress overlay marks the end of the batch.
            Assert.True(Scene.WaitFor(() => Host.Dump("ExportProgressOverlay") == "", 30));
            // Exactly one Backup_ folder holds the originals of the same-size videos, a.mp4 and
            // b.mp4, with a.mp4 at its old length while the root copy changed; e.mp4 stays in
            // place and is not backed up.
            string backup = Directory.GetDirectories(root, "Backup_*").Single();
            Assert.Equal(new[] { "a.mp4", "b.mp4" }, Directory.GetFiles(backup).Select(Path.GetFileName).Order());
            Assert.Equal(before, new FileInfo(Path.Combine(backup, "a.mp4")).Length);
            Assert.NotEqual(before, new FileInfo(Path.Combine(root, "a.mp4")).Length);
            Assert.True(File.Exists(Path.Combine(root, "e.mp4")));
        }
    }
}
