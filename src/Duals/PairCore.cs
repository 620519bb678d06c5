/*
 * Clones carrier item prefabs from two stock donors and registers them, then stores, reads,
 * repairs and splits the two halves packed into a carrier's custom data. Carriers are built when
 * the item database wakes or copies another. They are added to its item list and hash map, kept in
 * Built and mirrored into the network scene. Store writes each half as escaped key/value fields,
 * and Get rebuilds them into a PairInfo that is cached per item and checked against a signature of
 * those fields. Durability on the carrier follows the weaker half, and a rise over the saved sync
 * value refills both halves. Split swaps the carrier for its two rebuilt halves and moves the
 * carrier's enchant keys onto one of them.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Runtime.CompilerServices; using System.Text; using System.Text.RegularExpressions;
using BepInEx; using HarmonyLib; using UnityEngine;

namespace ValheimArmory.Duals
{
    // ========== PAIRS ==========
    // Two items paired into one inventory item. The paired item is a carrier prefab cloned from a stock axe or knife pair; the real halves ride
    // as per-instance custom data (prefab, quality, variant, durability, custom data, crafter) and are rebuilt on read. It splits through Split.
    //
    // Durability is shared: the carrier shows the lower of the two halves' percentages, and a rise above the synced value is a repair that
    // refills both halves to their max.
    //
    // Enchant data stays on the carrier; Split hands it to one half. A combo preset, resolved through PresetResolver, is stamped on the pair
    // when it is stored.
    [HarmonyPatch]
    internal static class PairCore
    {
        /// <summary>
        /// IsPairPrefab, and through it IsPair, recognizes a carrier only by this prefix on its
        /// prefab name.
        /// </summary>
        internal const string Prefix = "VA_Pair_";
        internal const string KeyP = "vga_combo_p", KeyS = "vga_combo_s", KeyPairLast = "vga_combo_pair_last";
        /// <summary>
        /// KVer is both the marker key, set to "1" by Store, and the stem of every half key: KVer +
        /// "R" or "L" + a suffix, for example "vga_pairR_q". KEnch set to "L" sends enchants to the
        /// left half on a split; any other value sends them to the right. KDSync holds the last
        /// synced durability, and KStyle holds the style name.
        /// </summary>
        internal const string KVer = "vga_pair", KEnch = "vga_pair_ench", KPreset = "vga_pair_preset", KDSync = "vga_pair_dsync", KStyle = "vga_pair_style";
        // (right prefab, left prefab) -> combo preset or null.
        internal static Func<string, string, string> PresetResolver;
        /// <summary>
        /// One weapon carrier is built per style per name, so 2 × 8 = 16. A skill outside this list
        /// maps to the Swords carrier.
        /// </summary>
        internal static readonly string[] SkillNames = new[] { "Swords", "Axes", "Clubs", "Knives", "Pickaxes", "Polearms", "Spears", "Unarmed" };
        /// <summary>
        /// Keyed by carrier id. A carrier is reused here instead of cloned again when the database
        /// runs Awake or CopyOtherDB once more, and RegisterScene publishes every entry.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab names whose build tables each get a field-tool carrier.
        /// </summary>
        internal static readonly string[] FieldToolIds = new[] { "Hoe", "Cultivator" };

        /// <summary>
        /// Example: Knives with Clubs gives "VA_Pair_Knives_Clubs". Axes with a skill not in
        /// SkillNames gives "VA_Pair_Axes_Swords". Every style but Knives takes the "Axes_" form.
        /// </summary>
        internal static string CarrierId(PairStyle style, Skills.SkillType skill)
        {
            string s = skill.ToString();
            if (Array.IndexOf(SkillNames, s) < 0) s = "Swords";
            return Prefix + (style == PairStyle.Knives ? "Knives_" : "Axes_") + s;
        }

        // ---- carrier prefabs ----

        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        internal static void ObjectDB_Awake(ObjectDB __instance) => BuildCarriers(__instance);

        /// <summary>
        /// Runs the same build after a database copy; ids already in the copied database are
        /// skipped.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        internal static void ObjectDB_Copy(ObjectDB __instance) => BuildCarriers(__instance);

        /// <summary>
        /// An inactive parent that survives scene loads, so cloned carriers stay inactive in the
        /// hierarchy and outside the live scene.
        /// </summary>
        internal static GameObject _holder;
        /// <summary>
        /// Counters that are only incremented in this class.
        /// </summary>
        internal static int CarriersBuilt, FxStripped;

        /// <summary>
        /// Needs both donors in the database; without them it returns and the next Awake or
        /// CopyOtherDB tries again. An exception is logged as a warning, and carriers added before
        /// it stay in place.
        /// </summary>
        internal static void BuildCarriers(ObjectDB odb)
        {
            if (odb?.m_items == null || odb.GetItemPrefab("AxeBerzerkr") == null || odb.GetItemPrefab("KnifeSkollAndHati") == null) return;
            try
            {
                // The private hash map is reached by reflection so lookups by hash find the
                // carriers; if it is null they are only added to the item list.
                var byHash = Traverse.Create(odb).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
                foreach (PairStyle style in new[] { PairStyle.Axes, PairStyle.Knives })
                    foreach (string sk in SkillNames)
                    {
                        // Enum.Parse throws if a name in SkillNames is not a SkillType member; the
                        // catch below then stops the remaining builds.
                        string id = CarrierId(style, (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), sk));
                        // Skips an id already present, as after CopyOtherDB from a database that
                        // already holds the carriers.
                        if (odb.GetItemPrefab(id) != null) continue;
                        GameObject pf;
                        // The null test also catches a cached Unity object that has since been
                        // destroyed.
                        if (!Built.TryGetValue(id, out pf) || pf == null)
                        {
                            pf = MakeCarrier(odb, style, sk, id);
                            if (pf == null) continue;
                            Built[id] = pf;
                            CarriersBuilt++;
                        }
                        odb.m_items.Add(pf);
                        if (byHash != null) byHash[VgUtil.StableHash(id)] = pf;
                    }
                // Field tool carriers: one per build table of the field tools, carrying that table.
                foreach (PieceTable pt in FieldTables(odb))
                {
                    // A table named "X(Clone)" yields the id "VA_Pair_Tool_X".
                    string id = ToolCarrierId(pt);
                    if (odb.GetItemPrefab(id) != null) continue;
                    GameObject pf;
                    if (!Built.TryGetValue(id, out pf) || pf == null)
                    {
                        // Tool carriers use the axe donor and the Swords skill, then take the
                        // field tool's table so that equipping one opens that build menu.
                        pf = MakeCarrier(odb, PairStyle.Axes, "Swords", id);
                        if (pf == null) continue;
                        var sd = pf.GetComponent<ItemDrop>().m_itemData.m_shared;
                        sd.m_buildPieces = pt;
                        sd.m_name = "Paired tools";
                        sd.m_description = "Two tools paired: the right tool's build menu, both tools in the hands. Split them in the Pairs tab of the inventory.";
                        Built[id] = pf;
                        CarriersBuilt++;
                    }
                    odb.m_items.Add(pf);
                    if (byHash != null) byHash[VgUtil.StableHash(id)] = pf;
                }
                // If the network scene already exists it gets the carriers now; otherwise
                // ZNetScene_Awake adds them later.
                if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
            }
            catch (Exception e) { CorePlugin.Log.LogWarning($"[pairs] carriers: {e.Message}"); }
        }

        // The build tables of the field tools (hoe, cultivator) that live in the item database right now.
        internal static List<PieceTable> FieldTables(ObjectDB odb)
        {
            // The Contains check merges tools that share one table, so shared tables produce one
            // carrier.
            var res = new List<PieceTable>();
            foreach (string id in FieldToolIds)
            {
                // Any missing link in the chain yields null, and that tool is skipped.
                PieceTable t = odb?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
                if (t != null && !res.Contains(t)) res.Add(t);
            }
            return res;
        }
        /// <summary>
        /// A null table gives "VA_Pair_Tool_none".
        /// </summary>
        internal static string ToolCarrierId(PieceTable t) => Prefix + "Tool_" + (t != null ? t.name.Replace("(Clone)", "").Trim() : "none");
        /// <summary>
        /// Rebuilds the table list on each call; false when the item has no build table or no
        /// database exists.
        /// </summary>
        internal static bool IsFieldTool(ItemDrop.ItemData it) { PieceTable t = it?.m_shared?.m_buildPieces; return t != null && ObjectDB.instance != null && FieldTables(ObjectDB.instance).Contains(t); }

        /// <summary>
        /// Detection rests only on the attack animation name.
        /// </summary>
        internal static bool IsScythe(ItemDrop.ItemData it) => it?.m_shared?.m_attack != null && it.m_shared.m_attack.m_attackAnimation == "scything";
        // True when both halves of a pair are scythes.
        internal static bool IsScythePair(ItemDrop.ItemData c) { if (!IsPair(c)) return false; var pi = Get(c); return pi?.RI != null && pi.LI != null && IsScythe(pi.RI) && IsScythe(pi.LI); }

        /// <summary>
        /// A right half that is a field tool chooses its table's tool carrier. Otherwise the right
        /// half's skill chooses the weapon carrier, and a null right half gives the Axes skill.
        /// </summary>
        internal static string CarrierFor(PairStyle style, ItemDrop.ItemData right)
        {
            if (right != null && IsFieldTool(right)) return ToolCarrierId(right.m_shared.m_buildPieces);
            return CarrierId(style, right != null ? right.m_shared.m_skillType : Skills.SkillType.Axes);
        }
        /// <summary>
        /// Returns null when the donor is missing. The clone's name is set to the id because
        /// IsPairPrefab and the hash maps key on that name.
        /// </summary>
        internal static GameObject MakeCarrier(ObjectDB odb, PairStyle st, string skill, string id)
        {
            GameObject donor = odb.GetItemPrefab(st == PairStyle.Knives ? "KnifeSkollAndHati" : "AxeBerzerkr");
            if (donor == null) return null;
            if (_holder == null) { _holder = new GameObject("VA_PairCarriers"); UnityEngine.Object.DontDestroyOnLoad(_holder); _holder.SetActive(false); }
            GameObject pf = UnityEngine.Object.Instantiate(donor, _holder.transform, false);
            pf.name = id;
            var sd = pf.GetComponent<ItemDrop>().m_itemData.m_shared;
            sd.m_name = "Paired weapons";
            sd.m_description = "Two weapons paired. Each hand strikes with its own weapon's full stats; a swing where both strike is two hits. Split them in the Pairs tab of the inventory.";
            sd.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), skill);
            sd.m_maxQuality = 1;
            // With max quality 1 and no per-level gain, durability percentages map onto a scale of
            // 100 in SyncDurability.
            sd.m_maxDurability = 100f;              // a fixed max
            sd.m_durabilityPerLevel = 0f;
            sd.m_useDurability = true;
            sd.m_canBeReparied = true;
            sd.m_movementModifier = -0.1f;
            sd.m_teleportable = true;
            sd.m_value = 0;
            // Hide the donor's models in the hands, the skin attach and on the back.
            foreach (Transform t in pf.GetComponentsInChildren<Transform>(true))
                if (t.name == "attach" || t.name == "attach_skin" || t.name == "attach_back")
                    foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Clears the donor's lights, particles, trails and equip effects from the clone.
            StripDonorFx(pf);
            // The drop prefab points at the carrier itself, so items made from it pass IsPair.
            pf.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = pf;
            return pf;
        }

        // The carrier borrows the donor's model and its FX: its lights and particles go, its trails are switched off.
        internal static void StripDonorFx(GameObject pf)
        {
            // DestroyImmediate is used because the clone is a template outside the running scene.
            foreach (Light l in pf.GetComponentsInChildren<Light>(true)) { UnityEngine.Object.DestroyImmediate(l); FxStripped++; }
            // Particle renderers are removed before their particle systems, because a renderer
            // depends on its system and Unity refuses to remove a component that another one still
            // needs.
            foreach (ParticleSystemRenderer r in pf.GetComponentsInChildren<ParticleSystemRenderer>(true)) { UnityEngine.Object.DestroyImmediate(r); FxStripped++; }
            foreach (ParticleSystem p in pf.GetComponentsInChildren<ParticleSystem>(true)) { UnityEngine.Object.DestroyImmediate(p); FxStripped++; }
            // Trails are disabled, not destroyed.
            foreach (TrailRenderer tr in pf.GetComponentsInChildren<TrailRenderer>(true)) tr.enabled = false;
            // Children named for equip, glow, light or flare effects are deactivated; the carrier's own gameObject is exempt.
            foreach (Transform t in pf.GetComponentsInChildren<Transform>(true))
                if (t != null && t != pf.transform && (t.name == "equiped" || t.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.name.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("flare", StringComparison.OrdinalIgnoreCase) >= 0))
                    t.gameObject.SetActive(false);
            // An empty list replaces the donor's equip effects.
            pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipEffect = new EffectList();
        }

        // ---- scene + state ----

        [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        internal static void ZNetScene_Awake(ZNetScene __instance) => RegisterScene(__instance);

        /// <summary>
        /// Adds each built carrier to the scene's prefab list, guarded by Contains against repeat
        /// calls, and to the named-prefab map by hash so networked spawns can resolve the carrier.
        /// </summary>
        internal static void RegisterScene(ZNetScene zs)
        {
            if (zs?.m_prefabs == null) return;
            var nm = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (GameObject pf in Built.Values)
            {
                if (pf == null) continue;
                if (!zs.m_prefabs.Contains(pf)) zs.m_prefabs.Add(pf);
                if (nm != null) nm[VgUtil.StableHash(pf.name)] = pf;
            }
        }

        /// <summary>
        /// A weak table keyed on the item object, so an entry goes away with its item. Get replaces
        /// the entry when the signature changes.
        /// </summary>
        internal static readonly ConditionalWeakTable<ItemDrop.ItemData, PairInfo> Cache = new ConditionalWeakTable<ItemDrop.ItemData, PairInfo>();

        internal static bool IsPairPrefab(string name) => name != null && name.StartsWith(Prefix, StringComparison.Ordinal);
        internal static bool IsPair(ItemDrop.ItemData it) => it?.m_dropPrefab != null && IsPairPrefab(it.m_dropPrefab.name);

        /// <summary>
        /// Knives is read from the prefab name. Swings comes only from the KStyle value "Swings",
        /// and everything else is Axes. Store writes KStyle through this method, so Swings must
        /// already be stored for it to persist.
        /// </summary>
        internal static PairStyle StyleOf(ItemDrop.ItemData it)
        {
            if (it?.m_dropPrefab == null) return PairStyle.Axes;
            if (it.m_dropPrefab.name.StartsWith(Prefix + "Knives_", StringComparison.Ordinal)) return PairStyle.Knives;   // the style IS the prefab id
            string s;
            return it.m_customData != null && it.m_customData.TryGetValue(KStyle, out s) && s == "Swings" ? PairStyle.Swings : PairStyle.Axes;
        }

        // ---- blob ----

        internal static string Esc(string s) => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D").Replace("|", "%7C");
        /// <summary>
        /// Esc turns '%' into "%25" first and Unesc turns "%25" back last, so literal escapes
        /// round-trip. Example: "50%;" becomes "50%25%3B" and returns unchanged.
        /// </summary>
        internal static string Unesc(string s) => (s ?? "").Replace("%7C", "|").Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");
        /// <summary>
        /// Null or empty input gives "". Example: {"x":"1;2"} becomes "x=1%3B2".
        /// </summary>
        internal static string EncCd(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var kv in d) { if (sb.Length > 0) sb.Append(';'); sb.Append(Esc(kv.Key)).Append('=').Append(Esc(kv.Value)); }
            return sb.ToString();
        }
        /// <summary>
        /// Splits each entry at its first '='. An entry with no '=' or an empty key is dropped, and
        /// a repeated key keeps the last value.
        /// </summary>
        internal static Dictionary<string, string> DecCd(string s)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string kv in s.Split(';'))
            {
                int i = kv.IndexOf('=');
                if (i > 0) d[Unesc(kv.Substring(0, i))] = Unesc(kv.Substring(i + 1));
            }
            return d;
        }
        internal static string G(Dictionary<string, string> d, string k) { string v; return d != null && d.TryGetValue(k, out v) ? v : null; }
        internal static int I(string s, int def = 0) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }
        internal static float Fl(string s, float def = 0f) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def; }
        internal static string S(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes six keys per half. The crafter field is "id|worldLevel|name", with the name
        /// escaped so its own '|' cannot break the three-way split in ReadHalf.
        /// </summary>
        internal static void WriteHalf(Dictionary<string, string> d, string h, Half x)
        {
            d[KVer + h] = x.Prefab;
            d[KVer + h + "_q"] = x.Q.ToString(CultureInfo.InvariantCulture);
            d[KVer + h + "_v"] = x.Var.ToString(CultureInfo.InvariantCulture);
            d[KVer + h + "_dur"] = S(x.Dur);
            d[KVer + h + "_cd"] = EncCd(x.Cd);
            d[KVer + h + "_cr"] = $"{x.CrId.ToString(CultureInfo.InvariantCulture)}|{x.WL.ToString(CultureInfo.InvariantCulture)}|{Esc(x.CrName)}";
        }
        /// <summary>
        /// A half without a prefab key reads as null. Quality is at least 1, and a missing variant
        /// or durability is 0.
        /// </summary>
        internal static Half ReadHalf(Dictionary<string, string> d, string h)
        {
            string p = G(d, KVer + h);
            if (string.IsNullOrEmpty(p)) return null;
            var x = new Half { Prefab = p, Q = Math.Max(1, I(G(d, KVer + h + "_q"), 1)), Var = I(G(d, KVer + h + "_v"), 0),
                Dur = Fl(G(d, KVer + h + "_dur"), 0f), Cd = DecCd(G(d, KVer + h + "_cd")) };
            string cr = G(d, KVer + h + "_cr");
            if (!string.IsNullOrEmpty(cr))
            {
                var a = cr.Split(new[] { '|' }, 3);
                long.TryParse(a[0], out x.CrId);
                if (a.Length > 1) x.WL = I(a[1], 0);
                if (a.Length > 2) x.CrName = Unesc(a[2]);
            }
            return x;
        }
        internal static string Sig(Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            foreach (string h in new[] { "R", "L" })
                foreach (string k in new[] { "", "_q", "_v", "_dur", "_cd", "_cr" })
                    sb.Append(G(d, KVer + h + k)).Append('\u0001');
            return sb.ToString();
        }

        /// <summary>
        /// Copies the custom data into a new dictionary and raises quality to at least 1; an item
        /// without a drop prefab gets "" as its prefab name.
        /// </summary>
        internal static Half FromItem(ItemDrop.ItemData it) => new Half
        {
            Prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "",
            Q = Math.Max(1, it.m_quality), Var = it.m_variant, Dur = it.m_durability, CrId = it.m_crafterID, CrName = it.m_crafterName ?? "", WL = it.m_worldLevel,
            Cd = it.m_customData != null ? new Dictionary<string, string>(it.m_customData) : new Dictionary<string, string>()
        };

        // Rebuilds a half as an item; stripEnchant drops its enchant keys.
        internal static ItemDrop.ItemData MakeItem(Half h, bool stripEnchant)
        {
            // Returns null when the prefab is not in the database; callers treat a null half as
            // "not loaded".
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(h.Prefab) : null;
            var def = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (def == null) return null;
            // Starts from the prefab's default item data, then overwrites the per-instance fields
            // from the half.
            ItemDrop.ItemData c = def.m_itemData.Clone();
            c.m_dropPrefab = pf; c.m_stack = 1;
            c.m_quality = h.Q; c.m_variant = h.Var; c.m_durability = h.Dur;
            c.m_crafterID = h.CrId; c.m_crafterName = h.CrName; c.m_worldLevel = h.WL;
            c.m_equipped = false;
            c.m_customData = new Dictionary<string, string>(h.Cd);
            // ToList takes a snapshot of the matching keys, because removing keys while
            // enumerating the dictionary would throw.
            if (stripEnchant)
                foreach (string k in c.m_customData.Keys.Where(IsEnchantKey).ToList()) c.m_customData.Remove(k);
            return c;
        }

        // Every read runs the repair check; the signature cache keeps repeated reads cheap.
        internal static PairInfo Get(ItemDrop.ItemData c)
        {
            // Returns null for a non-pair or an item with no custom data.
            if (!IsPair(c) || c.m_customData == null) return null;
            string sig = Sig(c.m_customData);
            PairInfo pi;
            // A cache hit needs the same signature, and the repair check still runs on it.
            if (Cache.TryGetValue(c, out pi) && pi.Sig == sig)
            {
                if (pi.RI != null && pi.LI != null) RepairCheck(c, pi);
                return pi;
            }
            // Removed first because ConditionalWeakTable.Add throws on a key that is already
            // present.
            Cache.Remove(c);
            Half r = ReadHalf(c.m_customData, "R"), l = ReadHalf(c.m_customData, "L");
            // A pair missing either half returns null and is not cached.
            if (r == null || l == null) return null;
            pi = new PairInfo { R = r, L = l, Sig = sig, RI = MakeItem(r, true), LI = MakeItem(l, true) };
            pi.Preset = G(c.m_customData, KPreset);   // the stamped combo preset, if the pair was made as one
            Cache.Add(c, pi);
            if (pi.RI != null && pi.LI != null) RepairCheck(c, pi);
            return pi;
        }

        /// <summary>
        /// Does not write the sync key. The next Get finds none, reads it as -1 and sets the
        /// carrier's durability from the halves.
        /// </summary>
        internal static void Store(ItemDrop.ItemData c, Half r, Half l)
        {
            if (c.m_customData == null) c.m_customData = new Dictionary<string, string>();
            c.m_customData[KVer] = "1";
            WriteHalf(c.m_customData, "R", r); WriteHalf(c.m_customData, "L", l);
            // The combo preset is resolved once and stamped on the pair, so later reads use the per-instance data.
            string preset = PresetResolver != null ? PresetResolver(r.Prefab, l.Prefab) : null;
            if (preset != null) c.m_customData[KPreset] = preset; else c.m_customData.Remove(KPreset);
            // Example: halves named Axe and Knife give "Axe and Knife".
            c.m_customData["rpg_name"] = NameOf(r) + " and " + NameOf(l);
            c.m_customData[KStyle] = StyleOf(c).ToString();
        }

        /// <summary>
        /// Takes the half's own "rpg_name" first, then the localized shared name of its prefab,
        /// then the raw prefab name.
        /// </summary>
        internal static string NameOf(Half h)
        {
            string o = G(h.Cd, "rpg_name");
            if (!string.IsNullOrEmpty(o)) return o;
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(h.Prefab) : null;
            var n = pf != null ? pf.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : h.Prefab;
            return Localization.instance?.Localize(n ?? h.Prefab) ?? n ?? h.Prefab;
        }

        // Enchant data lives in per-instance keys; the carried halves are built without it and the carrier keeps it.
        internal static bool IsEnchantKey(string k) => k != null && (k.IndexOf("epicloot", StringComparison.OrdinalIgnoreCase) >= 0 || k.StartsWith("randyknapp", StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// A filtered copy of the enchant keys; empty for null input.
        /// </summary>
        internal static Dictionary<string, string> Enchant(Dictionary<string, string> d) => d != null ? d.Where(kv => IsEnchantKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<string, string>();

        // The durability rule: the pair shows the LOWER of the two halves' percentages, and the synced value is saved for the repair check.
        internal static void SyncDurability(ItemDrop.ItemData c, PairInfo pi)
        {
            if (pi?.RI == null || pi.LI == null) return;
            // The max is floored at 1 to avoid dividing by zero. A half that does not use
            // durability counts as 100%.
            float pr = pi.RI.m_shared.m_useDurability ? Mathf.Clamp01(pi.R.Dur / Mathf.Max(1f, pi.RI.GetMaxDurability())) : 1f;
            float pl = pi.LI.m_shared.m_useDurability ? Mathf.Clamp01(pi.L.Dur / Mathf.Max(1f, pi.LI.GetMaxDurability())) : 1f;
            // Example: right 150/300 gives 0.5 and left 80/100 gives 0.8, so the carrier gets 0.5
            // × 100 = 50 and the saved sync value is "50".
            c.m_durability = Mathf.Min(pr, pl) * c.GetMaxDurability();
            c.m_customData[KDSync] = S(c.m_durability);
        }

        // The repair rule: a durability rise above the synced value is a repair, and a repair refills both halves to their max.
        internal static int Repairs;
        /// <summary>
        /// Only a rise counts as a repair; a drop from wear leaves the stored halves untouched. The
        /// 0.5 margin absorbs rounding from the three-decimal sync string.
        /// </summary>
        internal static void RepairCheck(ItemDrop.ItemData c, PairInfo pi)
        {
            float sync = Fl(G(c.m_customData, KDSync), -1f);
            // With no saved sync value there is nothing to compare against, so the method only
            // syncs.
            if (sync < 0f) { SyncDurability(c, pi); return; }
            // Example: sync 50 and current 100 sets both halves to their max, rewrites them and
            // resyncs the carrier to 100.
            if (c.m_durability > sync + 0.5f)
            {
                pi.R.Dur = pi.RI.GetMaxDurability();
                pi.L.Dur = pi.LI.GetMaxDurability();
                pi.RI.m_durability = pi.R.Dur;
                pi.LI.m_durability = pi.L.Dur;
                WriteHalf(c.m_customData, "R", pi.R);
                WriteHalf(c.m_customData, "L", pi.L);
                // The signature is refreshed so the cached entry stays valid after the halves are
                // rewritten.
                pi.Sig = Sig(c.m_customData);
                SyncDurability(c, pi);
                Repairs++;
            }
        }
        internal static int RepairPasses;

        // After each repair, every pair in the inventory is re-read so a repaired carrier refills its halves.
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem"), HarmonyPostfix]
        internal static void RepairOneItem_Post()
        {
            // Calling Get on each pair runs RepairCheck, which notices the raised durability.
            try
            {
                var inv = Player.m_localPlayer?.GetInventory();
                if (inv == null) return;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (IsPair(it)) Get(it);
                RepairPasses++;
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[pairs] repair pass: " + e.Message); }
        }

        // A pair is repairable when the half with the higher crafting requirement is (either half when they tie); the stock check runs on each
        // half with this patch kept out of the way.
        private static bool _inPairRepair;
        /// <summary>
        /// The stock CanRepair is bound lazily. Calling it re-enters this patch, and _inPairRepair
        /// makes that nested call return early.
        /// </summary>
        private static Func<InventoryGui, ItemDrop.ItemData, bool> _canRepair;
        // Crafting station ranks by prefab name: an unknown station ranks 2, a recipe without a station 1, an item without a recipe 0.
        private static readonly Dictionary<string, int> StationRank = new Dictionary<string, int>(StringComparer.Ordinal)
        { { "piece_workbench", 1 }, { "forge", 2 }, { "piece_stonecutter", 2 }, { "piece_cauldron", 2 }, { "piece_artisanstation", 3 }, { "blackforge", 4 }, { "piece_magetable", 4 } };
        /// <summary>
        /// Prefers the crafting station and falls back to the repair station, with "(Clone)"
        /// stripped from the name. Example: a recipe at "forge" ranks 2.
        /// </summary>
        private static int StationOf(ItemDrop.ItemData it, out int minLevel)
        {
            minLevel = 0;
            Recipe r = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(it) : null;
            if (r == null) return 0;
            minLevel = r.m_minStationLevel;
            CraftingStation st = r.m_craftingStation != null ? r.m_craftingStation : r.m_repairStation;
            if (st == null) return 1;
            int rank;
            return StationRank.TryGetValue(st.name.Replace("(Clone)", "").Trim(), out rank) ? rank : 2;
        }
        // Compares the halves' crafting requirement: the material tier registered through VgHooks first, then the station rank, then the
        // minimum station level. -1 when the right half's is not higher, 1 when it is, 0 on a tie.
        internal static int CompareRequirement(ItemDrop.ItemData r, ItemDrop.ItemData l)
        {
            // The tier step applies only when both tiers are non-negative and different; a
            // throwing hook leaves -1, and the station checks run instead.
            if (VgHooks.MaterialTier != null && r.m_dropPrefab != null && l.m_dropPrefab != null)
            {
                int tr = -1, tl = -1;
                try { tr = VgHooks.MaterialTier(r.m_dropPrefab.name); tl = VgHooks.MaterialTier(l.m_dropPrefab.name); } catch { }
                if (tr >= 0 && tl >= 0 && tr != tl) return tr <= tl ? -1 : 1;
            }
            int rankR = StationOf(r, out int levelR), rankL = StationOf(l, out int levelL);
            // Example: workbench (1) against forge (2) gives -1, so the left half decides.
            if (rankR != rankL) return rankR <= rankL ? -1 : 1;
            return levelR != levelL ? (levelR <= levelL ? -1 : 1) : 0;
        }
        /// <summary>
        /// Runs last so this result overrides earlier postfixes for pairs.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "CanRepair"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        internal static void CanRepair_Pair(InventoryGui __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (_inPairRepair || !IsPair(item)) return;
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                PairInfo pi = Get(item);
                if (pi?.RI == null || pi.LI == null) { __result = false; return; }    // a half's prefab is not loaded: no repairs until it is back
                // The no-cost cheat allows the repair without asking about either half.
                if (p.NoCostCheat()) { __result = true; return; }
                if (_canRepair == null) _canRepair = AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(InventoryGui), "CanRepair"), null, true);
                // Set before the nested stock calls so they pass through the early return above
                // without being changed.
                _inPairRepair = true;
                bool r, l;
                try { r = _canRepair(__instance, pi.RI); l = _canRepair(__instance, pi.LI); }
                finally { _inPairRepair = false; }
                int cmp = CompareRequirement(pi.RI, pi.LI);
                // Example: a right half that needs the forge against a left half that needs the
                // workbench gives cmp 1, so the right half's result is used; a tie allows the
                // repair if either half can be repaired.
                __result = cmp > 0 ? r : cmp < 0 ? l : r || l;
            }
            catch (Exception e) { _inPairRepair = false; CorePlugin.Log?.LogWarning("[pairs] can-repair: " + e.Message); }
        }

        // ---- split ----

        internal static ItemDrop.ItemData NewCarrier(string id)
        {
            // Returns a fresh carrier with quality 1 and empty custom data, ready for Store; null
            // when the id is not in the database.
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            if (pf == null) return null;
            var c = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            c.m_dropPrefab = pf; c.m_stack = 1; c.m_quality = 1; c.m_variant = 0; c.m_customData = new Dictionary<string, string>(); c.m_equipped = false;
            return c;
        }

        /// <summary>
        /// Checks run in order, and each failure returns false with a message. The carrier must be
        /// in the inventory, both halves must be loaded, and one empty slot is needed because
        /// removing the carrier frees one slot and the halves need two.
        /// </summary>
        internal static bool Split(Player p, ItemDrop.ItemData c, out string msg)
        {
            msg = null;
            Inventory inv = p?.GetInventory();
            PairInfo pi = Get(c);
            if (inv == null || pi == null || !inv.ContainsItem(c)) { msg = "Drop a pair on the slot."; return false; }
            if (pi.RI == null || pi.LI == null) { msg = "A weapon of this pair comes from a mod that is not loaded; the pair stays together until it is back."; return false; }
            if (inv.GetEmptySlots() < 1) { msg = "Make one free slot first."; return false; }
            // The carrier is unequipped before it is removed.
            if (c.m_equipped) p.UnequipItem(c, false);
            // The halves are rebuilt with their own enchant keys kept; the carrier's enchant, if
            // any, replaces them on the chosen half.
            ItemDrop.ItemData r = MakeItem(pi.R, false), l = MakeItem(pi.L, false);
            var cd = Enchant(c.m_customData);
            string enchHalf = G(c.m_customData, KEnch);
            if (cd.Count > 0)
            {
                ItemDrop.ItemData keeper = enchHalf == "L" ? l : r;
                foreach (string k in keeper.m_customData.Keys.Where(IsEnchantKey).ToList()) keeper.m_customData.Remove(k);
                foreach (var kv in cd) keeper.m_customData[kv.Key] = kv.Value;
            }
            // Both halves record the partner and these values only when at least one of them is
            // non-empty.
            string ph = G(c.m_customData, KeyP) ?? "", ps = G(c.m_customData, KeyS) ?? "";
            if (ph.Length + ps.Length > 0)
            {
                r.m_customData[KeyPairLast] = pi.L.Prefab + "\u0002" + ph + "\u0002" + ps;
                l.m_customData[KeyPairLast] = pi.R.Prefab + "\u0002" + ph + "\u0002" + ps;
            }
            // The slot is read before removal. The right half returns to the carrier's slot or
            // falls back to any slot, and the left half goes to any slot or is dropped just in
            // front of the player.
            Vector2i pos = c.m_gridPos;
            inv.RemoveItem(c);
            if (!inv.AddItem(r, pos)) inv.AddItem(r);
            if (!inv.AddItem(l))
                ItemDrop.DropItem(l, 1, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            Splits++;
            msg = "Split: " + NameOf(pi.R) + " and " + NameOf(pi.L) + ".";
            return true;
        }

        /// <summary>
        /// Only incremented by successful splits.
        /// </summary>
        internal static int Splits;
    }
}
