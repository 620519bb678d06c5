// Stand-in for the Unity engine's object model (UnityEngine: Object, GameObject, Component, Behaviour, MonoBehaviour, Time, Screen) and the host's frame loop (EngineHost), for running the plug-in outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool m_destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && m_destroyed;
        public override int GetHashCode() => _id;

        public static void Destroy(Object o) { if (o) EngineHost.Pending.Add(o); }
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (o) EngineHost.Kill(o); }
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            EngineHost.All.OfType<T>().Where(o => o && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        public static T Instantiate<T>(T original) where T : Object => (T)EngineHost.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineHost.Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object => (T)EngineHost.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var c = (T)EngineHost.Clone(original, null);
            Transform t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) { t.position = pos; t.rotation = rot; }
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object
        {
            var c = Instantiate(original, parent);
            Transform t = c is GameObject g ? g.transform : (c as Component)?.transform;
            if (t != null) { t.position = pos; t.rotation = rot; }
            return c;
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool inactive = false) => gameObject.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) => gameObject.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (gameObject.activeInHierarchy && ((MonoBehaviour)(object)this is var mb) && mb != null && mb.m_awoken) EngineHost.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        private readonly List<IEnumerator> _routines = new List<IEnumerator>();
        public Coroutine StartCoroutine(IEnumerator r) { _routines.Add(r); return new Coroutine(); }
        public void StopAllCoroutines() => _routines.Clear();
        internal void StepRoutines()
        {
            foreach (var r in _routines.ToArray()) if (!r.MoveNext()) _routines.Remove(r);
        }
        public void Invoke(string method, float delay) => EngineHost.Send(this, method);
        public bool IsInvoking(string method) => false;
    }

    public sealed class Coroutine { }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            EngineHost.All.Add(this);
            bool rect = types.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this; m_components.Add(transform);
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on)
        {
            if (_active == on) return;
            bool was = activeInHierarchy; _active = on;
            if (activeInHierarchy != was) EngineHost.ActiveChanged(this, !was);
        }

        public Component AddComponent(Type t)
        {
            if (t == typeof(RectTransform) && !(transform is RectTransform))
            {
                var old = transform; var rt = new RectTransform { gameObject = this };
                rt.CopyFrom(old); m_components[m_components.IndexOf(old)] = rt; transform = rt; return rt;
            }
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this; m_components.Add(c); EngineHost.All.Add(c);
            foreach (var req in t.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in req.Types) if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (activeInHierarchy && c is MonoBehaviour mb) EngineHost.Wake(mb);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type t) => m_components.FirstOrDefault(c => !c.m_destroyed && t.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool inactive = false) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool inactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g) { if (!inactive && !g.activeInHierarchy) return; list.AddRange(g.GetComponents<T>()); foreach (Transform ch in g.transform) Walk(ch.gameObject); }
            Walk(this); return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public static GameObject Find(string name) =>
            EngineHost.All.OfType<GameObject>().FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type[] Types;
        public RequireComponent(Type a, Type b = null, Type c = null) { Types = new[] { a, b, c }; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
