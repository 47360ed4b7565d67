/*
 * Drives each media job through typed commands, using clips, tones and images that ffmpeg makes in
 * a fresh temporary root. Each test then checks the labels, stored settings, metadata file and
 * output files the job leaves behind. Every read of the scene goes through Scene, so it runs on
 * the one scene thread. Conditions given to WaitFor also run on that thread, which is why they
 * read elements with T rather than Scene.Text. Outputs are polled by Made and measured with
 * ffprobe through TestEnv.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace DOUGA.Tests
{
    /// <summary>The media jobs, each driven by typed commands on media made with ffmpeg.</summary>
    public class MediaJobsTests
    {
        /// <summary>
        /// Reads the element directly instead of queueing work, so it belongs only inside
        /// Scene.WaitFor conditions or Scene.On bodies. Calling Scene.Text from there would queue
        /// behind the running item on the same thread and never return.
        /// </summary>
        private static string T(string name) => Scene.TextNow(name);

        /// <summary>Sets the scene thread's culture; returns the one it had.</summary>
        private static string SetCulture(string name) => Scene.On(() =>
        {
            string old = System.Globalization.CultureInfo.CurrentCulture.Name;
            // This runs inside Scene.On, so only the scene thread's culture changes; the test
            // thread, which parses ffprobe output, keeps its own.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(name);
            return old;
        });

        /// <summary>
        /// Polled through Scene.WaitFor with its default 20 s limit; true once the file exists with
        /// at least one byte, false if that never happens in time.
        /// </summary>
        private static bool Made(string path) => Scene.WaitFor(() => File.Exists(path) && new FileInfo(path).Length > 0);

        /// <summary>A root with a 2 s clip, selected and playing.</summary>
        private static string StartOnClip(string select = "clip.mp4")
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeClip(root, "clip.mp4", 2);
            Scene.Start(root);
            Scene.Run($"select FileTreeView {select}");
            // The time label ending in / 00:02 shows that the clip loaded with its 2 s length, so
            // callers seek and export against a known duration.
            Assert.True(Scene.WaitFor(() => T("TimeLabel").EndsWith("/ 00:02")));
            return root;
        }

        [Fact]
        public void PlaybackControlsVolumeRangeAndAudio()
        {
            string root = StartOnClip();
            TestEnv.MakeWav(root, "tone.wav", 2);
            // ⏸ is shown while playing and ▶ while paused, so this checks that the button pauses
            // and that Space resumes.
            Assert.Equal("⏸", Scene.Text("PlayPauseButton"));
            Scene.Run("click PlayPauseButton");
            Assert.Equal("▶", Scene.Text("PlayPauseButton"));
            Scene.Run("key Space", "wait 0.6");
            Assert.Equal("⏸", Scene.Text("PlayPauseButton"));
            // The elapsed part may be any two-digit time; only the 00:02 length is fixed.
            Assert.Matches(@"^\d\d:\d\d / 00:02$", Scene.Text("TimeLabel"));

            Scene.Run("set VolumeSlider 0.3", "click MuteButton");
            // Volume and mute are stored as the AppVolume float and the AppMute int; the float is
            // compared to three decimal places.
            Assert.Equal(0.3f, Scene.On(() => PlayerPrefs.GetFloat("AppVolume")), 3);
            Assert.Equal(1, Scene.On(() => PlayerPrefs.GetInt("AppMute")));

            // Range 0.5..1.2 s: over 1.5 s of play the head stays inside it.
            Scene.Run("click RangeButton", "set RangeSlider 0.5 1.2");
            // The seek slider holds a fraction of the 2 s clip, so the 0.5..1.2 s range is
            // 0.25..0.6 on it; the bounds 0.2..0.65 leave a little slack between reads.
            for (int i = 0; i < 5; i++)
            {
                Scene.Run("wait 0.3");
                float seek = Scene.On(() => ((Slider)Host.Find("VideoSeekSlider")).value);
                Assert.InRange(seek, 0.2f, 0.65f);
            }
            // Turns the range off, then refreshes so the tree picks up tone.wav, which was made
            // after the scene started.
            Scene.Run("click RangeButton", "click RefreshButton", "select FileTreeView tone.wav");
            // The wav reports its own 2 s length and starts playing as soon as it is selected.
            Assert.True(Scene.WaitFor(() => T("TimeLabel").EndsWith("/ 00:02") && T("PlayPauseButton") == "⏸"));
        }

        [Fact]
        public void KeyframesWithMarkersAndResetEffects()
        {
            string root = StartOnClip();
            // Pausing first keeps the head still; seeking to 0.25 of the 2 s clip is 0.5 s, where
            // the first keyframe lands.
            Scene.Run("click PlayPauseButton", "set VideoSeekSlider 0.25", "set MosaicXSlider 0.1", "click \"Add Keyframe\"");
            Assert.Equal("Keyframe Set at 0.50s", Scene.Text("SystemMessageLabel"));
            // A second keyframe goes at 0.75 × 2 = 1.5 s, then < jumps back to the one before the
            // head, at 0.50 s.
            Scene.Run("set VideoSeekSlider 0.75", "click \"Add Keyframe\"", "click <");
            Assert.Equal("Jump to Keyframe: 0.50s", Scene.Text("SystemMessageLabel"));
            // Each keyframe draws one 2 px wide marker inside the seek slider, so two keyframes
            // give exactly two such elements.
            Assert.Equal(2, Scene.On(() => Host.Find("VideoSeekSlider").Query<VisualElement>().ToList().Count(e => e.style.width.value.value == 2f)));
            // After the jump the head sits at 0.50 s, so Delete Key removes that keyframe; the
            // second press finds none near the head.
            Scene.Run("click \"Delete Key\"");
            Assert.Equal("Keyframe Removed at 0.50s", Scene.Text("SystemMessageLabel"));
            Scene.Run("click \"Delete Key\"");
            Assert.Equal("No keyframe found nearby", Scene.Text("SystemMessageLabel"));
            Assert.Contains("\"Time\"", File.ReadAllText(Path.Combine(root, "metadata.json")));

            // Reset sets Hue back to 0 and also clears the keyframe still stored at 1.5 s, as the
            // saved MosaicKeyframes list shows.
            Scene.Run("set HueSlider 30", "click ResetEffectsButton", "wait 0.5");
            Assert.Contains("HueSlider \"Hue\" = 0", Scene.Dump("EffectsPanel"));
            string meta = File.ReadAllText(Path.Combine(root, "metadata.json"));
            Assert.Contains("\"MosaicKeyframes\": []", meta);
            Assert.Contains("\"HueShift\": 0.0", meta);

            // Stored metadata without an effects block still takes a keyframe.
            File.WriteAllText(Path.Combine(root, "metadata.json"), "{\"items\": [{\"key\": \"clip.mp4\", \"data\": {\"notes\": \"n\", \"effects\": null}}]}");
            // Restart keeps PlayerPrefs, so the root stays chosen, and the scene loads the
            // hand-written metadata whose effects entry is null.
            Scene.Restart(root);
            // The 0.3 s wait lets the clip load before it is paused and a keyframe is added.
            Scene.Run("select FileTreeView clip.mp4", "wait 0.3", "click PlayPauseButton", "click \"Add Keyframe\"");
            Assert.StartsWith("Keyframe Set at", Scene.Text("SystemMessageLabel"));
            Assert.Contains("\"Time\"", File.ReadAllText(Path.Combine(root, "metadata.json")));
        }

        [Fact]
        public void VideoExportWithEffectsRangeAndFrameThenCancel()
        {
            string root = StartOnClip();
            // Reset stands on the left of Export, in Export's place before the progress bar.
            Assert.Equal(0, Scene.On(() => Host.Find("ExportGroup").IndexOf(Host.Find("ExportButton").parent)));
            // A comma decimal separator does not reach the filters.
            string culture = SetCulture("de-DE");
            // The finally block restores the culture even when an assertion fails, because the
            // scene thread is shared with the tests that run after this one.
            try
            {
                // Sets every effect slider, a 0.5..1.5 s range, one wheel step of zoom and the F
                // frame toggle, so a single export carries all of them.
                Scene.Run("click PlayPauseButton", "set HueSlider 30.5", "set NoiseSlider 0.2", "set SaturationSlider 1.5",
                    "set BlurSlider 0.2", "set VignetteSlider 0.5", "set MirrorHSlider 1", "set MosaicSlider 0.5", "set MosaicXSlider 0.2",
                    "click RangeButton", "set RangeSlider 0.5 1.5", "wheel PreviewContainer -1", "key F", "click ExportButton");
                string output = Path.Combine(root, "clip_processed.mp4");
                // First waits for the file, then for the exact message text; each wait has
                // WaitFor's 20 s limit.
                Assert.True(Made(output) && Scene.WaitFor(() => T("SystemMessageLabel") == "出力完了"));
                // The 0.5..1.5 s range gives about 1 s of output; the check allows 0.9 to 1.2 s.
                Assert.InRange(TestEnv.Seconds(output), 0.9, 1.2);
            }
            finally { SetCulture(culture); }

            TestEnv.MakeClip(root, "long.mp4", 40, "640x480"); // long enough to be cancelled on a fast machine
            // Refresh brings long.mp4 into the tree, and its context menu starts the export
            // instead of the Export button.
            Scene.Run("click RefreshButton", "select FileTreeView long.mp4", "wait 0.3", "rclick long.mp4", "click \"Export Proceeded Video\"");
            // A digit in the progress status shows within 5 s that the export is under way.
            Assert.True(Scene.WaitFor(() => T("ExportProgressStatus").Any(char.IsDigit), 5));
            // While the export runs, the Export button brings up a prompt and Yes confirms
            // cancelling.
            Scene.Run("click ExportButton", "click Yes");
            Assert.True(Scene.WaitFor(() => T("SystemMessageLabel") == "出力がキャンセルされました", 5));
        }

        [Fact]
        public void CutWritesTwoPartsAndRefusesAnEdgeCut()
        {
            string root = StartOnClip();
            // With the range on and cut mode chosen, a cut at 0.2 is refused and leaves the
            // message checked below.
            Scene.Run("click RangeButton", "click CutButton", "set CutSlider 0.2", "click ExportButton");
            Assert.Equal("分割位置が無効です", Scene.Text("SystemMessageLabel"));
            string culture = SetCulture("de-DE"); // times reach FFmpeg with a point
            try
            {
                // A cut at 0.8 splits the 2 s clip into a 0.8 s clip_1 and a 1.2 s clip_2; each
                // length is compared to one decimal place.
                Scene.Run("set CutSlider 0.8", "click ExportButton");
                Assert.True(Scene.WaitFor(() => T("SystemMessageLabel") == "分割出力完了"));
            }
            finally { SetCulture(culture); }
            Assert.Equal(0.8, TestEnv.Seconds(Path.Combine(root, "clip_1.mp4")), 1);
            Assert.Equal(1.2, TestEnv.Seconds(Path.Combine(root, "clip_2.mp4")), 1);
        }

        [Fact]
        public void AudioExportRecordsTheClipLength()
        {
            string root = TestEnv.NewDir();
            // Makes a 1 s tone; the audio export writes tone_processed.wav beside it with the same
            // 1.0 s length.
            TestEnv.MakeWav(root, "tone.wav", 1);
            Scene.Start(root);
            Scene.Run("select FileTreeView tone.wav", "wait 0.3", "click ExportButton");
            string output = Path.Combine(root, "tone_processed.wav");
            Assert.True(Made(output));
            Assert.Equal(1.0, TestEnv.Seconds(output), 1);
        }

        [Fact]
        public void SnapshotScreenshotAndImageConversion()
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeImage(root, "pic.png");
            TestEnv.MakeImage(root, "photo.jpg");
            Scene.Start(root);
            // For an image, Export writes a screenshot named after it, pic_Screenshot.png.
            Scene.Run("select FileTreeView pic.png", "wait 0.3", "click ExportButton");
            Assert.True(Made(Path.Combine(root, "pic_Screenshot.png")));
            // With that name already taken, the next screenshot gets the _1 suffix.
            Scene.Run("click ScreenshotButton");
            Assert.True(Made(Path.Combine(root, "pic_Screenshot_1.png")));
            // Converting the PNG writes pic.jpg next to it, while the JPEG goes the other way
            // through its context menu and keeps its 64x48 size.
            Scene.Run("click ConvertImageButton");
            Assert.True(Made(Path.Combine(root, "pic.jpg")));
            Scene.Run("rclick photo.jpg", "click 画像変換");
            Assert.True(Made(Path.Combine(root, "photo.png")));
            // Probe returns width and height as CSV, so a 64x48 image reads as 64,48.
            Assert.Equal("64,48", TestEnv.Probe(Path.Combine(root, "photo.png"), "stream=width,height"));
        }

        [Fact]
        public void NormalizeAndRemoveAudio()
        {
            string root = StartOnClip();
            // Each context-menu job writes beside the clip with its own suffix, _norm or _noaudio.
            Scene.Run("rclick clip.mp4", "click 音声の正規化");
            Assert.True(Made(Path.Combine(root, "clip_norm.mp4")));
            Scene.Run("rclick clip.mp4", "click \"音声を削除 (-an)\"");
            string noAudio = Path.Combine(root, "clip_noaudio.mp4");
            // ffprobe is polled until the output lists a single stream of type video.
            Assert.True(Made(noAudio) && Scene.WaitFor(() => TestEnv.Probe(noAudio, "stream=codec_type") == "video"));
        }

        [Fact]
        public void ThumbnailsForFolderVideoAndAll()
        {
            string root = StartOnClip();
            // sub/a.mp4 is a copy of the 2 s clip, and Refresh makes the tree show the new folder.
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.Copy(Path.Combine(root, "clip.mp4"), Path.Combine(root, "sub", "a.mp4"));
            // A folder's thumbnails go into a Thumbnails subfolder inside it, one .jpg per video,
            // named after the video.
            Scene.Run("click RefreshButton", "rclick sub", "click サムネイル作成");
            Assert.True(Made(Path.Combine(root, "sub", "Thumbnails", "a.jpg")));
            // A single video's thumbnail goes beside the video instead, while the all-thumbnails
            // command, confirmed with Yes, writes into Thumbnails under the root.
            Scene.Run("rclick clip.mp4", "click サムネイル作成");
            Assert.True(Made(Path.Combine(root, "clip.jpg")));
            Scene.Run("click CommandsFoldout", "click GenerateAllThumbnailsButton", "click Yes");
            Assert.True(Made(Path.Combine(root, "Thumbnails", "clip.jpg")));
        }

        [Fact]
        public void OverlaysFrameZoomAndPan()
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeClip(root, "clip.mp4", 2);
            // An image under Materials, present for the global overlay step below.
            TestEnv.MakeImage(Directory.CreateDirectory(Path.Combine(root, "Materials")).FullName, "m.png");
            Scene.Start(root);
            // Types a note, leaves the field and presses C; the note stays out of the preview
            // until the text overlay button is clicked.
            Scene.Run("select FileTreeView clip.mp4", "set NotesField hello note", "blur", "key C");
            Assert.DoesNotContain("hello note", Scene.Dump("PreviewContainer"));
            Scene.Run("click TextOverlayButton");
            Assert.Contains("PreviewNoteLabel \"hello note\"", Scene.Dump("PreviewContainer"));

            Scene.Run("click GlobalOverlayButton");
            Assert.Contains("PreviewOverlayImage", Scene.Dump("PreviewContainer"));
            // Each overlay toggles both by its button and by its key: V hides the global overlay
            // and F hides the fixed frame.
            Scene.Run("key V");
            Assert.DoesNotContain("PreviewOverlayImage", Scene.Dump("PreviewContainer"));
            Scene.Run("click FixedFrameButton");
            Assert.Contains("FixedFrameOverlay", Scene.Dump("PreviewContainer"));
            Scene.Run("key F");
            Assert.DoesNotContain("FixedFrameOverlay", Scene.Dump("PreviewContainer"));

            // One wheel step of -1 gives a scale of 1.1, and a drag within the preview moves the
            // image so its vertical translate is no longer 0.
            Scene.Run("wheel PreviewContainer -1", "drag PreviewContainer PreviewContainer");
            var (scale, y) = Scene.On(() => { var s = Host.Find("PreviewImage").style; return (s.scale.value.value.x, s.translate.value.y.value); });
            Assert.Equal(1.1f, scale, 3);
            Assert.NotEqual(0f, y);
        }
    }
}
