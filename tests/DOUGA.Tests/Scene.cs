using System.Collections.Concurrent;
using IxriTor.DOUGA.Player;
using IxriTor.DOUGA.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace DOUGA.Tests
{
    /// <summary>
    /// Starts the scene as the start does and drives it with the typed commands, all on one thread
    /// that stands for the engine's main thread.
    /// </summary>
    internal static class Scene
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Scene()
        {
            new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
        }

        public static T On<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>();
            Work.Add(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// A fresh scene on the given root (saved as RootPath, as a chosen root is), with no other settings;
        /// setup sets scene fields before its first frame.
        /// </summary>
        public static void Start(string root, Action beforeStart = null, Action<MainViewController> setup = null) => Restart(root, () =>
        {
            PlayerPrefs.DeleteAll();
            beforeStart?.Invoke();
        }, setup);

        /// <summary>Starts the program again, keeping its settings.</summary>
        public static void Restart(string root, Action beforeStart = null, Action<MainViewController> setup = null) => On(() =>
        {
            PlayerLoop.Reset();
            beforeStart?.Invoke();
            PlayerPrefs.SetString("RootPath", root);
            Program.StartScene();
            setup?.Invoke(UnityEngine.Object.FindObjectOfType<MainViewController>());
            return PlayerLoop.RunUntil(() => TextNow("StatusLabel").Any(char.IsDigit) && !TextNow("StatusLabel").Contains(": 0 "), 10);
        });

        /// <summary>Typed commands, each followed by a few frames as the start runs them.</summary>
        public static void Run(params string[] commands) => On(() =>
        {
            foreach (var command in commands)
            {
                Host.Execute(command);
                PlayerLoop.Run(0.2f);
            }
            return 0;
        });

        public static bool WaitFor(Func<bool> condition, float seconds = 20) => On(() => PlayerLoop.RunUntil(condition, seconds));

        public static string Text(string name) => On(() => TextNow(name));

        /// <summary>An element's text, read on the calling (main) thread: for use inside On and WaitFor.</summary>
        public static string TextNow(string name) => (Host.Find(name) as TextElement)?.text ?? "";

        public static string Dump(string name = null) => On(() => Host.Dump(name));
    }
}
