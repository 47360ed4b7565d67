/*
 * Runs the edition jobs end to end: the WebApp and Lite exports from the library's context menu,
 * setting an image as the ad, the Lite build running on its own, the trial edition's refusal and
 * the single-instance guard. StartLibrary builds a small tagged library in a scene and can queue
 * the folder that the export dialog will receive. ExportLite adds an ad under the data folder,
 * exports, and waits for the integrity manifest. RunApp launches built executables as separate
 * processes that read commands from a file, so the Lite and second-instance checks judge only
 * their printed output.
 */
using System.Diagnostics;
using IxriTor.DOUGA.Core;
using UnityEngine;
using Xunit;

namespace DOUGA.Tests
{
    /// <summary>The WebApp and Lite exports, the ad, the Lite and trial editions, single instance.</summary>
    public class EditionJobsTests
    {
        /// <summary>
        /// Paths under Application.dataPath, where the ad image and its link are read and written.
        /// </summary>
        private static string Data(string sub) => Path.Combine(Application.dataPath, sub);

        /// <summary>A root with Clips/a.mp4 (tagged) and pic.png, started; the chosen folder is queued for the dialog.</summary>
        private static string StartLibrary(string destForDialog = null)
        {
            string root = TestEnv.NewDir();
            // Clips/a.mp4 is a 2 s clip; pic.png sits at the root.
            TestEnv.MakeClip(Directory.CreateDirectory(Path.Combine(root, "Clips")).FullName, "a.mp4", 2);
            TestEnv.MakeImage(root, "pic.png");
            Scene.Start(root);
            // Blurring the tags field commits cat,red to a.mp4's metadata, which the exports later
            // carry.
            Scene.Run("expand FileTreeView Clips", "select FileTreeView a.mp4", "set TagsField cat,red", "blur");
            // Scene.On runs the call on the scene side and ignores the 0 returned; the queued line
            // is the answer the next folder dialog takes.
            if (destForDialog != null) Scene.On(() => { Host.QueueLine(destForDialog); return 0; });
            return root;
        }

        /// <summary>The Lite export of Clips into a new folder, with an ad in the data folder; returns DOUGA_Lite.</summary>
        private static string ExportLite()
        {
            Directory.CreateDirectory(Data("ad"));
            TestEnv.MakeImage(Data("ad"), "ad_image.png");
            // The link is stored sealed, in the same form the app writes it.
            File.WriteAllText(Data("ad/link.txt"), SecurityHelper.EncryptAdLink("https://example.com/shop"));
            string dest = TestEnv.NewDir();
            StartLibrary(dest);
            Scene.Run("rclick Clips", "click \"Lite版作成 (Export)\"");
            string lite = Path.Combine(dest, "DOUGA_Lite");
            // The manifest's appearance is taken as the sign that the export has finished.
            Assert.True(Scene.WaitFor(() => File.Exists(Path.Combine(lite, "DOUGA_Lite_Data/StreamingAssets/integrity_manifest.json"))));
            return lite;
        }

        /// <summary>Starts an executable on a command file with its own HOME; its output, or null if it did not end in time.</summary>
        private static string RunApp(string exe, params string[] commands)
        {
            string dir = TestEnv.NewDir(), file = Path.Combine(dir, "commands.txt");
            File.WriteAllLines(file, commands);
            // The command file path is quoted so that a directory containing spaces stays one
            // argument.
            var info = new ProcessStartInfo(exe, $"\"{file}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            // A fresh HOME for each run keeps each process's per-user files apart from every other
            // run.
            info.Environment["HOME"] = dir;
            using var p = Process.Start(info)!;
            // Standard error is drained in the background while standard output is read, so
            // neither pipe can fill up and stall the child.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            // After the process exits, stderr is appended to stdout; a run longer than 60 s
            // returns null.
            return p.WaitForExit(60000) ? output + err.Result : null;
        }

        [Fact]
        public void WebAppExportFillsAppWebWithVideosThumbnailsAndTags()
        {
            string dest = TestEnv.NewDir();
            StartLibrary(dest);
            Scene.Run("rclick Clips", "click \"WebApp作成 (Export)\"");

            Assert.True(Scene.WaitFor(() => Scene.TextNow("SystemMessageLabel").Contains("WebApp出力完了")));
            string web = Path.Combine(dest, "AppWeb");
            Assert.True(File.Exists(Path.Combine(web, "Videos/Clips/a.mp4")));
            Assert.True(new FileInfo(Path.Combine(web, "Videos/Clips/Thumbnails/a.jpg")).Length > 0);
            // The a.mp4 entry carries its file name, a message built from that name plus the fixed
            // text used when no note was typed, an empty URL field and the tags joined by commas.
            Assert.Contains("{ f: \"a.mp4\", m: \"a.mp4( Note未入力 )\", u: \"\", t: \"cat,red\" }", File.ReadAllText(Path.Combine(web, "Materials/Messages.js")));
            Assert.Contains("<select id=\"tag-search\"", File.ReadAllText(Path.Combine(web, "index.html")));
            // main.js gains the injected tag search block that drives the tag-search select
            // element.
            Assert.Contains("[INJECTED] Dropdown Tag Search Logic", File.ReadAllText(Path.Combine(web, "Materials/main.js")));
        }

        [Fact]
        public void SetAsAdWritesTheAdImageAndItsEncryptedLink()
        {
            StartLibrary();
            // The URL typed for pic.png becomes the ad link once the menu item is clicked.
            Scene.Run("select FileTreeView pic.png", "set URL https://example.com/ad", "blur", "rclick pic.png", "click \"広告に設定 (Lite)\"");

            Assert.Equal("広告設定を更新しました", Scene.Text("SystemMessageLabel"));
            Assert.True(File.Exists(Data("ad/ad_image.png")));
            string link = File.ReadAllText(Data("ad/link.txt"));
            // The file holds no readable URL, yet it decrypts to the one typed.
            Assert.DoesNotContain("example", link);
            Assert.Equal("https://example.com/ad", SecurityHelper.DecryptAdLink(link));
        }

        [Fact]
        public void LiteExportWritesTheLiteBuildWithContentMetadataAdAndManifest()
        {
            string lite = ExportLite();

            string assets = Path.Combine(lite, "DOUGA_Lite_Data/StreamingAssets");
            // The Lite executable sits at the top of the export, and the clip from Clips lands
            // directly in StreamingAssets, together with its metadata and manifest entry.
            Assert.True(File.Exists(Path.Combine(lite, "DOUGA_Lite")));
            Assert.True(File.Exists(Path.Combine(assets, "a.mp4")));
            Assert.Contains("\"red\"", File.ReadAllText(Path.Combine(assets, "metadata.json")));
            Assert.Contains("a.mp4", File.ReadAllText(Path.Combine(assets, "integrity_manifest.json")));
            Assert.True(File.Exists(Path.Combine(lite, "DOUGA_Lite_Data/ad/link.txt")));
        }

        [Fact]
        public void LiteEditionVerifiesItsFilesAndShowsItsContentAdAndReducedMenu()
        {
            string lite = ExportLite();
            string exe = Path.Combine(lite, "DOUGA_Lite");

            // A single run dumps the title, the ad, the tree and the context menus of a file and
            // of the StreamingAssets folder.
            string shown = RunApp(exe, "wait 1", "dump AppTitle", "dump AdContainer", "dump FileTreeView", "rclick a.mp4", "dump CustomMenuOverlay", "rclick StreamingAssets", "dump CustomMenuOverlay", "quit");
            Assert.Contains("[DOUGA Lite]", shown);
            Assert.Contains("Label name \"a.mp4\"", shown);
            Assert.Contains("Button \"フォルダ再生\"", shown);
            // The reduced menu keeps the folder play entry but has no delete entry.
            Assert.DoesNotContain("Button \"削除\"", shown);
            // The ad's tooltip shows the link already decrypted.
            Assert.Contains("(tooltip: https://example.com/shop)", shown);

            // One appended byte makes a.mp4 differ from what the manifest recorded.
            File.AppendAllText(Path.Combine(lite, "DOUGA_Lite_Data/StreamingAssets/a.mp4"), "x");
            string violated = RunApp(exe, "wait 1", "dump", "quit");
            // The failed check stops start-up: neither the content nor the Lite title appears.
            Assert.Contains("Security Violation", violated);
            Assert.DoesNotContain("a.mp4", violated);
            Assert.DoesNotContain("[DOUGA Lite]", violated);
        }

        [Fact]
        public void TrialEditionRefusesTheLiteExportWithItsMessage()
        {
            string assets = Path.Combine(Application.streamingAssetsPath, "Clips");
            TestEnv.MakeClip(Directory.CreateDirectory(assets).FullName, "a.mp4", 1);
            // The whole StreamingAssets folder is deleted afterwards, so this clip does not reach
            // other tests.
            try
            {
                // The setup runs on the scene before start; setting the private _isTrialMode field
                // puts it into the trial edition.
                Scene.Start(TestEnv.NewDir(), setup: c => PlayerLoop.SetField(c, "_isTrialMode", true));
                Scene.Run("rclick Clips", "click \"Lite版作成 (Export)\"");
                // The refusal message is the menu item text followed by a fixed suffix.
                Assert.Equal("Lite版作成 (Export)（クリエイター版で機能します）", Scene.Text("SystemMessageLabel"));
            }
            finally { Directory.Delete(Application.streamingAssetsPath, true); }
        }

        [Fact]
        public void SecondStartQuitsWhileOneRuns()
        {
            Scene.Start(TestEnv.NewDir());
            // A second process of the same app, started while the scene runs, gets commands that
            // would dump AppTitle after 5 s.
            string second = RunApp(Path.Combine(AppContext.BaseDirectory, "DOUGA"), "wait 5", "dump AppTitle");
            Assert.Contains("Another instance is already running", second);
            // No dump appears, so the second process quits before any of its commands run.
            Assert.DoesNotContain("AppTitle", second);
        }
    }
}
