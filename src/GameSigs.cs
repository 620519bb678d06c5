/*
 * Finds the game's static tooltip builder on the item data type by reflection and caches it. It
 * also offers helpers that read that builder's argument array and turn a method into the
 * parameter-type array Harmony takes.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimArmory
{
    // Game API signature lookups shared by several mods (resolved once per run via reflection).
    internal static class GameSigs
    {
        // The static tooltip builder: the public static GetTooltip overload with the most
        // parameters whose first two are (ItemData item, int qualityLevel).
        private static MethodInfo _tooltip;
        /// <summary>
        /// Kept separate from _tooltip so that a lookup which found nothing is cached too and not
        /// repeated.
        /// </summary>
        private static bool _tooltipDone;
        internal static MethodInfo StaticTooltip
        {
            get
            {
                if (_tooltipDone) return _tooltip;
                _tooltipDone = true;
                // Picks the public static GetTooltip methods with at least five parameters whose
                // first two are (item data, int). The overload with the most parameters wins, and
                // the result is null if none matches.
                _tooltip = typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "GetTooltip")
                    .Where(m => { var p = m.GetParameters(); return p.Length >= 5
                        && p[0].ParameterType == typeof(ItemDrop.ItemData) && p[1].ParameterType == typeof(int); })
                    .OrderByDescending(m => m.GetParameters().Length)
                    .FirstOrDefault();
                return _tooltip;
            }
        }

        // args = [item, quality, crafting, worldLevel, skills, appendExtra?]
        internal static bool IsAppendedTooltip(object[] args)
        {
            // True only when a sixth argument exists and is the boolean true; shorter arrays or a
            // non-bool value give false.
            return args != null && args.Length >= 6 && args[5] is bool ap && ap;
        }

        // Parameter types of m, for Harmony calls that take a signature; null for no method.
        internal static Type[] Sig(MethodInfo m)
        {
            return m == null ? null : m.GetParameters().Select(p => p.ParameterType).ToArray();
        }
    }
}
