// Stand-in for the Unity engine's player loop: the host (the example or a test) drives frames through EngineHost; messages, deferred destruction and cloning live here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<Object> All = new List<Object>();
        internal static readonly List<Object> Pending = new List<Object>();

        // Time advances; Start for behaviours not yet started, then Update, LateUpdate and coroutines; then pending destroys.
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime; Time.frameCount++;
            foreach (var mb in Live()) if (!mb.m_started && mb.m_awoken) { mb.m_started = true; Send(mb, "Start"); }
            foreach (var mb in Live()) if (mb.m_started) Send(mb, "Update");
            foreach (var mb in Live()) if (mb.m_started) { Send(mb, "LateUpdate"); mb.StepRoutines(); }
            FlushDestroyed();
        }

        public static void FlushDestroyed()
        {
            while (Pending.Count > 0) { var o = Pending[0]; Pending.RemoveAt(0); Kill(o); }
        }

        public static void Reset()
        {
            foreach (var g in All.OfType<GameObject>().Where(g => g && g.transform.parent == null).ToList()) Kill(g);
            All.Clear(); Pending.Clear(); Time.time = 0; Time.frameCount = 0;
        }

        private static List<MonoBehaviour> Live() =>
            All.OfType<MonoBehaviour>().Where(m => !m.m_destroyed && m.isActiveAndEnabled).ToList();

        internal static void Send(Object target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { var r = m.Invoke(target, null); if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return;
            }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_awoken) { mb.m_awoken = true; Send(mb, "Awake"); }
            if (mb.enabled && !mb.m_destroyed) Send(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool nowActive)
        {
            foreach (var c in g.m_components.ToList())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                { if (nowActive) Wake(mb); else if (mb.m_awoken && mb.enabled) Send(mb, "OnDisable"); }
            foreach (Transform ch in g.transform) if (ch.gameObject.activeSelf) ActiveChanged(ch.gameObject, nowActive);
        }

        internal static void Kill(Object o)
        {
            if (o.m_destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform ch in g.transform.Cast<Transform>().ToList()) Kill(ch.gameObject);
                foreach (var c in g.m_components.ToList()) Kill(c);
                g.transform.SetParent(null, false);
            }
            else if (o is Component c && !(o is Transform))
            {
                if (c is MonoBehaviour mb && mb.m_awoken) { if (mb.isActiveAndEnabled) Send(mb, "OnDisable"); Send(mb, "OnDestroy"); }
                c.gameObject.m_components.Remove(c);
            }
            o.m_destroyed = true; All.Remove(o);
        }

        // Deep clone of a GameObject tree (or of a component's tree): fields copied by reflection,
        // references into the tree remapped to the copies, plain serialisable objects copied too.
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>()); copy.m_destroyed = false; return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject Build(GameObject s, Transform p)
            {
                var d = new GameObject(s.name, s.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                d.SetActive(false); d.layer = s.layer; d.tag = s.tag;
                map[s] = d; map[s.transform] = d.transform;
                d.transform.SetParent(p, false);
                foreach (var c in s.m_components)
                    if (!(c is Transform)) { var k = (Component)Activator.CreateInstance(c.GetType(), true); k.gameObject = d; d.m_components.Add(k); All.Add(k); map[c] = k; }
                foreach (Transform ch in s.transform) Build(ch.gameObject, d.transform);
                return d;
            }
            GameObject root = Build(src, parent);
            foreach (var kv in map.ToList())
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);
            root.transform.CopyFrom(src.transform);
            var order = new List<GameObject>();
            void Walk(GameObject s) { order.Add(s); foreach (Transform ch in s.transform) Walk(ch.gameObject); }
            Walk(src);
            for (int i = order.Count - 1; i >= 0; i--) ((GameObject)map[order[i]]).SetActive(order[i].activeSelf);
            root.name = src.name + "(Clone)";
            return original is GameObject ? root : (Object)map[original];
        }

        private static void CopyFields(object s, object d, Dictionary<object, object> map)
        {
            for (Type t = s.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && !(s is Transform)) f.SetValue(d, CopyValue(f.GetValue(s), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType || v is Delegate) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var c = Array.CreateInstance(t.GetElementType(), a.Length); map[v] = c;
                for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (v is IList l && t.IsGenericType)
            {
                var c = (IList)Activator.CreateInstance(t); map[v] = c;
                foreach (var x in l) c.Add(CopyValue(x, map));
                return c;
            }
            if (!t.IsSerializable) return v;
            var copy = Activator.CreateInstance(t, true); map[v] = copy;
            for (Type b = t; b != null; b = b.BaseType)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(copy, CopyValue(f.GetValue(v), map));
            return copy;
        }
    }
}
