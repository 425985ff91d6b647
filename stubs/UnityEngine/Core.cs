// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour), which cannot be had here. A destroyed object compares
// equal to null, Destroy takes effect at the end of the frame, Instantiate deep-copies a
// hierarchy, and Engine.Tick runs one frame (Update, LateUpdate, deferred destruction).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum Space { World, Self }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        private string _name = string.Empty;
        internal bool Destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? string.Empty; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return _id; }

        private static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.Destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return this == o;
        }

        public override int GetHashCode() { return _id; }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Marks the object for destruction at the end of the current frame.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        /// <summary>
        /// The delay t is ignored here, so the object is destroyed at the end of the current frame
        /// just as with Destroy(obj); Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The flag is set on the root of the target's hierarchy even when the target is a
            // child; Unity applies DontDestroyOnLoad only to root objects and logs a warning for
            // any other object.
            if (go != null) go.transform.root.gameObject.KeepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Engine.Clone(original, parent); }

        /// <summary>
        /// worldPositionStays is ignored here and in the non-generic overload below, so the clone
        /// always keeps its local position, rotation and scale under parent; Unity keeps the world
        /// pose instead when the flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Engine.Clone(original, parent); }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) { return Engine.Clone(original, parent); }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T t in FindObjectsOfType<T>()) return t;
            return null;
        }

        /// <summary>Active components (or live assets) of the type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Engine.AllObjects<T>(includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        internal virtual void OnDestroyedByEngine() { }

        internal Object ShallowCopy() { return (Object)MemberwiseClone(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        internal bool KeepOnLoad;
        /// <summary>The root of a prefab asset (loaded from a bundle): never in the scene, only copied.</summary>
        internal bool PrefabAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type t in components) if (typeof(RectTransform).IsAssignableFrom(t)) transformType = typeof(RectTransform);
            Transform tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.Owner = this;
            Components.Add(tr);
            Engine.Register(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return (Transform)Components[0]; } }

        public GameObject gameObject { get { return this; } }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf || t.gameObject.PrefabAsset) return false;
                return !Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            List<Behaviour> before = Engine.ActiveBehavioursUnder(this);
            _activeSelf = value;
            Engine.NotifyActivation(this, before);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) transform.ConvertToRect(this);
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.Owner = this;
            Components.Add(c);
            Engine.OnComponentAdded(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
                if (type.IsInstanceOfType(c) && !c.Destroyed) return c;
            return null;
        }

        /// <summary>By type name, as the game's scripts are looked up.</summary>
        public Component GetComponent(string type)
        {
            foreach (Component c in Components)
                if (!c.Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in Components) if (c is T t && !c.Destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        /// <summary>
        /// Only the object's own name is compared, exactly; Unity's GameObject.Find also accepts a
        /// slash-separated path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.AllGameObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject { get { return Owner; } }

        public Transform transform { get { return Owner != null ? Owner.transform : null; } }

        public override string name
        {
            get { return Owner != null ? Owner.name : base.name; }
            set { if (Owner != null) Owner.name = value; else base.name = value; }
        }

        public string tag { get { return Owner.tag; } set { Owner.tag = value; } }

        public T GetComponent<T>() { return Owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return Owner.GetComponent(type); }
        public Component GetComponent(string type) { return Owner.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return Owner.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return Owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (was != isActiveAndEnabled) Engine.NotifyEnabledChanged(this, !was);
            }
        }

        public bool isActiveAndEnabled { get { return _enabled && !Destroyed && Owner != null && Owner.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls the named method of this behaviour after the delay (checked each frame).</summary>
        public void Invoke(string methodName, float time) { Engine.ScheduleInvoke(this, methodName, time); }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount { get { return Children.Count; } }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        /// <summary>
        /// Only this transform's own localScale is applied before rotating and offsetting by
        /// position, so the scales of ancestors do not compound into the result as they do in
        /// Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 scaled = new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            return position + rotation * scaled;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(local.x, localScale.x), Div(local.y, localScale.y), Div(local.z, localScale.z));
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        public void Rotate(Vector3 eulers) { localRotation = localRotation * Quaternion.Euler(eulers); }

        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }

        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            if (relativeTo == Space.Self) Rotate(x, y, z);
            else rotation = Quaternion.Euler(x, y, z) * rotation;
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>
        /// With worldPositionStays true only the world position is restored; Unity also adjusts the
        /// local rotation and scale so that the world rotation and scale are kept.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            List<Behaviour> before = Engine.ActiveBehavioursUnder(gameObject);
            Vector3 world = position;
            if (_parent != null) _parent.Children.Remove(this);
            _parent = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays) position = world;
            Engine.NotifyActivation(gameObject, before);
        }

        public Transform GetChild(int index) { return Children[index]; }

        /// <summary>
        /// A root object always gives 0 here, and SetSiblingIndex does nothing on a root; in Unity,
        /// root objects also have an order within the scene that both calls read and change.
        /// </summary>
        public int GetSiblingIndex() { return _parent == null ? 0 : _parent.Children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            index = Math.Max(0, Math.Min(index, _parent.Children.Count));
            _parent.Children.Insert(index, this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in current.Children)
                    if (!c.Destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() { return new List<Transform>(Children).GetEnumerator(); }

        internal T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T t in GetComponentsInChildren<T>(includeInactive)) return t;
            return default(T);
        }

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (t.Destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            foreach (Component c in t.gameObject.Components) if (c is T x && !c.Destroyed) list.Add(x);
            foreach (Transform child in t.Children.ToArray()) Collect(child, includeInactive, list);
        }

        internal T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default(T);
        }

        internal void ConvertToRect(GameObject go)
        {
            RectTransform rt = new RectTransform();
            rt.Owner = go;
            rt.name = name;
            rt.localPosition = localPosition;
            rt.localRotation = localRotation;
            rt.localScale = localScale;
            rt._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = rt;
            foreach (Transform c in Children) { c._parent = rt; rt.Children.Add(c); }
            Children.Clear();
            go.Components[0] = rt;
        }

        internal void DetachFromParent()
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = null;
        }

        internal void AttachClone(Transform clone)
        {
            clone._parent = this;
            Children.Add(clone);
        }

        internal void ResetLinks()
        {
            _parent = null;
            Children.Clear();
        }
    }

    /// <summary>
    /// The frame loop: what the Unity player does each frame for the scripts, driven by the host.
    /// Awake and OnEnable run when a component is added, Start before its first Update; Tick runs
    /// Update and LateUpdate of every enabled behaviour on an active object, then the deferred
    /// destruction.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> Assets = new List<Object>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly HashSet<Behaviour> Started = new HashSet<Behaviour>();
        private static readonly List<KeyValuePair<float, KeyValuePair<MonoBehaviour, string>>> Invokes = new List<KeyValuePair<float, KeyValuePair<MonoBehaviour, string>>>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        private static bool _cloning;

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void Tick(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (Behaviour b in LiveBehaviours())
            {
                if (!b.isActiveAndEnabled) continue;
                if (Started.Add(b)) Call(b, "Start");
                if (b.isActiveAndEnabled) Call(b, "Update");
            }
            RunInvokes();
            foreach (Behaviour b in LiveBehaviours())
                if (b.isActiveAndEnabled && Started.Contains(b)) Call(b, "LateUpdate");
            FlushDestroyed();
            Input.EndFrame();
        }

        /// <summary>A scene change: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void ChangeScene()
        {
            foreach (GameObject go in Objects.ToArray())
                if (go.transform.parent == null && !go.KeepOnLoad) DestroyNow(go);
        }

        /// <summary>Destroys every object; for a fresh start between runs.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            Objects.Clear();
            Assets.Clear();
            DestroyQueue.Clear();
            Started.Clear();
            Invokes.Clear();
            Time.Reset();
            Input.Reset();
        }

        /// <summary>Registers a non-GameObject object (an asset) so FindObjectsOfTypeAll sees it.</summary>
        public static void RegisterAsset(Object asset) { if (!Assets.Contains(asset)) Assets.Add(asset); }

        internal static void Register(GameObject go) { if (!_cloning) Objects.Add(go); }

        /// <summary>Takes a built hierarchy out of the scene: it becomes a prefab asset.</summary>
        internal static void MakePrefabAsset(GameObject root)
        {
            root.PrefabAsset = true;
            foreach (Transform t in root.transform.GetComponentsInChildren<Transform>(true)) Objects.Remove(t.gameObject);
        }

        internal static IEnumerable<GameObject> AllGameObjects() { return Objects.ToArray(); }

        internal static IEnumerable<Object> AllObjects<T>(bool includeInactive)
        {
            Type type = typeof(T);
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.Components.ToArray())
                    if (!c.Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (Object a in Assets.ToArray())
                if (!a.Destroyed && type.IsInstanceOfType(a)) yield return a;
        }

        private static List<Behaviour> LiveBehaviours()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.Components.ToArray())
                    if (c is MonoBehaviour b && !b.Destroyed) list.Add(b);
            }
            return list;
        }

        internal static void OnComponentAdded(Component c)
        {
            if (_cloning) return;
            if (c is MonoBehaviour b && c.gameObject.activeInHierarchy)
            {
                Call(b, "Awake");
                if (b.isActiveAndEnabled) Call(b, "OnEnable");
            }
        }

        internal static List<Behaviour> ActiveBehavioursUnder(GameObject go)
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (Behaviour b in go.transform.GetComponentsInChildren<Behaviour>(true))
                if (b.isActiveAndEnabled) list.Add(b);
            return list;
        }

        internal static void NotifyActivation(GameObject go, List<Behaviour> before)
        {
            HashSet<Behaviour> was = new HashSet<Behaviour>(before);
            foreach (Behaviour b in go.transform.GetComponentsInChildren<Behaviour>(true))
            {
                bool now = b.isActiveAndEnabled;
                if (now && !was.Contains(b)) NotifyEnabledChanged(b, true);
                else if (!now && was.Contains(b)) NotifyEnabledChanged(b, false);
            }
        }

        internal static void NotifyEnabledChanged(Behaviour b, bool enabled)
        {
            if (!(b is MonoBehaviour)) return;
            if (enabled)
            {
                if (!Started.Contains(b) && !AwakeDone.Contains(b)) Call(b, "Awake");
                Call(b, "OnEnable");
            }
            else Call(b, "OnDisable");
        }

        private static readonly HashSet<Behaviour> AwakeDone = new HashSet<Behaviour>();

        private static void Call(Behaviour b, string method)
        {
            if (method == "Awake")
            {
                if (!AwakeDone.Add(b)) return;
            }
            MethodInfo m = Find(b.GetType(), method);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        private static MethodInfo Find(Type type, string method)
        {
            string key = type.FullName + "::" + method;
            lock (Methods)
            {
                MethodInfo m;
                if (Methods.TryGetValue(key, out m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                Methods[key] = m;
                return m;
            }
        }

        internal static void ScheduleInvoke(MonoBehaviour b, string method, float delay)
        {
            Invokes.Add(new KeyValuePair<float, KeyValuePair<MonoBehaviour, string>>(Time.time + delay, new KeyValuePair<MonoBehaviour, string>(b, method)));
        }

        private static void RunInvokes()
        {
            foreach (var inv in Invokes.ToArray())
            {
                if (inv.Key > Time.time) continue;
                Invokes.Remove(inv);
                MonoBehaviour b = inv.Value.Key;
                if (b == null) continue;
                MethodInfo m = Find(b.GetType(), inv.Value.Value);
                // An exception thrown by the invoked method is not caught here, so it propagates
                // out of Tick; Call catches and logs such exceptions, and Unity also logs them and
                // carries on with the frame.
                if (m != null) m.Invoke(b, null);
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!DestroyQueue.Contains(obj)) DestroyQueue.Add(obj);
        }

        private static void FlushDestroyed()
        {
            while (DestroyQueue.Count > 0)
            {
                Object[] batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.Destroyed) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToArray()) DestroyComponent(c);
                go.transform.DetachFromParent();
                go.Destroyed = true;
                Objects.Remove(go);
                return;
            }
            Component comp = obj as Component;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform component and logs an error instead.
            if (comp is Transform) { DestroyNow(comp.gameObject); return; }
            if (comp != null)
            {
                DestroyComponent(comp);
                comp.gameObject.Components.Remove(comp);
                return;
            }
            obj.Destroyed = true;
            obj.OnDestroyedByEngine();
            Assets.Remove(obj);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.Destroyed) return;
            if (c is Behaviour b)
            {
                if (b.isActiveAndEnabled) Call(b, "OnDisable");
                if (AwakeDone.Contains(b)) Call(b, "OnDestroy");
                Started.Remove(b);
                AwakeDone.Remove(b);
            }
            c.Destroyed = true;
            c.OnDestroyedByEngine();
        }

        /// <summary>Deep copy of a GameObject (or a component's GameObject) with its hierarchy.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.ShallowCopy();
                copy.Destroyed = false;
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<GameObject> created = new List<GameObject>();
            _cloning = true;
            GameObject rootClone;
            try { rootClone = CloneTree(sourceGo, map, created); }
            finally { _cloning = false; }
            foreach (GameObject go in created)
            {
                Objects.Add(go);
                foreach (Component c in go.Components) FixReferences(c, map);
            }
            rootClone.name = sourceGo.name + "(Clone)";
            if (parent != null) parent.AttachClone(rootClone.transform);
            foreach (GameObject go in created)
                foreach (Component c in go.Components.ToArray())
                    OnComponentAdded(c);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<GameObject> created)
        {
            GameObject go = (GameObject)source.ShallowCopy();
            SetField(go, "Components", new List<Component>());
            go.Destroyed = false;
            go.PrefabAsset = false;
            map[source] = go;
            created.Add(go);
            foreach (Component c in source.Components)
            {
                if (c.Destroyed) continue;
                Component copy = (Component)c.ShallowCopy();
                copy.Owner = go;
                if (copy is Transform t)
                {
                    SetField(t, "Children", new List<Transform>());
                    t.ResetLinks();
                }
                go.Components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.Children)
            {
                if (child.Destroyed) continue;
                GameObject childClone = CloneTree(child.gameObject, map, created);
                go.transform.AttachClone(childClone.transform);
            }
            return go;
        }

        private static void SetField(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return; }
            }
        }

        /// <summary>
        /// Points references to objects inside the copied hierarchy at their copies, and gives the
        /// copy its own event, list, array and serializable-class holders (as Unity copies the
        /// serialized data), so changes made later stay with one copy. Delegates (C# events) are
        /// not serialized by Unity, so the copy starts without subscribers.
        /// </summary>
        private static void FixReferences(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(Transform)) break;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v == null) continue;
                    if (v is Delegate) { f.SetValue(c, null); continue; }
                    object copy = CopyValue(v, map, 0);
                    if (!ReferenceEquals(copy, v)) f.SetValue(c, copy);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 8) return v;
            if (v is Object o)
            {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            if (v is ICloneOnInstantiate cl) return cl.CloneForInstantiate();
            if (v is Delegate || v is string) return v;
            Type type = v.GetType();
            if (v is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (type.IsClass && type.IsSerializable)
            {
                object copy = MemberwiseCloneMethod.Invoke(v, null);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object fv = f.GetValue(copy);
                    object fc = fv is Delegate ? null : CopyValue(fv, map, depth + 1);
                    if (!ReferenceEquals(fc, fv)) f.SetValue(copy, fc);
                }
                return copy;
            }
            return v;
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    /// <summary>Stand-in helper: a field holder that a copied component must not share with its source.</summary>
    public interface ICloneOnInstantiate
    {
        object CloneForInstantiate();
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
        public static float timeScale { get; set; } = 1f;

        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        /// <summary>frameCount keeps counting, as in a Unity process: code keys "this frame" on it.</summary>
        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("[Exception] " + exception); }
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed string; Unity reports the version of the engine that is actually
        /// running.
        /// </summary>
        public static string unityVersion { get { return "2018.4.12f1"; } }
        /// <summary>
        /// Here the path is settable and defaults to a folder under the working directory; in Unity
        /// it is read-only and set by the engine.
        /// </summary>
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "DSPGAME_Data");

        /// <summary>URLs the program asked to open, newest last (no browser here).</summary>
        public static List<string> OpenedUrls { get; } = new List<string>();

        public static void OpenURL(string url) { OpenedUrls.Add(url); }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is only an in-memory string; Unity reads and writes the operating system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}

namespace UnityEngine
{
    /// <summary>A UI transform: size and pivot; no layout engine (rect comes from sizeDelta).</summary>
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get { return localPosition; }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        /// <summary>Lower-left corner offset from the lower-left anchor (sizeDelta and anchoredPosition kept in step).</summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta = sizeDelta - offset;
                anchoredPosition = anchoredPosition + new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        /// <summary>Upper-right corner offset from the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y)); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta = sizeDelta + offset;
                anchoredPosition = anchoredPosition + new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        /// <summary>The rect's corners in world space, clockwise from the lower left.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null or short array is skipped silently here; Unity logs an error for it.
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.y, 0f));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases (no camera) map world to screen one to one.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 vp = cam.WorldToViewportPoint(worldPoint);
            return new Vector2(vp.x * cam.pixelWidth, vp.y * cam.pixelHeight);
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}
