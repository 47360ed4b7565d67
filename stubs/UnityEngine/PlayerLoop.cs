// Stand-in for the Unity engine: the frame loop, the main-thread SynchronizationContext and scene reloads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Runs frames as the engine does: Start before a behaviour's first Update, Update, coroutines,
    /// then the await continuations posted to the main thread. The host (the start program or a
    /// test) calls Tick or Run.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly MainThreadContext Context = new MainThreadContext();
        internal static event Action BeforeUpdate;
        internal static event Action AfterFrame;

        /// <summary>Builds the scene; SceneManager.LoadScene calls it again after clearing.</summary>
        public static Action SceneBuilder { get; set; }
        public static bool QuitRequested { get; internal set; }

        /// <summary>Creates a component with its serialized fields set before Awake, as a scene does.</summary>
        public static T AddComponent<T>(GameObject go, Action<T> configure) where T : Component
            => (T)go.AddComponent(typeof(T), c => configure?.Invoke((T)c));

        /// <summary>Sets a serialized (possibly private) field, as the scene file would.</summary>
        public static void SetField(object target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        public static void LoadScene()
        {
            QuitRequested = false;
            RunOnMain(() => SceneBuilder?.Invoke());
        }

        /// <summary>Runs an action on the main thread's context, logging what it throws.</summary>
        public static void RunOnMain(Action action)
        {
            var prev = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { SynchronizationContext.SetSynchronizationContext(prev); }
        }

        /// <summary>One frame.</summary>
        public static void Tick()
        {
            RunOnMain(() =>
            {
                Time.NextFrame();
                Input.BeginFrame();
                BeforeUpdate?.Invoke();
                foreach (var mb in Behaviours.ToList())
                {
                    if (mb._destroyed || !mb.enabled) continue;
                    if (!mb._started)
                    {
                        mb._started = true;
                        Invoke(mb, "Start");
                    }
                }
                foreach (var mb in Behaviours.ToList())
                {
                    if (mb._destroyed || !mb.enabled) continue;
                    Invoke(mb, "Update");
                }
                foreach (var mb in Behaviours.ToList())
                {
                    foreach (var co in mb._coroutines.ToList()) co.Step();
                }
                Context.Pump();
                AfterFrame?.Invoke();
                Input.EndFrame();
            });
        }

        /// <summary>Runs frames (about 60 a second) for the given real time.</summary>
        public static void Run(float seconds) => RunUntil(() => false, seconds);

        /// <summary>Runs frames until the condition holds, quit is asked, or the time runs out.</summary>
        public static bool RunUntil(Func<bool> done, float timeoutSeconds)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                Tick();
                if (done()) return true;
                if (QuitRequested || DateTime.UtcNow >= end) return false;
                Thread.Sleep(15);
            }
        }

        internal static void Invoke(MonoBehaviour mb, string method)
        {
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    var result = m.Invoke(mb, null);
                    if (result is System.Collections.IEnumerator routine) mb.StartCoroutine(routine);
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }

        internal static void Quit()
        {
            foreach (var mb in Behaviours.ToList()) Invoke(mb, "OnApplicationQuit");
            Application.QuitSource.Cancel();
            QuitRequested = true;
        }

        /// <summary>Destroys the scene's objects (keeping DontDestroyOnLoad ones) and builds it again.</summary>
        internal static void ReloadScene()
        {
            foreach (var go in Objects.ToList())
                if (!go.KeepOnLoad) Object.Destroy(go);
            SceneBuilder?.Invoke();
        }

        /// <summary>Destroys every object, as closing the player does (tests start each scene anew).</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToList()) Object.Destroy(go);
            Objects.Clear();
            Behaviours.Clear();
            Context.Clear();
            QuitRequested = false;
            Application.QuitSource = new CancellationTokenSource();
        }
    }

    /// <summary>Queues await continuations to run on the main thread between frames.</summary>
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;

        internal void Pump()
        {
            int n = _queue.Count;
            while (n-- > 0 && _queue.TryDequeue(out var item))
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void Clear() { while (_queue.TryDequeue(out _)) { } }
    }
}
