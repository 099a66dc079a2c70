// Stand-in for the Unity engine (UnityEngine): objects, components, the scene and its frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

#pragma warning disable CS0660, CS0661 // equality stays by reference; only destroyed objects also equal null
    public class Object
    {
        internal bool m_destroyed;
        private string m_name;

        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Awake runs for every component in the copy, inactive objects included, whereas Unity
        /// calls Awake only on components of active objects.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject go = original.Clone(parent);
            foreach (MonoBehaviour b in go.Tree(true).SelectMany(g => g.m_components).OfType<MonoBehaviour>().ToList())
                Engine.Call(b, "Awake");
            return go;
        }

        /// <summary>
        /// Destruction happens at once here, whereas Unity's Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is Component c)
            {
                c.gameObject.m_components.Remove(c);
                c.m_destroyed = true;
                Engine.Call(c, "OnDestroy");
                return;
            }
            var go = (GameObject)obj;
            List<GameObject> tree = go.Tree(true).ToList();
            go.transform.SetParent(null, false);
            foreach (GameObject g in tree)
            {
                g.m_destroyed = true;
                GameObject.s_all.Remove(g);
                foreach (Component part in g.m_components.ToList()) Destroy(part);
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        /// <summary>
        /// Of the given types, only RectTransform is used, whereas Unity's constructor adds every
        /// listed component.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public Transform transform => GetComponent<Transform>();
        public bool activeSelf => m_active;
        internal bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, whereas Unity also calls OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T c = (T)Attach(new T());
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            Tree(includeInactive).SelectMany(g => g.m_components).OfType<T>().FirstOrDefault();

        // This object first, then its children depth first.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !m_active) yield break;
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive))
                    yield return g;
        }

        internal GameObject Clone(Transform parent)
        {
            var go = new GameObject(name) { m_active = m_active };
            go.m_components.Clear();
            foreach (Component c in m_components) go.Attach(c.CloneFor());
            go.transform.SetParent(parent, false);
            foreach (Transform child in transform.m_children) child.gameObject.Clone(go.transform);
            return go;
        }

        private Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() where T : Component => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            m_gameObject.GetComponentInChildren<T>(includeInactive);

        internal virtual Component CloneFor() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }
        public Transform parent => m_parent;
        public int childCount => m_children.Count;

        /// <summary>
        /// worldPositionStays is ignored and position stays as set, whereas Unity recomputes the
        /// local position against the new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public Transform Find(string name) => m_children.FirstOrDefault(c => c.name == name);

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = m_parent.m_children;
            siblings.Remove(this);
            siblings.Insert(Math.Min(index, siblings.Count), this);
        }

        internal override Component CloneFor()
        {
            var t = (Transform)base.CloneFor();
            t.m_parent = null;
            t.m_children = new List<Transform>();
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, offsetMin, offsetMax, pivot, anchoredPosition;

        /// <summary>
        /// Only height is filled, copied from sizeDelta.y, whereas Unity derives rect from the
        /// anchors, offsets and the parent's size.
        /// </summary>
        public Rect rect => new Rect { height = sizeDelta.y };
    }

    public struct Rect
    {
        public float height;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
        }
    }

    // The player loop: the host runs frames through it.
    public static class Engine
    {
        /// <summary>
        /// Start and OnEnable are never called here, whereas Unity calls OnEnable when a behaviour
        /// is enabled and Start before its first Update.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
                    if (b != null) Call(b, step);
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction m_calls;

        public void AddListener(UnityAction call) => m_calls += call;
        public void RemoveAllListeners() => m_calls = null;
        public void Invoke() => m_calls?.Invoke();

        // Delegates are immutable, so the copy's listeners change apart from these.
        internal UnityEvent Copy() => (UnityEvent)MemberwiseClone();
    }
}
