// Stand-in for UnityEngine's object model: Object (with Unity's null rules), GameObject,
// Component, Behaviour, MonoBehaviour, ScriptableObject and Transform. AddComponent runs Awake
// (once the object is active), Destroy runs OnDestroy, and Instantiate copies a GameObject with
// its children and components the way Unity serialises them: public fields, with references
// inside the copied hierarchy pointing at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int nextID = 1;
        private readonly int id = nextID++;
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        /// <summary>
        /// Unlike Unity, which destroys only after the current Update loop, this stub destroys at
        /// once, sending OnDestroy before Destroy returns.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        /// <summary>
        /// The sort mode is ignored here. Results come in the order the game objects were made,
        /// then in each object's component order. Unity sorts by instance ID when InstanceID is
        /// asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>
        /// worldPositionStays is ignored, and the copy always keeps its local pose under the
        /// parent. Unity keeps the world pose when it is true. A ScriptableObject original, which
        /// Unity clones, has no game object to copy here.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = GameObject.Copy(source, parent);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = GameObject.Copy(source, null, position, rotation);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, this stub sends no Awake or OnEnable to the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only changes the flag. Unity also sends OnEnable or OnDisable when
        /// it changes on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy) declared on the behaviour's class or a base.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(GetType().Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            Transform t = new Transform { gameObject = this };
            Components.Add(t);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, deactivating sends no OnDisable, and reactivating sends no OnEnable to
        /// behaviours already awoken. Only behaviours never awoken get Awake and OnEnable here.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelfValue = value;
            if (activeInHierarchy) WakeTree();
        }

        internal void WakeTree()
        {
            foreach (GameObject go in transform.GetComponentsInChildren<Transform>(false).Select(t => t.gameObject).ToList())
                foreach (MonoBehaviour b in go.Components.OfType<MonoBehaviour>().ToList())
                    Wake(b);
        }

        private static void Wake(MonoBehaviour b)
        {
            if (b.awoken || b.destroyed) return;
            b.awoken = true;
            b.Send("Awake");
            if (b.enabled && !b.destroyed) b.Send("OnEnable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Wake(b);
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => c).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.Where(c => c).OfType<T>());
            foreach (Transform child in go.transform.Children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        internal void RemoveComponent(Component c)
        {
            // Unity sends OnDisable before OnDestroy to an enabled behaviour on an active object,
            // but this stub sends only OnDestroy.
            if (c is MonoBehaviour b && b.awoken) b.Send("OnDestroy");
            c.destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in Components.Skip(1).Reverse().ToList()) RemoveComponent(c);
            transform.SetParent(null);
            transform.destroyed = true;
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Copies a hierarchy, then wakes the copy if it is active.</summary>
        internal static GameObject Copy(GameObject source, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (Component c in map.Values.OfType<Component>())
                foreach (FieldInfo f in Fields(c.GetType()))
                    f.SetValue(c, Remap(f.GetValue(c), map));
            if (copy.activeInHierarchy) copy.WakeTree();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, activeSelfValue = source.activeSelfValue };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.Components.Skip(1))
            {
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.gameObject = copy;
                if (c is Behaviour b) ((Behaviour)made).enabled = b.enabled;
                foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(made, f.GetValue(c));
                copy.Components.Add(made);
                map[c] = made;
            }
            foreach (Transform child in source.transform.Children) CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// The fields Unity serialises: public instance fields of the component's own classes, and
        /// for built-in components (colliders, renderers, mesh filters) the settings they keep in
        /// auto-properties, such as a collider's size.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Unity also serialises non-public fields marked SerializeField, skips public ones
            // marked NonSerialized and deep-copies plain serialisable classes. Here, plain objects
            // are shared between the original and the copy.
            bool builtIn = !typeof(Behaviour).IsAssignableFrom(type) && type != typeof(Transform);
            for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || builtIn && f.Name.EndsWith(">k__BackingField", StringComparison.Ordinal)) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentValue?.Children.Remove(this);
            parentValue = newParent;
            newParent?.Children.Add(this);
            // Unity's SetParent with worldPositionStays also adjusts the local scale to keep the
            // world scale. This stub restores only position and rotation, so the local scale
            // carries over unchanged.
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
        }

        public Vector3 position
        {
            get => parentValue ? parentValue.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentValue ? parentValue.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentValue ? parentValue.rotation * localRotation : localRotation;
            set => localRotation = parentValue ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }

        public Vector3 lossyScale => parentValue ? Vector3.Scale(parentValue.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, v);
            return parentValue ? parentValue.TransformVector(local) : local;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentValue ? parentValue.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = parentValue ? parentValue.InverseTransformVector(v) : v;
            return Vector3.Scale(Quaternion.Inverse(localRotation) * local, Inverse(localScale));
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parentValue ? parentValue.InverseTransformPoint(p) : p;
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (local - localPosition), Inverse(localScale));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static Vector3 Inverse(Vector3 s) => new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);
    }

    /// <summary>
    /// Not a Unity API: the host's side of Unity's player loop. Frame runs Start once and Update on
    /// every enabled behaviour of an active object, then advances time and ends the frame's input.
    /// </summary>
    public static class UnityHost
    {
        public static void Frame()
        {
            List<MonoBehaviour> live = GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live.Where(b => b && b.enabled && !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in live.Where(b => b && b.enabled && b.gameObject.activeInHierarchy)) b.Send("Update");
            Time.Advance();
            Input.EndFrame();
        }

        /// <summary>Destroys every object and starts time and input afresh.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live.Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
            Time.Reset();
            Input.EndFrame();
        }
    }
}
