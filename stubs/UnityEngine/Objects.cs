// Stand-in for the game engine (UnityEngine): objects, components, the transform tree and the
// frame loop, with only the members that the plug-in, the game stand-in, the example and the
// tests use. As in the engine, a prefab is an asset: it gets no Awake and FindObjectsByType does
// not see it; Instantiate copies a tree with its components and calls each behaviour's Awake by
// name. There is no rendering, physics or scene file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(null, map);
            foreach (Object o in map.Values)
                if (o is Component c) c.RemapReferences(map);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            GameObject.Roots.Add(copy);
            copy.AwakeTree();
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            // Unity's DestroyImmediate also destroys a component passed on its own; here anything
            // but a GameObject is ignored.
            if (obj == null || !(obj is GameObject go)) return;
            go.transform.parent = null;
            GameObject.Roots.Remove(go);
            go.DestroyTree();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Component
        {
            var found = new List<T>();
            foreach (GameObject root in GameObject.Roots.ToArray())
                root.CollectInChildren(found);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        // Live scene roots; prefab assets are never in here.
        internal static readonly List<GameObject> Roots = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_asset;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Roots.Add(this);
        }

        // A prefab: kept out of the scene, so it gets no Awake and no Update.
        internal static GameObject Asset(string name)
        {
            var go = new GameObject(name) { m_asset = true };
            Roots.Remove(go);
            return go;
        }

        internal bool IsAsset => transform.root.gameObject.m_asset;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            m_components.Add(c);
            if (!IsAsset) Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) return t;
            return null;
        }

        /// <summary>
        /// includeInactive is ignored, because nothing in this stub can be inactive.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            CollectInChildren(found);
            return found.Count > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            CollectInChildren(found);
            return found.ToArray();
        }

        internal void CollectInChildren<T>(List<T> found) where T : Component
        {
            foreach (Component c in m_components)
                if (c is T t) found.Add(t);
            foreach (Transform child in transform.m_children)
                child.gameObject.CollectInChildren(found);
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name);
            Roots.Remove(copy);
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.m_localPosition = transform.m_localPosition;
            copy.transform.m_localRotation = transform.m_localRotation;
            if (parent != null) copy.transform.SetParentLocal(parent);
            foreach (Component c in m_components)
            {
                Component clone = c.Clone(copy);
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.m_children)
                child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }

        internal void AwakeTree()
        {
            foreach (Component c in m_components.ToArray()) Call(c, "Awake");
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_components)
            {
                Call(c, "OnDestroy");
                c.m_destroyed = true;
            }
            transform.m_destroyed = true;
            m_destroyed = true;
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Messages such as Awake or Update are found by name, public or not, as the engine does.
        internal static void Call(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var key = (c.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = key.Item1; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            m?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal Component Clone(GameObject owner)
        {
            // Unity's Instantiate copies through serialization, so the copy gets its own lists and
            // arrays; this clone copies members one by one, so reference-type fields such as lists
            // stay shared with the original.
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            return c;
        }

        // References to objects inside the copied tree are pointed at their copies.
        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out Object copy))
                        f.SetValue(this, copy);
        }
    }

    public sealed class Transform : Component
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform root => m_parent == null ? this : m_parent.root;

        public Vector3 position
        {
            // There is no scale here: the world position uses only the parents' positions and
            // rotations, while Unity also applies their scale.
            get => m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition;
            set => m_localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        // Setting the parent keeps the world position and rotation.
        public Transform parent
        {
            get => m_parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                SetParentLocal(value);
                rotation = r;
                position = p;
            }
        }

        internal void SetParentLocal(Transform value)
        {
            m_parent?.m_children.Remove(this);
            m_parent = value;
            value?.m_children.Add(this);
            if (value != null) GameObject.Roots.Remove(gameObject);
            else if (!gameObject.m_asset && !gameObject.m_destroyed && !GameObject.Roots.Contains(gameObject)) GameObject.Roots.Add(gameObject);
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Unity's StartCoroutine returns a Coroutine; this one returns nothing.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Frame.Start(this, routine);
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    /// <summary>
    /// The host's frame loop (the engine's player loop, here driven by hand): each Step moves game
    /// time on, calls Update on every live behaviour and then resumes the coroutines that are due.
    /// </summary>
    public static class Frame
    {
        private static float Time;
        private static int Count;

        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public int NextFrame;
            public float NextTime;
        }

        private static readonly List<Routine> Routines = new List<Routine>();

        internal static void Start(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { Owner = owner, Body = body };
            // As in the engine, a coroutine runs up to its first yield at once.
            if (Advance(r)) Routines.Add(r);
        }

        public static void Step(float seconds)
        {
            Time += seconds;
            Count++;
            // Unity calls Update only on enabled behaviours of active objects; this stub has no
            // enabled or active state, so it calls Update on every live behaviour.
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b != null) GameObject.Call(b, "Update");
            foreach (Routine r in Routines.ToArray())
                if (r.Owner == null || (Count >= r.NextFrame && Time >= r.NextTime && !Advance(r)))
                    Routines.Remove(r);
        }

        // Returns false once the coroutine has ended.
        private static bool Advance(Routine r)
        {
            if (!r.Body.MoveNext()) return false;
            r.NextFrame = Count + 1;
            r.NextTime = r.Body.Current is WaitForSeconds w ? Time + w.m_seconds : 0f;
            return true;
        }
    }
}
