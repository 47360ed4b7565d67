/*
 * Drives the core services directly, without a scene: metadata saved and reloaded through
 * MetadataManager components, FFmpeg concatenation, built commands and probing, thumbnails, mosaic
 * keyframe interpolation and its FFmpeg expression, and the sealed ad link. TestEnv writes the
 * clips and images into fresh directories, so each fact works on its own files. Components are
 * made on throwaway GameObjects and destroyed as soon as their call returns.
 */
using IxriTor.DOUGA.Core;
using UnityEngine;
using Xunit;

namespace DOUGA.Tests
{
    public class CoreTests
    {
        [Fact]
        public void MetadataIsSavedUnderTheRootAndReloaded()
        {
            string root = TestEnv.NewDir();
            string file = Path.Combine(root, "a.mp4");
            var first = new GameObject("mm").AddComponent<MetadataManager>();
            // SetRootPath decides where metadata.json goes; the assertion below finds it directly
            // under root, not beside the video.
            first.SetRootPath(root);
            var data = new VideoMetadata { notes = "note", rating = 4 };
            data.tags.Add("cat");
            first.SaveMetadata(file, data);
            UnityEngine.Object.Destroy(first.gameObject);

            // A second, separate manager on the same root reads the entry back, so the round trip
            // goes through the file rather than through any state the first manager held.
            var second = new GameObject("mm").AddComponent<MetadataManager>();
            second.SetRootPath(root);
            var loaded = second.GetMetadata(file);
            UnityEngine.Object.Destroy(second.gameObject);

            Assert.True(File.Exists(Path.Combine(root, "metadata.json")));
            Assert.Equal(("note", 4, "cat"), (loaded.notes, loaded.rating, loaded.tags.Single()));

            // An unreadable file is not erased by the next save: its entries are kept aside.
            string broken = TestEnv.NewDir();
            // The JSON stops partway through an object, so it cannot be parsed.
            File.WriteAllText(Path.Combine(broken, "metadata.json"), "{\"items\": [ {\"key\": \"a.mp4\", ");
            var third = new GameObject("mm").AddComponent<MetadataManager>();
            third.SetRootPath(broken);
            third.SaveMetadata(Path.Combine(broken, "b.mp4"), new VideoMetadata());
            UnityEngine.Object.Destroy(third.gameObject);
            // After b.mp4 is saved, the a.mp4 entry from the unreadable file is still found in
            // metadata.json.bak.
            Assert.Contains("\"a.mp4\"", File.ReadAllText(Path.Combine(broken, "metadata.json.bak")));
        }

        [Fact]
        public async Task ConcatenationJoinsClipsIntoTheirSummedLength()
        {
            string dir = TestEnv.NewDir();
            var items = new List<TimelineItem>
            {
                new TimelineItem(new MediaData(TestEnv.MakeClip(dir, "a.mp4", 1))),
                new TimelineItem(new MediaData(TestEnv.MakeClip(dir, "b.mp4", 2))),
            };
            string output = Path.Combine(dir, "joined.mp4");

            await ConcatenationManager.ConcatVideosAsync(items, output);

            var info = await FFmpegWrapper.ProbeMediaAsync(output);
            Assert.True(info.HasVideo && info.HasAudio);
            // Clips of 1 s and 2 s should join to about 3 s; the range allows 0.2 s either way.
            Assert.InRange(info.Duration, 2.8, 3.2);
        }

        [Fact]
        public async Task BuiltCommandWithFiltersRuns()
        {
            string dir = TestEnv.NewDir();
            string input = TestEnv.MakeClip(dir, "in.mp4", 1);
            string output = Path.Combine(dir, "out.mp4");
            // Two video filters and one audio filter are chained on a 1 s clip; the run has to
            // produce a file that still probes with video.
            string command = new FFmpegCommandBuilder().SetInput(input).SetOutput(output)
                .AddVideoFilter("hue=h=90").AddVideoFilter("hflip").AddAudioFilter("volume=0.5").Build();

            await FFmpegWrapper.ExecuteAsync(command);

            Assert.True((await FFmpegWrapper.ProbeMediaAsync(output)).HasVideo);

            // An image output takes the filtered picture from the graph.
            string image = TestEnv.MakeImage(dir, "in.png");
            string flipped = Path.Combine(dir, "out.png");
            await FFmpegWrapper.ExecuteAsync(new FFmpegCommandBuilder().SetInput(image).SetOutput(flipped).AddVideoFilter("hflip").Build());
            // The probe returns width and height joined by a comma; hflip keeps the image at 64 by
            // 48.
            Assert.Equal("64,48", TestEnv.Probe(flipped, "stream=width,height"));
        }

        [Fact]
        public async Task ThumbnailIsMadeFromTheVideo()
        {
            string clip = TestEnv.MakeClip(TestEnv.NewDir(), "t.mp4", 2, "96x64");
            var manager = new GameObject("tm").AddComponent<ThumbnailManager>();

            var texture = await manager.GetThumbnailAsync(clip);
            UnityEngine.Object.Destroy(manager.gameObject);

            // The thumbnail keeps the clip's full 96x64 size.
            Assert.Equal((96, 64), (texture.width, texture.height));
        }

        [Fact]
        public void MosaicKeyframesInterpolateAndBecomeAnExpression()
        {
            // The keys are given out of time order; the expression below lists the time 2 key
            // first, so the code orders them by Time.
            var keys = new List<MosaicKeyframe>
            {
                new MosaicKeyframe { Time = 4, X = 0.6f, Y = 0, Width = 0.2f, Height = 0.2f },
                new MosaicKeyframe { Time = 2, X = 0.2f, Y = 0, Width = 0.2f, Height = 0.2f },
            };
            var settings = new EffectSettings { MosaicKeyframes = keys };

            // At t=3, halfway between the keys at 2 and 4, X goes from 0.2 to 0.6 and gives 0.4;
            // at t=9, past the last key, the last value 0.6 holds.
            Assert.Equal(0.4f, MosaicLogic.GetInterpolatedMosaicRect(settings, 3).x, 3);
            Assert.Equal(0.6f, MosaicLogic.GetInterpolatedMosaicRect(settings, 9).x, 3);
            // With width 1920, X 0.2 becomes 384 and 0.6 becomes 1152: hold 384 up to t=2, ramp
            // linearly over the 2 s span, then hold 1152 after t=4.
            Assert.Equal(
                "(384 * lte(t, 2.000)) + (384 + (1152 - 384) * (t - 2.000) / 2.000) * gt(t, 2.000) * lte(t, 4.000) + (1152 * gt(t, 4.000))",
                MosaicLogic.GenerateFFmpegExpression(keys, k => k.X, 10, 1920));

            // Two keys at one time have no span to interpolate over (no division by zero).
            keys.Add(new MosaicKeyframe { Time = 4, X = 0.8f });
            Assert.DoesNotContain("/ 0.000", MosaicLogic.GenerateFFmpegExpression(keys, k => k.X, 10, 1920));
        }

        [Fact]
        public void AdLinkRoundTripsAndForeignTextIsRefused()
        {
            // The round trip has to return the exact URL.
            string sealedLink = SecurityHelper.EncryptAdLink("https://example.com/a");

            Assert.Equal("https://example.com/a", SecurityHelper.DecryptAdLink(sealedLink));
            // Base64 text that EncryptAdLink did not produce, and text that is not Base64 at all,
            // both give null.
            Assert.Null(SecurityHelper.DecryptAdLink(Convert.ToBase64String(new byte[32])));
            Assert.Null(SecurityHelper.DecryptAdLink("plain text"));
        }
    }
}
