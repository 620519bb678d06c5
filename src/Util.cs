/*
 * Gathers small helpers: reflective access to the inventory screen's private drag state, PNG
 * decoding through a lazily found image-conversion method, a string hash that depends only on the
 * characters, and the folder of the companion add-on or, failing that, of this assembly.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimArmory
{
    public static class VgDrag
    {
        private static HarmonyLib.AccessTools.FieldRef<InventoryGui, GameObject> _dragGo;
        private static HarmonyLib.AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> _dragItem;
        private static Action<InventoryGui, ItemDrop.ItemData, Inventory, int> _setupDrag;

        private static void Ensure()
        {
            // The delegate is assigned last, so its presence means all three accessors are ready,
            // and they are resolved only once.
            if (_setupDrag != null) return;
            _dragGo = HarmonyLib.AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
            _dragItem = HarmonyLib.AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
            _setupDrag = HarmonyLib.AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
                HarmonyLib.AccessTools.Method(typeof(InventoryGui), "SetupDragItem"), null, true);
        }

        /// <summary>
        /// An item counts as dragged only while the drag object exists; a destroyed object converts
        /// to false in Unity.
        /// </summary>
        public static ItemDrop.ItemData DragItem(InventoryGui g) { Ensure(); return _dragGo.Invoke(g) ? _dragItem.Invoke(g) : null; }
        public static void EndDrag(InventoryGui g) { Ensure(); _setupDrag.Invoke(g, null, null, 1); }
    }

    public static class VgUtil
    {
        private static MethodInfo _loadImage;
        private static bool _resolved;
        public static bool LoadPng(Texture2D tex, byte[] data)
        {
            if (!_resolved)
            {
                // This flag is set before the lookup, so a failed resolution is logged once and
                // not retried.
                _resolved = true;
                _loadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                                 ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                if (_loadImage == null) CorePlugin.Log?.LogWarning("ImageConversion.LoadImage could not be resolved.");
            }
            if (_loadImage == null) return false;
            var r = _loadImage.Invoke(null, new object[] { tex, data });
            return r is bool b && b;
        }

        /// <summary>
        /// Unlike string.GetHashCode, the result depends only on the characters. Characters at even
        /// positions feed hash1 and odd ones feed hash2, each accumulator multiplied by 33 and
        /// XORed with the character, stopping at the end or at a null character. For "ab", hash1
        /// becomes 177573 XOR 97 = 177604 and hash2 becomes 177573 XOR 98 = 177607, which are then
        /// combined with int overflow wrapping.
        /// </summary>
        public static int StableHash(string str)
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i + 1 >= str.Length || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }

        public static string ArmoryFolder()
        {
            // Falls back to this assembly's folder when the companion add-on is not loaded or has
            // no location, and to the current folder if that is null.
            return Chainloader.PluginInfos.TryGetValue("com.melsatix.valheimarmory", out var pi) && pi?.Location != null
                ? Path.GetDirectoryName(pi.Location)
                : Path.GetDirectoryName(typeof(CorePlugin).Assembly.Location) ?? ".";
        }
    }
}
