// Stand-in for the SFB (StandaloneFileBrowser) native folder dialog: it prints its title and takes
// the next typed input line as the chosen folder; an empty line cancels.
using System;
using UnityEngine;

namespace SFB
{
    public static class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            Console.WriteLine($"[folder dialog] {title}");
            string line = Host.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? new string[0] : new[] { line.Trim() };
        }
    }
}
