/*
 * Translates interface text through the game's Localization singleton, found once by reflection
 * and cached. Text is returned unchanged when the type, instance or method can't be found or the
 * call throws. The lookup happens on the first non-empty call; while the type is found but its
 * instance does not exist yet, the instance is looked up again on each later call.
 */
using System.Reflection;

namespace ValheimArmory
{
    /// Thin wrapper around Valheim's Localization.instance.Localize. Every
    /// player-visible GUI string routes through this; source English goes
    /// in, translated string comes out (or source as fallback if no game
    /// is loaded yet, e.g. during main-menu GUI boot order).
    internal static class Loc
    {
        /// <summary>
        /// Set before Resolve runs, so a missing type is never looked for again.
        /// </summary>
        private static bool _tried;
        private static System.Type _type;
        private static object _inst;
        private static MethodInfo _m;

        public static string T(string s)
        {
            // Null or empty text is returned as is and does not trigger the lookup.
            if (string.IsNullOrEmpty(s)) return s;
            if (!_tried || (_inst == null && _type != null)) { _tried = true; Resolve(); }
            if (_inst != null && _m != null)
            {
                // Any exception from the game's method is swallowed and the source text is
                // returned.
                try { return (string)_m.Invoke(_inst, new object[] { s }); }
                catch { /* fall through */ }
            }
            return s;
        }

        private static void Resolve()
        {
            try
            {
                System.Type t = _type;
                if (t == null)
                foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly with a top-level type named Localization wins; assemblies
                    // whose GetType throws are skipped.
                    try { t = a.GetType("Localization"); } catch { }
                    if (t != null) break;
                }
                if (t == null) return;
                _type = t;
                // A public static instance property is tried first, then a static field named
                // m_instance.
                PropertyInfo p = t.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                _inst = (p != null) ? p.GetValue(null) : null;
                if (_inst == null)
                {
                    FieldInfo f = t.GetField("m_instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    _inst = (f != null) ? f.GetValue(null) : null;
                }
                // Only the overload taking a single string is used.
                _m = t.GetMethod("Localize", new System.Type[] { typeof(string) });
            }
            catch { }
        }
    }
}
