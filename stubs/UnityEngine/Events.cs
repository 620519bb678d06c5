// Stand-in for the Unity engine's events and debug log (UnityEngine.Events: UnityAction, UnityEvent; UnityEngine.Debug), for running the plug-in outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveListener(UnityAction a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public int GetPersistentEventCount() => 0;
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => _calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => _calls.Remove(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 v) { foreach (var c in _calls.ToArray()) c(v); }
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }
}
