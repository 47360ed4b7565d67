// Stand-in for the Unity engine: objects, components, MonoBehaviour lifecycle and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && _destroyed);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The delay t is ignored and the object is destroyed at once, with OnDisable and OnDestroy
        /// run during this call. In Unity, destruction waits until after the current Update loop,
        /// and a positive t delays it further.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            else obj.OnObjectDestroyed();
            obj._destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.KeepOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in PlayerLoop.Objects.ToList())
            {
                if (go._destroyed) continue;
                var c = go.Components.OfType<T>().FirstOrDefault();
                if (c != null) return c;
            }
            return null;
        }

        internal virtual void OnObjectDestroyed() { }
        public override string ToString() => name ?? GetType().Name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            PlayerLoop.Objects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => true;
        public bool activeInHierarchy => true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponent(type, null);

        /// <summary>
        /// Adds the [RequireComponent] types first, then the component; configure runs before
        /// Awake, as a scene's serialized fields do.
        /// </summary>
        internal Component AddComponent(Type type, Action<Component> configure)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            // The component gets a copy of the GameObject's name when it is added, so renaming one
            // later does not change the other. In Unity, a component's name reads and writes its
            // GameObject's name.
            c.name = name;
            c._gameObject = this;
            Components.Add(c);
            configure?.Invoke(c);
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.Invoke(mb, "Awake");
                if (!c._destroyed) PlayerLoop.Invoke(mb, "OnEnable");
                if (!c._destroyed) PlayerLoop.Behaviours.Add(mb);
            }
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => !c._destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => !c._destroyed && t.IsInstanceOfType(c));
        /// <summary>
        /// This does nothing in this stub, and activeSelf and activeInHierarchy are always true. In
        /// Unity, SetActive(false) deactivates the object, calls OnDisable, and stops Update and
        /// coroutines.
        /// </summary>
        public void SetActive(bool value) { }

        internal void RemoveComponent(Component c)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.Invoke(mb, "OnDisable");
                PlayerLoop.Invoke(mb, "OnDestroy");
                mb.StopAllCoroutines();
                PlayerLoop.Behaviours.Remove(mb);
            }
            c.OnObjectDestroyed();
            c._destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyAll()
        {
            foreach (var c in Components.ToList()) RemoveComponent(c);
            PlayerLoop.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public T GetComponent<T>() => _gameObject != null ? _gameObject.GetComponent<T>() : default;
        public Component GetComponent(Type t) => _gameObject?.GetComponent(t);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only changes the flag that Tick checks; OnEnable and OnDisable are
        /// not called. Unity calls them when a behaviour is enabled or disabled.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine, this);
            _coroutines.Add(co);
            co.Step(); // runs up to its first yield at once, as Unity does
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            _coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in _coroutines) c.Done = true;
            _coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called on the new instance, unlike Unity, where
        /// ScriptableObject.CreateInstance calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            so.name = typeof(T).Name;
            return so;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>
    /// Coroutine.Step treats this like any other yielded value, so the routine resumes in the next
    /// frame's coroutine pass. In Unity, it resumes at the end of the current frame.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour _owner;
        private object _waiting;
        private float _resumeAt;
        internal bool Done;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            _stack.Push(routine);
            _owner = owner;
        }

        /// <summary>Advances the routine once per frame, honouring what it yielded.</summary>
        internal void Step()
        {
            if (Done) return;
            if (_waiting is WaitForSeconds && Time.time < _resumeAt) return;
            if (_waiting is Coroutine inner && !inner.Done) return;
            if (_waiting is AsyncOperation op && !op.isDone) return;
            _waiting = null;
            try
            {
                while (_stack.Count > 0)
                {
                    var top = _stack.Peek();
                    if (!top.MoveNext()) { _stack.Pop(); continue; }
                    var cur = top.Current;
                    if (cur is IEnumerator nested) { _stack.Push(nested); continue; }
                    _waiting = cur;
                    if (cur is WaitForSeconds w) _resumeAt = Time.time + w.Seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Done = true;
            _owner?._coroutines.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class PropertyAttribute : Attribute { }

    public sealed class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public sealed class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }
}
