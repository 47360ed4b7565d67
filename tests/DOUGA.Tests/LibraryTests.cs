/*
 * Starts on a root holding one clip, one image and one subfolder, then checks that the file tree
 * lists all three and that the status label shows a 2 somewhere before a 1.
 */
using Xunit;

namespace DOUGA.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void StartListsTheRootAndCountsIt()
        {
            string root = TestEnv.NewDir();
            TestEnv.MakeClip(root, "clip.mp4", 1);
            TestEnv.MakeImage(root, "pic.png");
            Directory.CreateDirectory(Path.Combine(root, "sub"));

            Scene.Start(root);

            string tree = Scene.Dump("FileTreeView");
            Assert.Contains("clip.mp4", tree);
            Assert.Contains("pic.png", tree);
            Assert.Contains("sub", tree);
            Assert.Matches("2.*1", Scene.Text("StatusLabel"));
        }
    }
}
