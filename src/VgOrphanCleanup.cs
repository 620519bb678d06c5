/*
 * On a server, once ZNet has started, Run scans every ZDO held by ZDOMan and destroys those whose
 * prefab hash matches a name in OrphanList.Names, unless the scene still has that prefab, then
 * logs how many of each name it removed. The sectors of destroyed objects go into a shared static
 * set. A postfix on GetSaveClonePerChunk reads that set. For each matching chunk that the save
 * mapping records as holding ZDOs but the game did not emit, it appends an empty entry and raises
 * the save counters. Run must fill the set before the save clone is taken, or no empty entries are
 * added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory
{
    /// <summary>
    /// Server side only: on world load, destroy saved objects whose prefab belongs to a mod
    /// removed from the Renvitro server set (Path of Valheiman, Therzie Warfare + Armory).
    /// Only the exact removed-mod prefab names from OrphanList are eligible; installed
    /// prefabs always win, and a failure on one ZDO never aborts the rest.
    /// </summary>
    [HarmonyPatch]
    internal static class VgOrphanCleanup
    {
        /// <summary>
        /// Null until Bind runs; ZNetStart treats a null entry the same as a disabled one.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Holds the sector indices of ZDOs that Run destroyed without an exception; SaveClonePost
        /// does nothing while the set is empty.
        /// </summary>
        private static readonly HashSet<uint> TouchedSectors = new HashSet<uint>();

        /// <summary>
        /// These reflection accessors are resolved once, when the class is initialized;
        /// HandleDestroyed is null if the method lookup fails, and Run checks for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        private static readonly System.Reflection.MethodInfo HandleDestroyed =
            AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO", new[] { typeof(ZDOID) });
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> Sectors =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        private static readonly AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> Mapping =
            AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Cleanup", "RemoveOrphansFromRemovedMods", true,
                "Server / solo host: on world load, delete saved objects of mods removed from " +
                "the Renvitro server set (Path of Valheiman, Therzie Warfare + Armory) from the " +
                "world. Only their exact prefab names; skipped for any prefab that is installed " +
                "again. Stops the client 'Missing prefab hash' log spam.");
        }

        /// <summary>
        /// Stays -1 until a Run finishes; after that it holds the count from the latest Run.
        /// </summary>
        internal static int LastRemoved = -1;
        private static Dictionary<int, string> _byHash;

        /// <summary>
        /// Builds the map from stable hash to listed name on the first call and caches it. If two
        /// names share a hash, the first name listed keeps the entry.
        /// </summary>
        private static Dictionary<int, string> ByHash()
        {
            if (_byHash != null) return _byHash;
            _byHash = new Dictionary<int, string>();
            foreach (string name in OrphanList.Names)
            {
                int hash = name.GetStableHashCode();
                if (!_byHash.ContainsKey(hash)) _byHash[hash] = name;
            }
            return _byHash;
        }

        // After world load, before the first save.
        [HarmonyPatch(typeof(ZNet), "Start"), HarmonyPostfix]
        private static void ZNetStart(ZNet __instance)
        {
            try
            {
                // A config that is not yet bound counts as off, and clients or missing managers
                // skip the run. Any exception is logged, so it never breaks startup.
                if (Enabled == null || !Enabled.Value) return;
                if (__instance == null || !__instance.IsServer()) return;
                if (ZDOMan.instance == null || ZNetScene.instance == null) return;
                Run();
            }
            catch (Exception e)
            {
                CorePlugin.Log?.LogError("[cleanup] orphan cleanup failed: " + e);
            }
        }

        internal static int Run()
        {
            var sw = Stopwatch.StartNew();
            var byHash = ByHash();
            ZNetScene scene = ZNetScene.instance;

            // A listed hash that the scene knows counts as reinstalled and is excluded, so an
            // installed prefab is never removed.
            var installed = new HashSet<int>();
            foreach (int hash in byHash.Keys)
                if (scene.HasPrefab(hash)) installed.Add(hash);

            var objectsById = ObjectsById.Invoke(ZDOMan.instance);
            // Candidates are collected first and destroyed only after the scan ends, so the
            // destroy calls never run while the dictionary is being enumerated.
            var doomed = new List<ZDO>();
            foreach (ZDO zdo in objectsById.Values)
            {
                int prefab = zdo.GetPrefab();
                if (byHash.ContainsKey(prefab) && !installed.Contains(prefab)) doomed.Add(zdo);
            }

            var counts = new Dictionary<string, int>();
            long sessionId = ZDOMan.GetSessionID();
            int removed = 0;
            foreach (ZDO zdo in doomed)
            {
                // Name, sector and id are read before the ZDO is destroyed, so they are still
                // available for the log and the sector record afterwards.
                string name = byHash[zdo.GetPrefab()];
                uint sector = zdo.GetSectorIndex().Sector;
                ZDOID uid = zdo.m_uid;
                try
                {
                    // Preferred: the private HandleDestroyedZDO(ZDOID) hook. If it is not
                    // found, take ownership of the ZDO and destroy it directly.
                    if (HandleDestroyed != null)
                    {
                        HandleDestroyed.Invoke(ZDOMan.instance, new object[] { uid });
                    }
                    else
                    {
                        // Fallback path: this session's id is made the owner before DestroyZDO is
                        // called.
                        zdo.SetOwner(sessionId);
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
                catch (Exception e)
                {
                    CorePlugin.Log?.LogWarning("[cleanup] could not remove " + name + " " + uid + ": " + e.Message);
                    // A ZDO that fails is logged and skipped: its sector is not recorded and it is
                    // not counted.
                    continue;
                }
                // Only sector values below 262144 are recorded for the save pass.
                if (sector < 262144u) TouchedSectors.Add(sector);
                // The counts are tallied per listed name; for example, three removed objects of
                // one name give that name a value of 3.
                counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;
                removed++;
            }
            LastRemoved = removed;
            string breakdown = counts.Count == 0
                ? "none found"
                : string.Join(", ", counts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " " + kv.Value).ToArray());
            // The scanned total is the dictionary's current count plus removed, for example 1000 +
            // 12 reports 1012. The breakdown lists the most frequent names first.
            CorePlugin.Log?.LogInfo(string.Format("[cleanup] removed {0} orphan objects of removed mods ({1}); {2} listed prefabs are installed and kept; scanned {3} ZDOs in {4} ms",
                removed, breakdown, installed.Count, objectsById.Count + removed, sw.ElapsedMilliseconds));
            return removed;
        }

        // The game produces no save entry for a chunk that no longer holds persistent ZDOs,
        // so a chunk file emptied by the cleanup would keep the removed objects. For chunks
        // of touched sectors that are on disk but now empty, add an empty entry so the file
        // is written empty; chunks that still hold ZDOs are left untouched.
        [HarmonyPatch(typeof(ZDOMan), "GetSaveClonePerChunk"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void SaveClonePost(ZDOMan __instance,
            List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> __result)
        {
            // Low priority makes this postfix run after higher-priority postfixes, so their
            // entries in __result are already present.
            if (TouchedSectors.Count == 0 || __result == null) return;
            try
            {
                var mapping = Mapping.Invoke(__instance);
                if (mapping == null) return;
                var sectors = Sectors.Invoke(__instance);
                var portalHashes = Game.instance != null ? Game.instance.PortalPrefabHash : null;
                // Chunks the game already emits are left out, so their real contents are never
                // replaced by an empty list.
                var produced = new HashSet<ZoneSystem.ChunkIndex>(__result.Select(t => t.Item1));

                var affected = new HashSet<ZoneSystem.ChunkIndex>();
                foreach (uint sector in TouchedSectors)
                {
                    // Each touched sector is turned into a chunk index at every size from 0 to 3,
                    // because its objects could sit in a chunk file of any of those sizes.
                    var zone = ZoneSystem.GetZonesChunk(new ZoneSystem.SectorIndex(sector));
                    for (byte size = 0; size <= 3; size++) // every chunk size the save can hold
                        affected.Add(ZoneSystem.ChunkIndexFromIndexAndSize(zone, size));
                }

                int added = 0;
                foreach (ZoneSystem.ChunkIndex ci in affected)
                {
                    if (produced.Contains(ci)) continue; // the game serializes this chunk itself
                    var info = mapping.Get(ci);
                    // A chunk with no mapping record, or one recorded with no ZDOs, has nothing on
                    // disk to clear.
                    if (info == null || info.m_numZDOs <= 0) continue; // physically nothing to delete
                    // Any persistent ZDO other than a portal left in the chunk's area?
                    var start = ZoneSystem.GetZoneFromChunk(ci);
                    int startX = start.Item1;
                    int startZ = start.Item2;
                    // A chunk of size s spans 8 << s cells per side, so size 0 covers 8 by 8 and
                    // size 3 covers 64 by 64. Both loops stop at the first persistent ZDO that is
                    // not a portal.
                    int span = 8 << ci.m_chunkSize;
                    int persistent = 0;
                    for (int y = startZ; y < startZ + span && persistent == 0; y++)
                    for (int x = startX; x < startX + span && persistent == 0; x++)
                    {
                        uint sector = ZoneSystem.SectorToIndex(x, y).Sector;
                        // A sector index outside the array is treated as holding nothing.
                        var list = sector >= (uint)sectors.Length ? null : sectors[sector];
                        if (list == null) continue;
                        foreach (ZDO zdo in list)
                        {
                            if (!zdo.Persistent) continue;
                            // Portals are ignored, so a chunk that holds only portals still counts
                            // as emptied.
                            if (portalHashes != null && portalHashes.Contains(zdo.GetPrefab())) continue;
                            persistent++;
                            break;
                        }
                    }
                    if (persistent > 0) continue; // still occupied: untouched
                    __result.Add(new Tuple<ZoneSystem.ChunkIndex, List<ZDO>>(ci, new List<ZDO>()));
                    added++;
                }
                if (added > 0)
                {
                    // m_numFiles and m_dirtyFiles on the private save data each grow by the number
                    // of entries added, keeping them in step with the new items in __result. If
                    // the save data is null, both stay unchanged.
                    object saveData = Traverse.Create(__instance).Field("m_saveData").GetValue();
                    if (saveData != null)
                    {
                        var t = Traverse.Create(saveData);
                        t.Field("m_numFiles").SetValue(t.Field("m_numFiles").GetValue<int>() + added);
                        t.Field("m_dirtyFiles").SetValue(t.Field("m_dirtyFiles").GetValue<int>() + added);
                    }
                    CorePlugin.Log?.LogInfo(string.Format("[cleanup] save: {0} chunk file(s) emptied by the orphan cleanup written empty", added));
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so the save itself still runs; any entries
                // appended before the failure remain in __result.
                CorePlugin.Log?.LogError("[cleanup] save postfix failed: " + e);
            }
        }
    }
}
