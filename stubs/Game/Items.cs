// Stand-in for the game's item classes (ItemDrop, ItemData, Inventory, ObjectDB, Recipe, PieceTable...), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Crossbows, Run, Swim }
}

[Serializable] public class Attack { public string m_attackAnimation = ""; public float m_attackStamina; }
[Serializable] public class EffectList { public GameObject[] m_effectPrefabs = new GameObject[0]; }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // a dropped copy of a registered prefab points back at that prefab, as in the game
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "").Trim());
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop d = go.GetComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        d.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        d.m_itemData.m_equipped = false;
        return d;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public GameObject m_dropPrefab;

        // per-instance copy; the shared data stays shared, as in the game
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Tool;
        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon && m_shared.m_itemType != ItemType.Ammo && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;

        // the game's static tooltip builder (GameSigs finds it by shape)
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            // This builds only a short summary of description, durability, quality, weight,
            // crafter and world level; the game's tooltip also lists item figures such as damage,
            // armor and block values.
            var sb = new StringBuilder();
            SharedData s = item.m_shared;
            sb.Append(Localization.instance.Localize(s.m_description));
            if (s.m_useDurability)
                sb.Append("\nDurability: ").Append(Mathf.RoundToInt(crafting ? item.GetMaxDurability(qualityLevel) : item.m_durability))
                  .Append('/').Append(Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)));
            sb.Append("\nQuality: ").Append(qualityLevel).Append("\nWeight: ").Append(s.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack));
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\nCrafted by ").Append(item.m_crafterName);
            if (worldLevel > 0) sb.Append("\nWorld level ").Append(worldLevel);
            return sb.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_movementModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public EffectList m_equipEffect = new EffectList();
            public Material m_armorMaterial;
        }
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private ItemDrop.ItemData FindStack(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize <= 1) return null;
        return m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);
    }

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (HaveEmptySlot()) return true;
        var s = FindStack(item);
        return s != null && s.m_shared.m_maxStackSize - s.m_stack >= (stack < 0 ? item.m_stack : stack);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        var s = FindStack(item);
        if (s != null)
        {
            int move = Mathf.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += move; item.m_stack -= move;
            if (item.m_stack <= 0) { Changed(); return true; }
        }
        if (!FindEmptySlot(out Vector2i pos)) { Changed(); return false; }
        return AddItem(item, pos);
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return null;
        var it = d.m_itemData.Clone();
        it.m_dropPrefab = prefab;
        it.m_stack = Mathf.Max(1, amount);
        it.m_durability = it.GetMaxDurability();
        return AddItem(it) ? it : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    private void Changed() { m_onChanged?.Invoke(); }
}

public class Recipe
{
    public string name = "Recipe";
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "$piece_workbench";
    public int m_level = 1;
    public int GetLevel() => m_level;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    private Inventory m_inventory;
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    // rebuilds the hash table and points each item's data at its prefab
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
        {
            if (go == null) continue;
            m_itemByHash[go.name.GetStableHashCode()] = go;
            ItemDrop d = go.GetComponent<ItemDrop>();
            if (d != null) d.m_itemData.m_dropPrefab = go;
        }
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject g) ? g : null;

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }
}
