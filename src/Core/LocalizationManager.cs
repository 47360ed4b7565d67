using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace IxriTor.DOUGA.Core
{
    /// <summary>
    /// UI texts by key. Japanese is the text written at each call site; English comes from
    /// Localization/Localization_EN.txt in the data folder, one KEY=TEXT a line.
    /// </summary>
    public static class LocalizationManager
    {
        private const string PREF_LANGUAGE = "DOUGA_Language";

        private static LangCode? _currentLanguage;
        private static Dictionary<string, string> _english;

        /// <summary>
        /// Raised by SetLanguage after the choice is saved.
        /// </summary>
        public static event Action OnLanguageChanged;

        /// <summary>
        /// Read once from PlayerPrefs; Japanese until a language is chosen.
        /// </summary>
        public static LangCode CurrentLanguage
        {
            get
            {
                if (_currentLanguage == null) _currentLanguage = (LangCode)PlayerPrefs.GetInt(PREF_LANGUAGE, (int)LangCode.JP);
                return _currentLanguage.Value;
            }
        }

        /// <summary>
        /// Returns fallback in Japanese, and in English when the table has no such key.
        /// </summary>
        public static string Get(string key, string fallback)
        {
            if (CurrentLanguage == LangCode.JP) return fallback;
            if (_english == null) ReloadData();
            return _english.TryGetValue(key, out var text) ? text : fallback;
        }

        public static void SetLanguage(LangCode lang)
        {
            _currentLanguage = lang;
            PlayerPrefs.SetInt(PREF_LANGUAGE, (int)lang);
            PlayerPrefs.Save();
            OnLanguageChanged?.Invoke();
        }

        /// <summary>
        /// Reads the English table again. A missing file leaves it empty, so English shows the
        /// call sites' texts.
        /// </summary>
        public static void ReloadData()
        {
            _english = new Dictionary<string, string>();
            string path = Path.Combine(Application.dataPath, "Localization", "Localization_EN.txt");
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[Localization] Table not found: {path}");
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                // Lines starting with '#' are comments; the text keeps its spaces, so a value may
                // start with one.
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                _english[line.Substring(0, eq)] = line.Substring(eq + 1).Replace("\\n", "\n");
            }
        }
    }
}
