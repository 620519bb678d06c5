// Stand-in for the Unity engine's Object, GameObject, Component, Behaviour, MonoBehaviour and frame loop (UnityEngine), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public class Object
    {
        internal static readonly SortedDictionary<int, Object> All = new SortedDictionary<int, Object>();
        static int s_next;
        [NonSerialized] internal int _id;
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] internal bool _keep;
        [NonSerialized] string _name = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Register(); }
        internal void Register() { _id = ++s_next; _destroyed = false; All[_id] = this; }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object o) => o is Object x ? this == x : o is null && _destroyed;
        static bool Dead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        /// <summary>
        /// Non-GameObject objects are cloned by a shallow memberwise copy, so lists and other
        /// reference fields stay shared with the original; Unity instantiates such objects from
        /// their serialized data, which gives separate copies.
        /// </summary>
        internal virtual Object CloneAsset() { var o = (Object)MemberwiseClone(); o.Register(); return o; }

        static Object Clone(Object orig, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
        {
            if (Dead(orig)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = orig as GameObject ?? (orig as Component)?.gameObject;
            if (src == null) { var a = orig.CloneAsset(); a.name = orig.name + "(Clone)"; return a; }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var gos = new List<(GameObject, GameObject)>();
            var root = Cloner.MakeGo(src, map, gos);
            foreach (var (s, d) in gos)
                for (int i = 0; i < s._comps.Count; i++) Cloner.CopyFields(s._comps[i], d._comps[i], map, typeof(Component));
            root.name = src.name + "(Clone)";
            Transform rt = root.transform, st = src.transform;
            Vector3 wp = pos ?? st.position; Quaternion wr = rot ?? st.rotation; Vector3 ws = st.lossyScale;
            rt.Link(parent);
            if (pos.HasValue) { rt.position = wp; rt.rotation = wr; }
            else if (stays) { rt.rotation = wr; rt.position = wp; rt.localScale = parent == null ? ws : Vector3.Div(ws, parent.lossyScale); }
            if (root.activeInHierarchy) root.Activate(true);
            return orig is GameObject ? root : (Object)map[orig];
        }

        // ---- destroy ----
        static readonly List<(Object o, float t)> s_pending = new List<(Object, float)>();
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            s_pending.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, and no object counts as an asset in this stub; Unity
        /// refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Dead(obj)) return;
            if (obj is Transform) { Debug.LogError("Can't destroy Transform component of '" + obj.name + "'."); return; }
            obj.Kill();
        }
        internal virtual void Kill() { _destroyed = true; All.Remove(_id); }
        internal static void Flush()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_pending.Where(p => p.t <= Time.time || Dead(p.o)).ToList();
                if (due.Count == 0) return;
                s_pending.RemoveAll(p => p.t <= Time.time || Dead(p.o));
                foreach (var p in due) if (!Dead(p.o)) p.o.Kill();
            }
        }
        internal static void ResetAll()
        {
            s_pending.Clear();
            foreach (var go in All.Values.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) if (!Dead(go)) go.Kill();
            foreach (var o in All.Values.ToList()) o.Kill();
            All.Clear(); MonoBehaviour.Live.Clear();
        }

        /// <summary>
        /// This only sets a flag; Unity moves the root GameObject into a separate DontDestroyOnLoad
        /// scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (!Dead(target)) target._keep = true; }

        // ---- find ----
        static bool Visible(Object o) => o is GameObject g ? g.activeInHierarchy : o is Component c ? c.gameObject.activeInHierarchy : true;
        internal static IEnumerable<T> Live<T>(bool includeInactive) => All.Values.OfType<T>().Where(o => includeInactive || Visible((Object)(object)o)).ToList();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        /// <summary>
        /// sortMode is ignored: results always come in ascending instance ID order, which here is
        /// creation order, whereas Unity gives no set order for None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static Object FindObjectOfType(Type type) => All.Values.FirstOrDefault(o => type.IsInstanceOfType(o) && Visible(o));
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance, unlike Unity, which calls both on
        /// creation.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) { var s = (ScriptableObject)Activator.CreateInstance(t, true); s.name = ""; return s; }
    }

    internal static class Cloner
    {
        static readonly object Skip = new object();
        internal static GameObject MakeGo(GameObject s, Dictionary<object, object> map, List<(GameObject, GameObject)> gos)
        {
            var g = new GameObject(s.name, true) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            g._active = s._active; map[s] = g; gos.Add((s, g));
            foreach (var c in s._comps)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = g; g._comps.Add(n); map[c] = n;
            }
            foreach (var ch in s.transform._children)
            {
                var cg = MakeGo(ch.gameObject, map, gos);
                cg.transform._parent = g.transform; g.transform._children.Add(cg.transform);
            }
            return g;
        }
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, Type stop)
        {
            for (var t = src.GetType(); t != null && t != stop && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field not marked NonSerialized is copied, including private ones
                    // without SerializeField; Unity's Instantiate copies only public or
                    // SerializeField fields, so the others keep the values the new object's
                    // constructor gave.
                    if (f.IsNotSerialized) continue;
                    var v = Map(f.GetValue(src), map);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }
        static bool Plain(Type t) => t.IsSerializable && !t.IsArray && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        static object Map(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = n;
                for (int i = 0; i < a.Length; i++) { var e = Map(a.GetValue(i), map); n.SetValue(e == Skip ? null : e, i); }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (System.Collections.IList)Activator.CreateInstance(t); map[v] = l;
                foreach (var e in (System.Collections.IList)v) { var x = Map(e, map); l.Add(x == Skip ? null : x); }
                return l;
            }
            if (!Plain(t)) return Skip;
            object c;
            try { c = Activator.CreateInstance(t, true); } catch (MissingMethodException) { c = RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = c;
            CopyFields(v, c, map, typeof(object));
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _comps = new List<Component>();
        [NonSerialized] internal bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        internal GameObject(string name, bool bare) { this.name = name; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Add(new Transform()); }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        void Add(Component c) { c._go = this; _comps.Add(c); }

        public GameObject gameObject => this;
        public Transform transform => (Transform)_comps[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_active == value || _destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Activate(!was);
        }
        // Sends Awake/OnEnable (on) or OnDisable (off) down the subtree whose hierarchy activity changed.
        internal void Activate(bool on)
        {
            foreach (var c in _comps.ToList())
                if (c is MonoBehaviour mb && !mb._destroyed && !_destroyed)
                {
                    if (on) mb.Wake(); else if (mb._awoken && mb._enabled) mb.Send("OnDisable");
                }
            foreach (var ch in transform._children.ToList())
                if (ch.gameObject._active && !_destroyed) ch.gameObject.Activate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent and DisallowMultipleComponent attributes are not read here; Unity adds
        /// the required components first and refuses a second disallowed one.
        /// </summary>
        public Component AddComponent(Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                if (typeof(RectTransform).IsAssignableFrom(t) && !(transform is RectTransform)) ReplaceTransform();
                return transform;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }
        void ReplaceTransform()
        {
            var old = transform; var rt = new RectTransform();
            rt._go = this; rt._lr = old._lr; rt._ls = old._ls;
            rt._parent = old._parent; if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            rt._children = old._children; foreach (var ch in rt._children) ch._parent = rt;
            old._children = new List<Transform>(); old._parent = null;
            _comps[0] = rt; rt.localPosition = old._lp;
            old._destroyed = true; All.Remove(old._id);
        }

        public T GetComponent<T>() { foreach (var c in _comps) if (c is T t && !c._destroyed) return t; return default; }
        public Component GetComponent(Type type) => _comps.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _comps.Where(c => !c._destroyed).OfType<T>().ToArray();
        internal void Collect<T>(List<T> into, bool inactive, bool firstOnly)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (var c in _comps) if (c is T t && !c._destroyed) { into.Add(t); if (firstOnly) return; }
            foreach (var ch in transform._children) { ch.gameObject.Collect(into, inactive, firstOnly); if (firstOnly && into.Count > 0) return; }
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, false); return l.ToArray(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) l.AddRange(t.gameObject.GetComponents<T>());
            return l.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { var a = GetComponentsInParent<T>(includeInactive); return a.Length > 0 ? a[0] : default; }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var g in Live<GameObject>(false))
                    if (g.transform._parent == null && g.name == parts[0])
                    {
                        var t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform;
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return Live<GameObject>(false).FirstOrDefault(g => g.name == name);
        }

        internal override void Kill()
        {
            if (_destroyed) return;
            if (activeInHierarchy) Activate(false);
            KillTree();
            transform.Unlink();
        }
        void KillTree()
        {
            foreach (var c in _comps.ToList()) if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed) mb.Send("OnDestroy");
            foreach (var ch in transform._children.ToList()) ch.gameObject.KillTree();
            foreach (var c in _comps) c.MarkDead();
            _destroyed = true; All.Remove(_id);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.tag == t;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _go.GetComponentsInParent<T>(includeInactive);
        internal void MarkDead() { _destroyed = true; All.Remove(_id); if (this is MonoBehaviour) MonoBehaviour.Live.Remove(_id); }
        internal override void Kill()
        {
            if (this is MonoBehaviour mb && mb._awoken)
            {
                if (mb._enabled && _go.activeInHierarchy) mb.Send("OnDisable");
                mb.Send("OnDestroy");
            }
            _go._comps.Remove(this);
            MarkDead();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && !_destroyed && gameObject.activeInHierarchy) mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly SortedDictionary<int, MonoBehaviour> Live = new SortedDictionary<int, MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_msgs = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] internal bool _awoken, _started;
        public MonoBehaviour() { Live[_id] = this; }

        internal void Wake()
        {
            if (!_awoken) { _awoken = true; Send("Awake"); }
            if (_enabled && !_destroyed && gameObject.activeInHierarchy) Send("OnEnable");
        }
        internal void Send(string msg)
        {
            var key = (GetType(), msg);
            if (!s_msgs.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_msgs[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        /// <summary>
        /// FixedUpdate is never sent, though Unity calls it once per fixed time step; only Start,
        /// Update and LateUpdate run.
        /// </summary>
        internal static void Frame()
        {
            var list = Live.Values.ToList();
            foreach (var mb in list) if (!mb._destroyed && mb._awoken && !mb._started && mb.isActiveAndEnabled) { mb._started = true; mb.Send("Start"); }
            foreach (var mb in list) if (!mb._destroyed && mb._started && mb.isActiveAndEnabled) mb.Send("Update");
            foreach (var mb in list) if (!mb._destroyed && mb._started && mb.isActiveAndEnabled) mb.Send("LateUpdate");
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This advances only by the simulated frame time passed to Advance, not by wall-clock time
        /// as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static void Advance(float dt)
        {
            frameCount++; unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f; frameCount = 0; timeScale = 1f; }
    }

    public static class EngineHost
    {
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            MonoBehaviour.Frame();
            Object.Flush();
        }
        public static void FlushDestroyed() => Object.Flush();
        public static void Reset()
        {
            Object.ResetAll();
            Time.Reset();
            RenderTexture.active = null;
            Screen.width = 1920; Screen.height = 1080;
        }
    }
}
