// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, RectTransform, ScriptableObject and Resources. GameObjects keep their components and a
// transform hierarchy; AddComponent runs Awake (and OnEnable) at once as Unity does; a destroyed
// Object compares equal to null; Instantiate clones a GameObject with its components and children,
// and references inside the clone are pointed at the clone's own parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId = 1;
        /// <summary>Every Object that is alive, for FindObjectsOfType and the frame loop.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        readonly int id;

        public Object() { id = nextId++; Live.Add(this); }

        string nameValue = "";
        public string name { get => NameOf(); set => Rename(value); }
        internal virtual string NameOf() => nameValue;
        internal virtual void Rename(string value) => nameValue = value;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// The object is destroyed at once in this stub, so it compares equal to null right after
        /// the call; Unity defers destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (!(obj is null)) obj.DestroyNow(); }
        /// <summary>
        /// The delay t is ignored and the object is destroyed at once, unlike Unity, which destroys
        /// it after t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => Destroy(obj);
        /// <summary>
        /// Here DestroyImmediate does the same as Destroy, since both act at once; in Unity, only
        /// DestroyImmediate acts at once and Destroy waits for the end of the frame.
        /// </summary>
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// This stub does nothing here, while Unity keeps the target alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Marks this object destroyed; GameObject and Component extend it to their parts.</summary>
        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored, and the clone is always parented with its local values
        /// kept, unlike Unity, which keeps the world position when the flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static Object Instantiate(Object original) => Clone(original, null);

        static Object Clone(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                // A plain asset (ScriptableObject, skin, material): a shallow copy with its own id.
                Object copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = go.CloneTree(map);
            clone.name = go.name + "(Clone)";
            foreach (Object o in map.Values) o.Remap(map);
            if (parent != null) clone.transform.SetParent(parent, false);
            // Awake runs on the new components once every reference points inside the clone.
            foreach (Object o in map.Values.ToList())
                if (o is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.RunAwake();
            return map[original];
        }

        /// <summary>A field-by-field copy registered as a new live object.</summary>
        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            copy.OnCloned();
            return copy;
        }

        /// <summary>Lets a copied asset give itself its own copies of the parts it must not share (GUISkin's styles).</summary>
        internal virtual void OnCloned() { }

        void Register()
        {
            destroyed = false;
            typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, nextId++);
            Live.Add(this);
        }

        /// <summary>Points fields that refer to an original part of a cloned tree at the clone's part.</summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                    object v = f.GetValue(this);
                    if (v is Object o && !(o is null) && map.TryGetValue(o, out Object n)) f.SetValue(this, n);
                    else if (v is IList list && !(v is Array) && list.Count > 0 && f.DeclaringType.Assembly != typeof(Object).Assembly)
                    {
                        // Lists of parts are copied too, so the clone does not share them with the original.
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object item in list) copy.Add(item is Object io && !(io is null) && map.TryGetValue(io, out Object ni) ? ni : item);
                        f.SetValue(this, copy);
                    }
                }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(IsActiveObject).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => includeInactive ? Live.OfType<T>().ToArray() : FindObjectsOfType<T>();
        /// <summary>
        /// sortMode is ignored and results come in creation order, while Unity sorts by instance ID
        /// when it is given FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsOfType(Type type) => Live.Where(o => type.IsInstanceOfType(o) && IsActiveObject(o)).ToArray();

        static bool IsActiveObject(Object o) => o is Component c ? c.gameObject != null && c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance in this stub, unlike Unity, which calls
        /// them on creation. Unity also needs no parameterless-constructor constraint here.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Transform tr = rect ? new RectTransform() : new Transform();
            tr.gameObject = this;
            this.components.Add(tr);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before != activeInHierarchy) transform.NotifyActive(!before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type) && !(transform is RectTransform))
            {
                // A UI object: the plain Transform becomes a RectTransform with the same place in the tree.
                var rt = new RectTransform { gameObject = this };
                Transform old = transform;
                rt.CopyTreeFrom(old);
                components[0] = rt;
                old.DestroyNow();
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// Only an exact name is matched in this stub, while Unity treats a name containing '/' as
        /// a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
        }

        /// <summary>Copies this object, its components and its children into new objects, filling map.</summary>
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = (GameObject)CloneShallow();
            typeof(GameObject).GetField("components", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(clone, new List<Component>());
            map[this] = clone;
            foreach (Component c in components)
            {
                if (c.destroyed) continue;
                var cc = (Component)c.CloneShallow();
                cc.gameObject = clone;
                if (cc is Behaviour b) b.ResetLifecycle();
                clone.components.Add(cc);
                map[c] = cc;
            }
            var tr = (Transform)clone.components[0];
            tr.ResetTree();
            foreach (Transform child in transform.children)
            {
                GameObject cg = child.gameObject.CloneTree(map);
                cg.transform.SetParent(tr, false);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal override string NameOf() => gameObject != null ? gameObject.name : base.NameOf();
        internal override void Rename(string value) { if (gameObject != null) gameObject.name = value; else base.Rename(value); }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            transform.Collect(type, includeInactive, found);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) mb.RunDestroy();
            base.DestroyNow();
            // By reference: == treats every destroyed object as equal, and the Transform is destroyed first.
            if (gameObject != null && !(this is Transform)) gameObject.components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && awoken && gameObject.activeInHierarchy) mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
        internal bool awoken, started;
        internal void ResetLifecycle() { awoken = false; started = false; }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message (Awake, Update, OnGUI...) the script declares, public or not.</summary>
        internal void Send(string message)
        {
            MethodInfo m = Message(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static MethodInfo Message(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = m;
            return m;
        }

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
            if (enabled && !destroyed) Send("OnEnable");
        }

        internal void RunStart()
        {
            if (started) return;
            started = true;
            Send("Start");
        }

        internal void RunDestroy()
        {
            if (!awoken) return;
            if (enabled) Send("OnDisable");
            Send("OnDestroy");
        }

        /// <summary>
        /// The time argument is ignored and the method is called at once, unlike Unity, which calls
        /// it after that many seconds.
        /// </summary>
        public void Invoke(string methodName, float time) => Send(methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;

        public Vector3 localPosition { get; set; }
        /// <summary>
        /// position and rotation are stored on their own and are not derived from localPosition,
        /// localRotation or the parent chain as in Unity, so setting one side leaves the other
        /// unchanged.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Transform parent { get => parentValue; set => SetParent(value); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parentValue == p) return;
            bool before = gameObject != null && gameObject.activeInHierarchy;
            parentValue?.children.RemoveAll(c => ReferenceEquals(c, this));
            parentValue = p;
            p?.children.Add(this);
            if (gameObject != null && !gameObject.destroyed && before != gameObject.activeInHierarchy) NotifyActive(!before);
        }

        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Max(0, Math.Min(index, parentValue.children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.Where(c => type.IsInstanceOfType(c) && !c.destroyed));
            foreach (Transform child in children) child.Collect(type, includeInactive, found);
        }

        /// <summary>Runs Awake, OnEnable and OnDisable on the scripts below as their objects turn active or inactive.</summary>
        internal void NotifyActive(bool nowActive)
        {
            foreach (Component c in gameObject.components.ToList())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (nowActive) { if (!mb.awoken) mb.RunAwake(); else if (mb.enabled) mb.Send("OnEnable"); }
                    else if (mb.awoken && mb.enabled) mb.Send("OnDisable");
                }
            foreach (Transform child in children.ToList())
                if (child.gameObject.activeSelf) child.NotifyActive(nowActive);
        }

        internal void ResetTree()
        {
            typeof(Transform).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>());
            parentValue = null;
        }

        internal void CopyTreeFrom(Transform old)
        {
            localPosition = old.localPosition; localScale = old.localScale; position = old.position;
            children.AddRange(old.children);
            foreach (Transform c in old.children) c.parentValue = this;
            old.children.Clear();
            if (old.parentValue != null)
            {
                int i = old.parentValue.children.IndexOf(old);
                old.parentValue.children[i] = this;
                parentValue = old.parentValue;
                old.parentValue = null;
            }
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// offsetMin and offsetMax are plain values in this stub, not linked to anchoredPosition,
        /// sizeDelta and the anchors as Unity links them.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>With the anchors together (the default) the rect is the size around the pivot.</summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            // The corners are the rect offset by position alone, without the rotation and scale
            // that Unity applies.
            corners[0] = new Vector3(p.x + r.xMin, p.y + r.yMin); corners[1] = new Vector3(p.x + r.xMin, p.y + r.yMax);
            corners[2] = new Vector3(p.x + r.xMax, p.y + r.yMax); corners[3] = new Vector3(p.x + r.xMax, p.y + r.yMin);
        }
    }
}
