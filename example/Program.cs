// The start: does the BepInEx loader's part (loads CorePlugin from a game folder) and the game's part (one short
// session on the stand-ins in stubs/: splash, main menu, world, HUD, player, inventory, creatures), and no more.
// Usage: example <game folder> [host <port> | client <port>]   (default: a single-player host without sockets)
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimArmory;

/// <summary>
/// Main checks the arguments, picks ZNet's network mode, loads the plug-in, registers a Forge tab
/// and plays one session. It then inspects what ended up under InventoryGui's crafting panel,
/// destroys the plug-in object and reports whether Harmony patches under the plug-in's GUID remain.
/// Exit code 2 means bad arguments and 0 a finished run.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Only one or three arguments pass: 'example G' is solo and 'example G host 7000' is
        // networked, while 'example G host' (two arguments) prints the usage.
        if (args.Length < 1 || (args.Length > 1 && args.Length != 3))
        {
            Console.Error.WriteLine("usage: example <game folder> [host <port> | client <port>]");
            return 2;
        }
        string mode = args.Length > 1 ? args[1] : "solo";
        // Any second argument other than host or client reaches StubSolo below, yet the port must
        // still parse, since int.Parse throws FormatException on a non-number.
        int port = args.Length > 1 ? int.Parse(args[2]) : 0;
        if (mode == "host") ZNet.StubListen(port);
        else if (mode == "client") ZNet.StubConnect(null, port);
        else ZNet.StubSolo();

        GameObject plugin = Loader.Load(args[0]);
        // The finds further down look for TabRpg_Forge and RpgTabPage_Forge, so renaming the tab
        // here makes them report no tab button and no sprite.
        RpgTabs.Register("Forge", null, page => Say("tab page built under " + page.transform.parent.name));
        // Run gets networked=true for every mode but solo, which adds a 20 second wait for the
        // other side.
        Session.Run(mode != "solo");
        Transform crafting = InventoryGui.instance.m_crafting;
        var tab = crafting.Find("TabRpg_Forge")?.GetComponent<UnityEngine.UI.Button>();
        Say("InventoryGui tree holds " + (tab != null ? tab.name + " labelled " + tab.GetComponentInChildren<TMPro.TMP_Text>(true).text : "no tab button"));
        var page = crafting.Find("RpgTabPage_Forge")?.GetComponent<UnityEngine.UI.Image>();
        Say("Forge tab page panel sprite: " + (page?.sprite != null ? page.sprite.texture.name : "none") + ", NativeStyle.FromKit = " + NativeStyle.FromKit
            + ", font " + (NativeStyle.Font != null ? NativeStyle.Font.name : "none"));
        Say("quit: destroying the plug-in object");
        UnityEngine.Object.Destroy(plugin);
        // Unity's Object.Destroy takes effect at the end of the frame, so one frame is run before
        // asking whether the plug-in's patches are gone.
        EngineHost.RunFrame();
        // HasAnyPatches(id) is true while any method still carries a patch made by a Harmony
        // instance with that id, here the plug-in's GUID.
        Say("plug-in patches left after OnDestroy: " + HarmonyLib.Harmony.HasAnyPatches(CorePlugin.GUID));
        return 0;
    }

    internal static void Say(string s) => Console.WriteLine("[game] " + s);
}

// The loader's part: a game folder, a GameObject with the plug-in added, its PluginInfo in Chainloader.PluginInfos.
public static class Loader
{
    /// <summary>
    /// SetGameRoot must come first because ConfigPath derives from GameRootPath. The .cfg is
    /// checked before AddComponent because BaseUnityPlugin's constructor opens its ConfigFile with
    /// saveOnInit true, which writes a missing file at once. PluginInfos is filled before
    /// AddComponent, since AddComponent on an active object runs Awake immediately.
    /// </summary>
    public static GameObject Load(string gameFolder)
    {
        Paths.SetGameRoot(gameFolder);
        string cfg = System.IO.Path.Combine(Paths.ConfigPath, CorePlugin.GUID + ".cfg");
        Program.Say("settings " + cfg + (System.IO.File.Exists(cfg) ? ": read from the last run" : ": new"));
        // CorePlugin must carry a BepInPlugin attribute: without one the cast yields null and
        // meta.GUID below throws NullReferenceException.
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(CorePlugin), typeof(BepInPlugin));
        var info = new PluginInfo { Metadata = meta, Location = typeof(CorePlugin).Assembly.Location };
        Chainloader.PluginInfos[meta.GUID] = info;
        var go = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        info.Instance = go.AddComponent<CorePlugin>();
        Program.Say("loaded " + meta.GUID + " " + meta.Version + " from " + info.Location);
        return go;
    }
}

// The game's part: each game method that the plug-in patches runs once, in the game's order.
public static class Session
{
    /// <summary>
    /// These names drive both the prefabs World builds and the inventory SpawnPlayer fills; Hoe and
    /// Cultivator become tools, and the Knife and Sword prefixes pick the skill.
    /// </summary>
    public static readonly string[] ItemNames = { "AxeBerzerkr", "KnifeSkollAndHati", "AxeIron", "SwordIron", "Hoe", "Cultivator" };

    /// <summary>
    /// World must run before SpawnPlayer, which takes its items from the returned ObjectDB.
    /// </summary>
    public static void Run(bool networked)
    {
        Program.Say("splash: SceneLoader.Start, the game's font Norse loaded");
        ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>().name = "Norse";
        var splash = new GameObject("_GameMain", typeof(SceneLoader));
        Frames(1);
        Program.Say("splash object holds: " + string.Join(", ", Array.ConvertAll(splash.GetComponents<MonoBehaviour>(), c => c.GetType().Name)));
        Frames(150);
        UnityEngine.Object.Destroy(splash);

        Program.Say("main menu: FejdStartup.Start");
        var menu = new GameObject("Menu", typeof(FejdStartup));
        Frames(2);
        Program.Say("main menu: LoadMainScene");
        menu.GetComponent<FejdStartup>().OnWorldStart();
        Frames(2);
        UnityEngine.Object.Destroy(menu);

        ObjectDB odb = World();
        // With the six prefabs from World and, say, two VA_Pair_ items, this reports 8 items, 2 of
        // them pair carriers.
        int carriers = odb.m_items.FindAll(i => i.name.StartsWith("VA_Pair_")).Count;
        Program.Say("ObjectDB holds " + odb.m_items.Count + " items, " + carriers + " of them pair carriers; ZNetScene holds "
            + ZNetScene.instance.m_prefabs.Count + " prefabs, carriers registered: " + (ZNetScene.instance.GetPrefab("VA_Pair_Axes_Swords") != null));
        Program.Say("ZNet.Start as " + (ZNet.instance.IsServer() ? "host" : "client"));
        Frames(2);

        Program.Say("Hud.Awake, black screen until the local player is in");
        var hud = new GameObject("Hud", typeof(Hud), typeof(MessageHud));
        Frames(5);
        Player player = SpawnPlayer(odb, new Vector3(0f, 0f, 0f), true);
        Frames(90);

        Program.Say("InventoryGui.Awake, Show, Hide");
        var gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
        gui.Show(null);
        Frames(2);
        gui.Hide();

        Program.Say("creatures updated through MonoUpdatersExtra.UpdateAI");
        new GameObject("MonoUpdaters", typeof(MonoUpdaters));
        // Six Greylings, 30 m apart along x: i = 0 gives 10 m and i = 5 gives 160 m.
        for (int i = 0; i < 6; i++) SpawnCreature("Greyling", new Vector3(10f + i * 30f, 0f, 0f));
        Frames(120);
        if (networked)
        {
            Program.Say("waiting for the other side (20 s)");
            // 2000 frames of a fixed 0.01 s, each followed by a 10 ms sleep, take about 20 s of
            // wall time; the frame time stays 0.01 s even when the sleep overruns.
            for (int i = 0; i < 2000; i++) { EngineHost.RunFrame(0.01f); Thread.Sleep(10); }
            foreach (string guid in VgNet.Known.Keys) Program.Say("VgNet.Allowed(" + guid + ") = " + VgNet.Allowed(guid));
        }
        Frames(10);
        Program.Say("world save: " + ZDOMan.instance.Save().Count + " chunk files written");
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.RunFrame(); }

    // The world: ObjectDB and ZNetScene wake holding the item prefabs, ZNet with its ZDOMan.
    public static ObjectDB World()
    {
        Program.Say("world: ObjectDB.Awake, ZNetScene.Awake");
        // The flag is held until ObjectDB has woken, because new GameObject(name, types) wakes
        // each component at once, before SetParent moves it under the inactive _prefabs root.
        ZNetView.m_forceDisableInit = true;
        var prefabRoot = new GameObject("_prefabs");
        prefabRoot.SetActive(false);
        var items = new List<GameObject>();
        var hoeTable = new GameObject("_HoePieces", typeof(PieceTable)).GetComponent<PieceTable>();
        var cultTable = new GameObject("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        hoeTable.transform.SetParent(prefabRoot.transform, false);
        cultTable.transform.SetParent(prefabRoot.transform, false);
        foreach (string n in ItemNames)
        {
            var go = new GameObject(n, typeof(ZNetView), typeof(ItemDrop));
            go.transform.SetParent(prefabRoot.transform, false);
            var attach = new GameObject("attach", typeof(MeshRenderer));
            attach.transform.SetParent(go.transform, false);
            var sd = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            sd.m_name = "$item_" + n.ToLowerInvariant();
            bool tool = n == "Hoe" || n == "Cultivator";
            sd.m_itemType = tool ? ItemDrop.ItemData.ItemType.Tool : ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // Names starting with neither Knife nor Sword get Axes, Hoe and Cultivator included.
            sd.m_skillType = n.StartsWith("Knife") ? Skills.SkillType.Knives : n.StartsWith("Sword") ? Skills.SkillType.Swords : Skills.SkillType.Axes;
            sd.m_useDurability = true;
            sd.m_maxDurability = 200f;
            sd.m_durabilityPerLevel = 50f;
            sd.m_maxQuality = 4;
            sd.m_canBeReparied = true;
            if (tool) sd.m_buildPieces = n == "Hoe" ? hoeTable : cultTable;
            items.Add(go);
        }
        var dbGo = new GameObject("ObjectDB");
        // ObjectDB is added while its object is inactive, so Unity delays its Awake until
        // SetActive(true), by which time m_items holds the templates.
        dbGo.SetActive(false);
        ObjectDB odb = dbGo.AddComponent<ObjectDB>();
        odb.m_items.AddRange(items);
        dbGo.SetActive(true);
        ZNetView.m_forceDisableInit = false;

        var znet = new GameObject("ZNet");
        // ZNet and ZNetScene likewise wake only on SetActive(true), after m_prefabs has been
        // filled.
        znet.SetActive(false);
        znet.AddComponent<ZNet>();
        ZNetScene scene = znet.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        znet.SetActive(true);
        // the saved world's extra objects: <game folder>/world-objects.txt, one prefab name a line, each 600 m further east
        string objects = System.IO.Path.Combine(Paths.GameRootPath, "world-objects.txt");
        if (System.IO.File.Exists(objects))
        {
            string[] names = System.IO.File.ReadAllLines(objects);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                // Blank lines are skipped but still use up an index, so the third line (i = 2)
                // lands at x = 2200 and a blank line leaves a 600 m gap.
                if (name.Length > 0) ZDOMan.instance.CreateNewZDO(new Vector3(1000f + 600f * i, 0f, 0f), name.GetStableHashCode());
            }
            Program.Say("world loaded with " + ZDOMan.instance.NrOfObjects() + " saved objects from " + objects + " in " + ZDOMan.instance.Save().Count + " chunk files");
        }
        return odb;
    }

    public static Player SpawnPlayer(ObjectDB odb, Vector3 pos, bool local)
    {
        var go = new GameObject("Player");
        // The object stays inactive until the VisEquipment tree and its bone references are set,
        // so Player's Awake runs on the complete hierarchy.
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        var vis = new GameObject("Visual", typeof(VisEquipment)).GetComponent<VisEquipment>();
        vis.transform.SetParent(go.transform, false);
        var body = new GameObject("body", typeof(SkinnedMeshRenderer));
        body.transform.SetParent(vis.transform, false);
        vis.m_bodyModel = body.GetComponent<SkinnedMeshRenderer>();
        foreach (string bone in new[] { "RightHand_Attach", "LeftHand_Attach", "Head" })
        {
            var b = new GameObject(bone);
            b.transform.SetParent(body.transform, false);
        }
        vis.m_rightHand = body.transform.Find("RightHand_Attach");
        vis.m_leftHand = body.transform.Find("LeftHand_Attach");
        vis.m_helmet = body.transform.Find("Head");
        Player p = go.AddComponent<Player>();
        go.SetActive(true);
        // Only a local player gets one of each ItemNames item.
        if (local)
        {
            p.SetLocalPlayer();
            Program.Say("local player in, with " + ItemNames.Length + " items");
            foreach (string n in ItemNames) p.GetInventory().AddItem(odb.GetItemPrefab(n), 1);
        }
        return p;
    }

    public static MonsterAI SpawnCreature(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        // ZNetView, Character and MonsterAI are added while the object is inactive, so all three
        // wake together on SetActive(true), with the position already set.
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        go.AddComponent<Character>();
        MonsterAI ai = go.AddComponent<MonsterAI>();
        go.SetActive(true);
        return ai;
    }
}
