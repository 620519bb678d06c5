/*
 * Holds delegate slots that a companion add-on can fill in, plus wrappers that fall back to
 * built-in behaviour when a slot is empty or its call throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimArmory
{
    public static class VgHooks
    {
        public static Func<bool> ArmoryActive = null;

        public static Func<Player, ItemDrop.ItemData> HitWeaponHook = null;
        public static Func<ItemDrop.ItemData> StrikingHalfHook = null;
        public static Func<Player, bool> SlamNowHook = null;

        public static Func<ItemDrop.ItemData, string> LookFor = null;
        public static Func<GameObject, string, Sprite> RenderIcon = null;
        public static Func<RectTransform> DockPanel = null;
        public static Func<Vector2> DockOffset = null;

        public static Func<Player, List<KeyValuePair<ItemDrop.ItemData, int>>> QuickSlotItems = null;

        public static Func<string, bool?> IsVanillaItem = null;

        public static Func<Inventory, string, int> EquivAvailable = null;

        public static Func<Inventory, string, int, int> EquivConsume = null;

        public static Func<ItemDrop.ItemData, int, int, string, int> StampStar = null;

        public static Func<string, int> MaterialTier = null;

        public static Func<Recipe, bool> RecipeRetired = null;

        public static Func<Recipe, bool> IsAltRecipe = null;

        public static Func<ItemDrop.ItemData, bool> IsUnique = null;

        /// <summary>
        /// Reads the level from the player's custom data and never returns less than 1: a stored 0
        /// gives 1, 7 gives 7, and a missing or non-numeric value gives 1.
        /// </summary>
        public static int PlayerLevel(Player p)
        {
            string s;
            int lvl;
            if (p?.m_customData != null && p.m_customData.TryGetValue("rpg_level", out s) && int.TryParse(s, out lvl))
                return Math.Max(1, lvl);
            return 1;
        }

        public static ItemDrop.ItemData HitWeapon(Player p)
        {
            // A throwing hook falls through to the player's current weapon, the same as having no
            // hook.
            if (HitWeaponHook != null) try { return HitWeaponHook(p); } catch { }
            return p == null ? null : p.GetCurrentWeapon();
        }

        public static ItemDrop.ItemData StrikingHalf()
        {
            if (StrikingHalfHook != null) try { return StrikingHalfHook(); } catch { }
            return null;
        }

        /// <summary>
        /// Without a hook, or if the hook throws, slamming is allowed.
        /// </summary>
        public static bool SlamNow(Player p)
        {
            if (SlamNowHook != null)
                try { return SlamNowHook(p); }
                catch { }
            return true;
        }

        /// <summary>
        /// Unlike the other slots, this one has a default: it is true while the inventory screen is
        /// visible, and it can be replaced.
        /// </summary>
        public static Func<bool> GearWindowContext = () => InventoryGui.IsVisible();
    }
}
