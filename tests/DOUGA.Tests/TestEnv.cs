/*
 * Prepares the process before any test runs and makes the media the tests use. A module
 * initializer points HOME at a fresh temporary folder and the player's data path at DOUGA_Data
 * under the test binaries. The assembly attribute runs tests one at a time, so they take turns on
 * the shared scene. Media comes from ffmpeg's generated sources and is measured back with ffprobe.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DOUGA.Tests
{
    /// <summary>Points the player's data folder and HOME at test places, and makes test media.</summary>
    internal static class TestEnv
    {
        /// <summary>
        /// Runs once when the assembly loads, before any test or Scene starts the player, so every
        /// later read of HOME or dataPath sees these values.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("douga-home-").FullName);
            Application.dataPath = Path.Combine(AppContext.BaseDirectory, "DOUGA_Data");
        }

        public static string NewDir() => Directory.CreateTempSubdirectory("douga-").FullName;

        /// <summary>A clip from ffmpeg's lavfi sources: test picture and a tone.</summary>
        public static string MakeClip(string dir, string name, double seconds, string size = "160x120")
        {
            string path = Path.Combine(dir, name);
            // A 25 fps test pattern plus a sine tone, cut to the shorter stream; for example,
            // seconds 2 gives a 2 s clip at 160x120.
            Ffmpeg($"-f lavfi -i testsrc=d={seconds}:s={size}:r=25 -f lavfi -i sine=d={seconds} -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{path}\"");
            return path;
        }

        public static string MakeImage(string dir, string name, string size = "64x48")
        {
            string path = Path.Combine(dir, name);
            Ffmpeg($"-f lavfi -i testsrc=s={size} -frames:v 1 \"{path}\"");
            return path;
        }

        public static string MakeWav(string dir, string name, double seconds)
        {
            string path = Path.Combine(dir, name);
            Ffmpeg($"-f lavfi -i sine=d={seconds} \"{path}\"");
            return path;
        }

        /// <summary>What ffprobe says of the entries (CSV, trimmed).</summary>
        public static string Probe(string path, string entries = "format=duration")
        {
            // csv=p=0 drops the section name, so entries print as bare values joined by commas.
            using var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries {entries} -of csv=p=0 \"{path}\"") { RedirectStandardOutput = true })!;
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child
            // process.
            string s = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return s;
        }

        /// <summary>
        /// ffprobe prints a decimal point, so the duration is parsed with the invariant culture.
        /// </summary>
        public static double Seconds(string path) => double.Parse(Probe(path), System.Globalization.CultureInfo.InvariantCulture);

        private static void Ffmpeg(string args)
        {
            // -y overwrites an existing file, and a non-zero exit throws with ffmpeg's error text.
            using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { RedirectStandardError = true })!;
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(err);
        }
    }
}
