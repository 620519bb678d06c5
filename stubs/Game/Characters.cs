// Stand-in for the game's characters (Character, Humanoid, Player, VisEquipment), for running the plug-in outside the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;

    public string m_name = "Creature";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public bool m_flying;
    public bool m_aiSkipTarget;
    public float m_health = 100f;
    public float m_speed = 2f, m_runSpeed = 5f;
    public bool m_staggering;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected bool m_run;
    protected Vector3 m_moveDir;
    protected float m_maxHealth;
    protected bool m_dead;
    protected float m_attackTimer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_maxHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // applies the move direction the AI set, at walk or run speed
    protected virtual void Update()
    {
        m_attackTimer -= Time.deltaTime;
        if (m_dead || m_moveDir == Vector3.zero) return;
        // The transform is moved directly at a fixed speed, with no physics, gravity or ground
        // contact; the game's character moves by driving a rigidbody instead.
        transform.position += m_moveDir * ((m_run ? m_runSpeed : m_speed) * Time.deltaTime);
        Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
    }

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsFlying() => m_flying;
    public bool InAttack() => m_attackTimer > 0f;
    public bool IsStaggering() => m_staggering;
    public Faction GetFaction() => m_faction;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth > 0f ? m_maxHealth : m_health;
    public float GetHealthPercentage() => m_health / Mathf.Max(1f, GetMaxHealth());
    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : (m_baseAI = GetComponent<BaseAI>());
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public Vector3 GetMoveDir() => m_moveDir;
    public void StartAttack(float duration) { m_attackTimer = duration; }

    public void Damage(float damage, Character attacker)
    {
        if (m_dead) return;
        // The raw amount is subtracted with no resistances, blocking or network step; the game's
        // version takes a hit record rather than a float and routes it to the machine that owns
        // the character before health changes.
        m_health -= damage;
        m_onDamaged?.Invoke(damage, attacker);
        if (m_health <= 0f) { m_health = 0f; m_dead = true; m_moveDir = Vector3.zero; m_onDeath?.Invoke(); }
    }
}

public class Humanoid : Character
{
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem;
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        m_visEquipment = GetComponentInChildren<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (m_visEquipment == null) m_visEquipment = GetComponentInChildren<VisEquipment>();
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_leftItem = item; m_visEquipment?.SetLeftItem(prefab, item.m_variant); break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, false);
                m_helmetItem = item; m_visEquipment?.SetHelmetItem(prefab); break;
            default:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                m_rightItem = item; m_visEquipment?.SetRightItem(prefab, item.m_variant); break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) { m_rightItem = null; m_visEquipment?.SetRightItem("", 0); }
        if (m_leftItem == item) { m_leftItem = null; m_visEquipment?.SetLeftItem("", 0); }
        if (m_helmetItem == item) { m_helmetItem = null; m_visEquipment?.SetHelmetItem(""); }
        item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_noPlacementCost;
    public bool m_debugFly;
    public bool m_ghostMode;
    public CraftingStation m_currentStation;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public override bool IsPlayer() => true;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bd = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bd) { bd = d; best = p; }
        }
        return best;
    }
}

// the worn-item visuals: item models are attached under the character's bones
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand, m_rightHand, m_helmet;
    public Transform m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>();
    private List<GameObject> m_legItemInstances = new List<GameObject>();
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    private List<GameObject> m_utilityItemInstances = new List<GameObject>();
    private string m_rightItem = "", m_leftItem = "", m_helmetItemName = "";

    public void SetRightItem(string name, int variant = 0) { Swap(ref m_rightItem, ref m_rightItemInstance, name, variant, m_rightHand); }
    public void SetLeftItem(string name, int variant = 0) { Swap(ref m_leftItem, ref m_leftItemInstance, name, variant, m_leftHand); }
    public void SetHelmetItem(string name) { Swap(ref m_helmetItemName, ref m_helmetItemInstance, name, 0, m_helmet); }

    private void Swap(ref string cur, ref GameObject inst, string name, int variant, Transform joint)
    {
        name ??= "";
        if (cur == name && (inst != null || name.Length == 0)) return;
        cur = name;
        if (inst != null) UnityEngine.Object.Destroy(inst);
        // The model is attached or removed right away; the game's version stores the item name on
        // the networked object and rebuilds the attached models later in its update loop.
        inst = name.Length > 0 && joint != null ? AttachItem(name.GetStableHashCode(), variant, joint) : null;
    }

    // instantiates the item prefab's "attach" child (or "attach_back") at the joint
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        Transform src = prefab.transform.Find(backAttach ? "attach_back" : "attach");
        if (src == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(src.gameObject, joint);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.SetActive(true);
        if (!enableEquipEffects)
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == "equiped") t.gameObject.SetActive(false);
        return go;
    }
}

public static class CinematicsManager
{
    public static bool s_playing;
    public static bool IsPlaying() => s_playing;
}
