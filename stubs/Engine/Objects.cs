// Stand-in for the game engine's object model (UnityEngine): objects in a registry, game
// objects with components, transforms, and the frame loop that the host drives (EngineHost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Registry = new List<Object>();
        internal bool destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() { Registry.Add(this); }

        // A destroyed object compares equal to null, as the engine's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>True for objects in the running scene: not destroyed and not a prefab asset.</summary>
        internal virtual bool InScene => !destroyed;

        protected internal virtual Object Copy()
        {
            var o = (Object)MemberwiseClone();
            Registry.Add(o);
            return o;
        }

        /// <summary>
        /// Only the object itself is copied, so a component copied this way keeps its old game
        /// object but is not in that object's list; Unity copies the whole game object and returns
        /// the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = (GameObject)original.Copy();
            go.transform.position = position;
            // Children do not turn with the root here, unlike Unity, where they keep their place
            // relative to a rotated parent.
            go.transform.rotation = rotation;
            return go;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null) return;
            EngineHost.Pending.Add((Time.time + t, obj));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child makes its root persistent in this stub, while Unity applies this only to
            // root objects and warns for others.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>
        /// Objects on inactive game objects are found here too, while Unity leaves them out by
        /// default.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) =>
            Registry.Where(o => type.IsInstanceOfType(o) && o.InScene).ToArray();

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) child.gameObject.DestroyNow();
                foreach (var c in go.components.ToArray()) c.DestroyNow();
                go.transform.SetParent(null);
            }
            else if (this is Component c)
            {
                if (c is MonoBehaviour mb && c.gameObject.InScene) mb.Invoke("OnDestroy");
                c.gameObject?.components.Remove(c);
            }
            destroyed = true;
            Registry.Remove(this);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent, asset, active = true;
        public Transform transform { get; private set; }
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>Stand-in only: a prefab asset, outside the scene until it is instantiated.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { asset = true };

        internal override bool InScene => !destroyed && !transform.root.gameObject.asset;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only a flag changes here; Unity also calls OnEnable or OnDisable, and Awake on first
        /// activation.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb && InScene) mb.Awaken();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !active) return;
            list.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(list, includeInactive);
        }

        // A copy of the whole hierarchy; references that pointed inside the original point into the copy.
        protected internal override Object Copy()
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(map, null);
            foreach (var o in map.Values)
                if (o is Component c) Remap(c, map);
            copy.asset = false;
            copy.persistent = false;
            copy.name = name + "(Clone)";
            // Awake runs on every copied behaviour here, inactive ones included, while Unity waits
            // until such an object becomes active.
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) mb.Awaken();
            return copy;
        }

        GameObject CopyTree(Dictionary<Object, Object> map, Transform parent)
        {
            var go = (GameObject)MemberwiseClone();
            Registry.Add(go);
            map[this] = go;
            typeof(GameObject).GetField("components", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(go, new List<Component>());
            foreach (var c in components)
            {
                var cc = (Component)c.CopyComponent();
                cc.gameObject = go;
                go.components.Add(cc);
                map[c] = cc;
                if (c is Transform) go.transform = (Transform)cc;
            }
            go.transform.parentT = parent;
            go.transform.children = new List<Transform>();
            if (parent != null) parent.children.Add(go.transform);
            foreach (var child in transform.children) child.gameObject.CopyTree(map, go.transform);
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var to))
                        f.SetValue(c, to);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        internal override bool InScene => !destroyed && gameObject != null && gameObject.InScene;
        internal Object CopyComponent()
        {
            // The clone shares lists and other reference-type fields with the original, while
            // Unity gives the copy its own serialized lists.
            var c = (Component)MemberwiseClone();
            if (c is MonoBehaviour mb) mb.awoken = mb.started = false;
            Registry.Add(c);
            return c;
        }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void Awaken()
        {
            if (awoken) return;
            awoken = true;
            Invoke("Awake");
        }

        internal void Invoke(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                return;
            }
        }

        internal bool Has(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                if (t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null)
                    return true;
            return false;
        }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 at;

        /// <summary>Moving an object moves its children with it.</summary>
        public Vector3 position
        {
            get => at;
            set
            {
                var by = value - at;
                at = value;
                foreach (var child in children) child.position += by;
            }
        }
        public Quaternion rotation = Quaternion.identity;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }
}
