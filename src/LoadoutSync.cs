/*
 * Shares the local player's stowed-item specs and rebuilds other players' from theirs, with Tick
 * limiting the work to once per 0.3 s of game time. Publish gathers every provider in
 * VgAttach.SpecSources into one string of pipe-separated, comma-delimited records. It writes that
 * string to the local player's ZDO under a fixed hashed key, but only when the string changed and
 * this client owns the object. RenderRemotes reads each other player's string, picks a distance
 * band, and respawns that player's models only when band or string differs from the last
 * signature. Players no longer present are cleaned up, and a disabled Tick destroys every spawned
 * model.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory
{
    // Multiplayer LOD for stowed items: every peer publishes their OWN attachment specs as
    // a ZDO string; every viewer re-materialises remote peers' attachments locally by
    // distance band. No network messages of its own.
    //   d <= FullDist → weapons + decorations
    //   d <= FarDist  → weapons only
    //   else          → nothing
    // One-way (viewers must have the mod; the server doesn't).
    internal static class LoadoutSync
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<float> FullDist;
        public static ConfigEntry<float> FarDist;
        /// <summary>
        /// Hashed once with the game's stable hash, so every client derives the same integer key
        /// for writing and reading.
        /// </summary>
        private static readonly int ZKey = "RPG_bodyAtt".GetStableHashCode();
        /// <summary>
        /// Last string written to the ZDO; Publish compares against it to skip redundant writes.
        /// </summary>
        private static string _lastPublished = "";
        /// <summary>
        /// Time.time after which the next Tick may do work.
        /// </summary>
        private static float _next;
        // player → rendered set (models attached to the remote player's own VisEquipment)
        private sealed class Remote { public readonly List<GameObject> models = new(); public string sig = ""; }
        /// <summary>
        /// Keyed by Player component; entries for players missing from GetAllPlayers are removed at
        /// the end of each RenderRemotes pass.
        /// </summary>
        private static readonly Dictionary<Player, Remote> _remotes = new();

        public static void Init(ConfigFile cfg)
        {
            Enable    = VgConfig.Bind(cfg, "Loadout", "MultiplayerSync", true,
                "Show your stowed weapons + item decorations to OTHER players (and see theirs). ALL viewers must have this mod; the server does not. Off = local-only (only you see your own).",
                VgConfig.ArmoryCfg);
            FullDist  = VgConfig.Bind(cfg, "Loadout", "SyncFullDistance", 24f,
                "Within this many metres a remote player's FULL set (weapons + decorations) renders.",
                VgConfig.ArmoryCfg);
            FarDist   = VgConfig.Bind(cfg, "Loadout", "SyncWeaponDistance", 48f,
                "Between FullDistance and this, only the larger stowed WEAPONS render on remote players (decorations are culled for performance). Beyond this nothing renders. (LOD bands.)",
                VgConfig.ArmoryCfg);
        }

        public static void Tick()
        {
            Player lp = Player.m_localPlayer;
            // Checked before the throttle, so turning sync off clears remote models on the very
            // next call; with nothing tracked ClearRemotes only resets the published string, so
            // repeated disabled ticks are cheap.
            if (Enable == null || !Enable.Value || lp == null || !CorePlugin.Active)
            {
                ClearRemotes();
                return;
            }
            if (Time.time < _next) return;                      // ~0.3 s is plenty for stow state
            _next = Time.time + 0.3f;
            try
            {
                Publish(lp);
                RenderRemotes(lp);
            }
            catch (System.Exception e) { CorePlugin.Log?.LogWarning("[Sync] tick failed: " + e.Message); }
        }

        private static void Publish(Player lp)
        {
            var sb = new StringBuilder();
            foreach (var src in VgAttach.SpecSources)
            {
                // A throwing provider is skipped so the others' specs are still published.
                try { AppendSpecs(sb, src()); } catch { }
            }
            string s = sb.ToString();
            if (s == _lastPublished) return;                    // same stowed set → no ZDO write
            ZNetView zv = lp.GetComponent<ZNetView>();
            ZDO z = zv != null ? zv.GetZDO() : null;
            // _lastPublished is only updated after a successful write, so a skipped write is
            // retried on the next tick.
            if (z == null || !z.IsOwner()) return;              // only the owner writes
            z.Set(ZKey, s);
            _lastPublished = s;
        }

        private static void AppendSpecs(StringBuilder sb, List<AttachSpec> specs)
        {
            if (specs == null) return;
            foreach (var a in specs)
            {
                // Specs without a prefab name are dropped, since no viewer could spawn them.
                if (string.IsNullOrEmpty(a.prefab)) continue;
                if (sb.Length > 0) sb.Append('|');
                // Record layout, 11 fields: kind, prefab, variant, bone, pos x y z, rot x y z,
                // scale; e.g. "L,Axe,0,(back),0,0.1,0,0,90,0,1", with records joined by '|'.
                sb.Append(a.kind).Append(',').Append(a.prefab).Append(',').Append(a.variant).Append(',')
                  .Append(a.bone).Append(',')
                  .Append(F(a.pos.x)).Append(',').Append(F(a.pos.y)).Append(',').Append(F(a.pos.z)).Append(',')
                  .Append(F(a.rot.x)).Append(',').Append(F(a.rot.y)).Append(',').Append(F(a.rot.z)).Append(',')
                  .Append(F(a.scale));
            }
        }

        private static void RenderRemotes(Player lp)
        {
            List<Player> all = Player.GetAllPlayers();
            var seen = new HashSet<Player>();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p == lp) continue;
                seen.Add(p);
                ZNetView zv = p.GetComponent<ZNetView>();
                ZDO z = zv != null ? zv.GetZDO() : null;
                // A player without a ZDO or without the key reads as "", which renders nothing for
                // them.
                string spec = z != null ? z.GetString(ZKey, "") : "";
                int band = Band(lp, p);
                // signature = band + spec string → re-materialise body models only when it changes
                string sig = band + "#" + spec;
                if (!_remotes.TryGetValue(p, out Remote r)) r = _remotes[p] = new Remote();
                if (r.sig != sig)
                {
                    r.sig = sig;
                    Destroy(r);                                          // models each blink in once per change
                    // The signature is already stored, so band 0, an empty spec or a missing
                    // VisEquipment leaves the player bare until band or spec changes again.
                    if (band != 0 && !string.IsNullOrEmpty(spec))
                    {
                        VisEquipment ve = p.GetComponentInChildren<VisEquipment>();
                        if (ve != null)
                        {
                            foreach (AttachSpec a in ParseSpecs(spec))
                            {
                                // 'L' is the only kind kept in band 1; every other kind counts as
                                // decoration and is culled.
                                if (band == 1 && a.kind != 'L') continue;        // weapons-only band
                                GameObject go = VgAttach.SpawnAttached(ve, a.prefab, a.variant, a.bone, a.pos, a.rot, a.scale);
                                if (go != null) r.models.Add(go);
                            }
                        }
                    }
                }
            }
            // drop state for players who left
            if (_remotes.Count > 0)
            {
                List<Player> gone = null;
                // Departed players are collected first and removed afterwards, because removing
                // from a Dictionary while enumerating it throws.
                foreach (KeyValuePair<Player, Remote> kv in _remotes)
                    if (!seen.Contains(kv.Key)) (gone ??= new List<Player>()).Add(kv.Key);
                if (gone != null) foreach (Player g in gone) { Destroy(_remotes[g]); _remotes.Remove(g); }
            }
        }

        private static int Band(Player lp, Player p)
        {
            float d = Vector3.Distance(lp.transform.position, p.transform.position);
            // Inclusive bounds checked in order; with defaults 24 and 48, 10 m gives 2, 30 m gives
            // 1 and 60 m gives 0, and a FarDist below FullDist leaves band 1 unreachable.
            if (d <= (FullDist != null ? FullDist.Value : 24f)) return 2;
            if (d <= (FarDist != null ? FarDist.Value : 48f)) return 1;
            return 0;
        }

        private static IEnumerable<AttachSpec> ParseSpecs(string blob)
        {
            foreach (string rec in blob.Split('|'))
            {
                // Empty records and records with fewer than 11 fields are skipped; fields beyond
                // the eleventh are ignored.
                if (rec.Length == 0) continue;
                string[] f = rec.Split(',');
                if (f.Length < 11) continue;
                yield return new AttachSpec
                {
                    kind = f[0].Length > 0 ? f[0][0] : 'L', prefab = f[1], variant = PI(f[2]), bone = f[3],
                    pos = new Vector3(PF(f[4]), PF(f[5]), PF(f[6])),
                    rot = new Vector3(PF(f[7]), PF(f[8]), PF(f[9])),
                    scale = PF(f[10])
                };
            }
        }

        private static void Destroy(Remote r)
        {
            // The null check skips models Unity has already destroyed, e.g. together with the
            // remote player's hierarchy.
            for (int i = 0; i < r.models.Count; i++)
                if (r.models[i] != null) Object.Destroy(r.models[i]);
            r.models.Clear();
        }

        private static void ClearRemotes()
        {
            // With no remotes tracked the loop and Clear do nothing, and only the published-string
            // memory is reset.
            foreach (KeyValuePair<Player, Remote> kv in _remotes) Destroy(kv.Value);
            _remotes.Clear();
            _lastPublished = "\0";                                   // force republish when re-enabled
        }

        // serialisation helpers (invariant culture; commas are our separator)
        private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        /// <summary>
        /// Invariant culture on both sides keeps '.' as the decimal mark, so no float can contain
        /// the ',' separator; a failed parse yields 0.
        /// </summary>
        private static float PF(string s) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f; }
        /// <summary>
        /// An unparsable variant becomes 0.
        /// </summary>
        private static int PI(string s) { return int.TryParse(s, out int v) ? v : 0; }
    }
}
