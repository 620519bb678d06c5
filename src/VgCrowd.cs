/*
 * Decides, per creature, whether crowd-fight simple AI applies and, while it does, reshapes
 * MonsterAI through Harmony patches. Active combines the VgAiLod gate and level with a per-BaseAI
 * Info cache. Get refreshes that cache from the ZDO mark and the faction every 2 seconds, and
 * Sweep prunes it every 30 seconds. While Active holds, the UpdateAI prefix strips fleeing, fire
 * fear, circling and eating, and the finalizer restores them. The FindEnemy prefix substitutes a
 * search over players plus the recent tamed attacker, and the UpdateTarget patches clear any other
 * target. MarkSimple writes the ZDO flag on the owner or sends an RPC that every Awake registers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory
{
    // Crowded-fight AI: while the AILod load gate is on, hostile creatures
    // in a fight drop their fleeing, circling and creature-hunting
    // behaviour and only go for players (or a pet that just hit them).
    public static class VgCrowd
    {
        // Per-creature "treat me as simple event AI" flag. Stored on the
        // ZDO, so it survives a world save.
        public const string ZdoKey    = "vgc_simple";
        /// <summary>
        /// RPC name registered on every BaseAI by RegisterRpc and sent by MarkSimple when the
        /// caller does not own the creature.
        /// </summary>
        private const string Rpc      = "VGC_MarkSimple";

        /// <summary>
        /// Cached per-creature state. Get refreshes Simple and Hostile every 2 seconds, and Active
        /// recomputes Act and Stamp at most once per AILod tick.
        /// </summary>
        private sealed class Info
        {
            public bool    Simple;       // event creature or ZDO-marked
            public bool    Hostile;
            /// <summary>
            /// Time.time after which Get re-reads Simple and Hostile from the creature.
            /// </summary>
            public float   Next;
            public Character Attacker;   // tamed creature that last hit this one
            public bool    Act;          // decision cached per AILod tick
            /// <summary>
            /// Starting at -999 keeps RecentAttacker false until a real hit, because Time.time
            /// minus -999 is far above the 30-second window.
            /// </summary>
            public float   AttackTime = -999f;   // when Attacker last hit
            /// <summary>
            /// Starts at -1 so a fresh entry does not match the current tick and Active computes a
            /// decision instead of returning the default false.
            /// </summary>
            public long    Stamp = -1L;  // AILod tick the decision was made in
        }

        /// <summary>
        /// Keyed by BaseAI reference. MarkSimple and the RPC handler remove an entry so the next
        /// Get reads the new mark at once instead of waiting for the 2-second refresh.
        /// </summary>
        private static readonly Dictionary<BaseAI, Info> Cache = new Dictionary<BaseAI, Info>();
        /// <summary>
        /// Harmony field refs give direct read and write access to private fields. TargetRef is
        /// also assigned through, in DropDisallowedTarget.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewRef =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharRef =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Scratch list for Sweep, because the dictionary cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<BaseAI> Dead = new List<BaseAI>();
        /// <summary>
        /// Time.time of the next prune. It starts at 0, so the first Get after the game clock
        /// passes 0 sweeps.
        /// </summary>
        private static float _sweep;

        // ---- config ------------------------------------------------------

        internal static ConfigEntry<bool>  SimpleEventAI;
        internal static ConfigEntry<float> SimpleRange;
        internal static ConfigEntry<float> EscalateSeconds;

        /// <summary>
        /// Active and NoteAttacker treat a null SimpleEventAI as off, so the feature stays inactive
        /// until this has run.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            SimpleEventAI  = cfg.Bind("AILod", "SimpleEventAI", true,
                "While the load gate is on: hostile creatures in the fight use simple AI " +
                "(go for the target and attack; no fleeing, circling or hunting other creatures). " +
                "Raid/event/marked swarm creatures first, then every close or engaged hostile " +
                "if frames are still slow. " +
                "Bosses and tames never. Off = vanilla AI for them.");
            // Clamped to 0–200. At 0 the strict less-than in NearPlayer never holds, so only
            // alerted or targeting creatures qualify at level 2.
            SimpleRange    = cfg.Bind("AILod", "SimpleRange", 40f, new ConfigDescription(
                "Level 2: hostile creatures within this many metres of a player (or alerted / " +
                "with a target) use simple AI.", new AcceptableValueRange<float>(0f, 200f)));
            EscalateSeconds = cfg.Bind("AILod", "SimpleEscalateSeconds", 3f, new ConfigDescription(
                "Level 2 starts when the gate has been on this long and frames are still over " +
                "FrameBudgetMs.", new AcceptableValueRange<float>(0f, 60f)));
        }

        // ---- counters ----------------------------------------------------

        internal static long Marked;
        /// <summary>
        /// Diagnostic counters. This class only increments them and never resets them.
        /// </summary>
        internal static long MarkRefusedBoss;
        internal static long FindEnemyRuns;
        internal static long TargetsDropped;
        internal static long SwapRuns;

        // ---- mark API ----------------------------------------------------

        // Bosses are refused, not marked.
        public static bool MarkSimple(Character c) { return MarkSimple(c, false); }

        // huntPlayer: the creature also chases the closest player when it
        // has no enemy in sight.
        public static bool MarkSimple(Character c, bool huntPlayer)
        {
            // Any exception is logged and reported as false, so callers never see a throw.
            try
            {
                if (c == null || c.IsPlayer()) return false;
                if (c.IsBoss())
                {
                    MarkRefusedBoss++;
                    return false;
                }
                BaseAI ai  = c.GetBaseAI();
                ZNetView v = ai != null ? ViewRef(ai) : c.GetComponent<ZNetView>();
                if (ai == null || v == null || !v.IsValid()) return false;
                // Only the owner writes the flag. A non-owner broadcasts the RPC, and only the
                // owner's handler then sets the ZDO.
                if (v.IsOwner())
                {
                    // Written on the owner only: ZDO objects are owner-
                    // authoritative.
                    v.GetZDO().Set(ZdoKey, true);
                    if (huntPlayer) ai.SetHuntPlayer(true);
                }
                else
                {
                    v.InvokeRPC(ZNetView.Everybody, Rpc, huntPlayer);
                }
                // Evicting the cache entry makes the next Get re-read the flag. On a non-owner the
                // flag arrives through ZDO sync, so that read can still be false until a later
                // refresh.
                Cache.Remove(ai);
                // Counts successful calls, including RPC sends whose write is not confirmed here.
                Marked++;
                return true;
            }
            catch (Exception e)
            {
                CorePlugin.Log?.LogWarning("[AILod] MarkSimple: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the ZDO directly rather than the cache. Bosses and tamed creatures report false
        /// even if marked.
        /// </summary>
        public static bool IsSimple(Character c)
        {
            if (c == null) return false;
            BaseAI ai = c.GetBaseAI();
            return ai != null && Read(ai);
        }

        // ---- decision ----------------------------------------------------

        internal static bool Active(BaseAI ai)
        {
            // Off whenever the gate or the setting is off, on headless instances, and for any AI
            // that is not a MonsterAI.
            if (!VgAiLod.Crowd || SimpleEventAI == null || !SimpleEventAI.Value ||
                CorePlugin.Headless || !(ai is MonsterAI)) return false;
            Info i = Get(ai);
            // Active is called from several patches per update, so the verdict is reused within
            // one AILod tick.
            if (i.Stamp == VgAiLod.Ticks) return i.Act;
            i.Stamp = VgAiLod.Ticks;
            // Marked and event creatures are simple whenever the gate is on. Others need level 2
            // or more, hostility, and being alerted, having a target, or a player nearby. Example:
            // at level 2, a hostile creature 30 m from a player with range 40 gives 900 < 1600, so
            // it is true.
            i.Act = i.Simple ||
                    VgAiLod.Level >= 2 && i.Hostile &&
                    (ai.IsAlerted() || ai.GetTargetCreature() != null ||
                     NearPlayer(ai, SimpleRange.Value));
            return i.Act;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root. The comparison is strict, so a player
        /// at exactly r is outside.
        /// </summary>
        private static bool NearPlayer(BaseAI ai, float r)
        {
            List<Player> ps = Player.GetAllPlayers();
            Vector3 p = ai.transform.position;
            float r2 = r * r;
            for (int i = 0; i < ps.Count; i++)
            {
                // Unity's bool conversion skips destroyed player objects still present in the
                // list.
                if (!ps[i]) continue;
                if ((ps[i].transform.position - p).sqrMagnitude < r2) return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the entry on first use and refreshes the slow-changing facts at most every 2
        /// seconds. It also drives the periodic sweep, so pruning needs no separate update loop.
        /// </summary>
        private static Info Get(BaseAI ai)
        {
            float t = Time.time;
            Info i;
            if (!Cache.TryGetValue(ai, out i))
            {
                i = new Info();
                Cache[ai] = i;
                i.Next = -1f; // Seed the expiry so the ZDO read happens on first call.
            }
            if (t >= i.Next)
            {
                i.Simple  = Read(ai);
                i.Hostile = Hostile(ai);
                // Re-read every 2s: a creature marked later in the fight
                // must not keep its first negative verdict.
                i.Next    = t + 2f;
            }
            if (t > _sweep) Sweep(t);
            return i;
        }

        /// <summary>
        /// Bosses and tamed creatures are never simple, even when marked. Any exception counts as
        /// not simple.
        /// </summary>
        private static bool Read(BaseAI ai)
        {
            try
            {
                ZNetView v = ViewRef(ai);
                if (v == null || !v.IsValid()) return false;
                Character c = CharRef(ai);
                if (c == null || c.IsBoss() || c.IsTamed()) return false;
                return v.GetZDO().GetBool(ZdoKey, false) ||
                       ai is MonsterAI m && m.IsEventCreature();
            }
            catch { return false; }
        }

        /// <summary>
        /// Everything except bosses, tames, players and the Players, AnimalsVeg and PlayerSpawned
        /// factions counts as hostile.
        /// </summary>
        private static bool Hostile(BaseAI ai)
        {
            try
            {
                Character c = CharRef(ai);
                if (c == null || c.IsBoss() || c.IsTamed() || c.IsPlayer()) return false;
                Character.Faction f = c.GetFaction();
                return f != Character.Faction.Players &&
                       f != Character.Faction.AnimalsVeg &&
                       f != Character.Faction.PlayerSpawned;
            }
            catch { return false; }
        }

        // Drops entries whose creature no longer exists.
        private static void Sweep(float now)
        {
            _sweep = now + 30f;
            Dead.Clear();
            foreach (KeyValuePair<BaseAI, Info> kv in Cache)
                if (!kv.Key) Dead.Add(kv.Key);
            foreach (BaseAI d in Dead) Cache.Remove(d);
            Dead.Clear();
        }

        // Drop a target that simple AI would not have picked: anything
        // but a player or the tamed creature that just hit this one.
        internal static void DropDisallowedTarget(MonsterAI m)
        {
            // Writing null through the field ref clears the target directly. Allowed keeps players
            // and a tamed attacker from the last 30 seconds.
            Character t = TargetRef(m);
            if (t != null && !Allowed(m, t)) { TargetRef(m) = null; TargetsDropped++; }
        }

        // The creature's own behaviour settings, saved while simple AI
        // overrides them.
        internal sealed class Saved
        {
            /// <summary>
            /// The fields are captured by Strip and written back by Restore, one for one.
            /// </summary>
            public bool FleeNotAlerted, FleeHurtUnreachable, AfraidFire, AvoidFire,
                        CircCharging, CircChargingFly;
            public float FleeLowHp, CircleInterval, CrownFear;
            public List<ItemDrop> Consume;
        }

        // Turns off fleeing, fire fear, circling and eating for one
        // UpdateAI call; Restore puts the saved values back.
        internal static Saved Strip(MonsterAI m)
        {
            // Runs on every UpdateAI call while Active holds. Each Strip must be paired with a
            // Restore, or the creature keeps the stripped values.
            SwapRuns++;
            Saved s = new Saved();
            s.FleeNotAlerted     = m.m_fleeIfNotAlerted;
            s.FleeHurtUnreachable= m.m_fleeIfHurtWhenTargetCantBeReached;
            s.AfraidFire         = m.m_afraidOfFire;
            s.AvoidFire          = m.m_avoidFire;
            s.CircCharging       = m.m_circulateWhileCharging;
            s.CircChargingFly    = m.m_circulateWhileChargingFlying;
            s.FleeLowHp          = m.m_fleeIfLowHealth;
            s.CircleInterval     = m.m_circleTargetInterval;
            s.CrownFear          = m.m_crownFearRange;
            s.Consume            = m.m_consumeItems;
            // The chained assignment sets all six behaviour flags to false in one statement.
            m.m_fleeIfNotAlerted = m.m_fleeIfHurtWhenTargetCantBeReached
            = m.m_afraidOfFire = m.m_avoidFire = m.m_circulateWhileCharging
            = m.m_circulateWhileChargingFlying = false;
            // Zeroing the low-health threshold, circle interval and crown fear range disables
            // those behaviours for this call.
            m.m_fleeIfLowHealth = 0f;
            m.m_circleTargetInterval = 0f;
            m.m_crownFearRange = 0f;
            // Saved keeps the original list reference, so Restore puts back the same list.
            m.m_consumeItems = null;
            return s;
        }

        internal static void Restore(MonsterAI m, Saved s)
        {
            m.m_fleeIfNotAlerted     = s.FleeNotAlerted;
            m.m_fleeIfHurtWhenTargetCantBeReached = s.FleeHurtUnreachable;
            m.m_afraidOfFire         = s.AfraidFire;
            m.m_avoidFire            = s.AvoidFire;
            m.m_circulateWhileCharging       = s.CircCharging;
            m.m_circulateWhileChargingFlying = s.CircChargingFly;
            m.m_fleeIfLowHealth              = s.FleeLowHp;
            m.m_circleTargetInterval         = s.CircleInterval;
            m.m_crownFearRange               = s.CrownFear;
            m.m_consumeItems                 = s.Consume;
        }

        /// <summary>
        /// Registered on every client, so the RPC broadcast by a non-owner reaches whichever peer
        /// owns the creature.
        /// </summary>
        internal static void RegisterRpc(BaseAI ai)
        {
            try
            {
                ZNetView v = ViewRef(ai);
                if (v == null || !v.IsValid()) return;
                // The closure captures v and ai. The sender id is ignored; hunt carries the
                // caller's huntPlayer.
                v.Register(Rpc, (long sender, bool hunt) =>
                {
                    try
                    {
                        // Only the owner writes the flag. Every receiver evicts its cache so the
                        // mark is picked up on its next Get.
                        if (v.IsValid() && v.IsOwner()) { v.GetZDO().Set(ZdoKey, true); if (hunt) ai.SetHuntPlayer(true); }
                        Cache.Remove(ai);
                    }
                    catch { }
                });
            }
            catch { }
        }

        // ---- extended simple-AI rules ------------------------------------

        // Remember which tamed creature last hit this one, so it can fight
        // back against it.
        internal static void NoteAttacker(BaseAI ai, Character attacker)
        {
            // Only tamed attackers are remembered, and a later tamed hit overwrites the earlier
            // one.
            if (attacker == null || !(ai is MonsterAI) || SimpleEventAI == null ||
                !SimpleEventAI.Value) return;
            if (!attacker.IsTamed()) return;
            Info i = Get(ai);
            i.Attacker   = attacker;
            i.AttackTime = Time.time;
            AttackersNoted++;
        }

        internal static long AttackersNoted;

        private static bool RecentAttacker(Info i, Character c)
        {
            // True within 30 seconds of the hit. Example: hit at t = 100 gives true at 129.9 and
            // false at 130.
            return c != null && i.Attacker == c && Time.time - i.AttackTime < 30f;
        }

        internal static bool Allowed(BaseAI ai, Character c)
        {
            // A null target counts as allowed, so DropDisallowedTarget leaves an empty target
            // alone.
            return c == null || c.IsPlayer() || RecentAttacker(Get(ai), c);
        }

        // Players, plus the tamed creature that hit this one within the
        // last 30 seconds; the closest one that can be sensed wins. The
        // attacker is offered first. With no enemy found, a creature set
        // to hunt players goes for the closest player.
        internal static Character FindEnemy(BaseAI ai)
        {
            FindEnemyRuns++;
            Info info = Get(ai);
            Character me = CharRef(ai);
            Character best = null;
            float bestDist = 99999f;
            List<Player> players = Player.GetAllPlayers();
            // Index -1 is the attacker slot, checked before the players. Because the distance test
            // is strict, the attacker keeps a tie against an equally distant player.
            for (int i = -1; i < players.Count; i++)
            {
                Character c = i < 0
                    ? (RecentAttacker(info, info.Attacker) ? info.Attacker : null)
                    : players[i];
                if (c == null) continue;
                // Each candidate still passes the vanilla enemy, death, cinematic, skip-target,
                // sleep and sensing checks.
                if (!BaseAI.IsEnemy(me, c)) continue;
                if (c.IsDead()) continue;
                if (c == Player.m_localPlayer && CinematicsManager.IsPlaying()) continue;
                if (c.m_aiSkipTarget) continue;
                BaseAI baseAI = c.GetBaseAI();
                if (baseAI != null && baseAI.IsSleeping()) continue;
                // IsPlayerHidden deliberately not checked.
                if (!ai.CanSenseTarget(c)) continue;
                float d = Vector3.Distance(c.transform.position, ai.transform.position);
                // The best == null test accepts the first candidate even at 99999 m or more.
                if (d < bestDist || best == null)
                {
                    best = c;
                    bestDist = d;
                }
            }
            // Fallback for hunt-player creatures: the closest player within 200 m, unless that
            // player is flying in debug mode or is a ghost.
            if (best == null && ai.HuntPlayer())
            {
                Player closestPlayer = Player.GetClosestPlayer(ai.transform.position, 200f);
                if (closestPlayer && (closestPlayer.InDebugFlyMode() || closestPlayer.InGhostMode()))
                    return null;
                return closestPlayer;
            }
            return best;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "OnDamaged")]
    internal static class Patch_Crowd_OnDamaged
    {
        private static void Postfix(BaseAI __instance, Character attacker)
        {
            // Exceptions are swallowed so a failure here never disrupts vanilla damage handling.
            try { VgCrowd.NoteAttacker(__instance, attacker); }
            catch { }
        }
    }

    // Every client registers the mark RPC, so a non-owner's mark reaches
    // the owner.
    [HarmonyPatch(typeof(BaseAI), "Awake")]
    internal static class Patch_Crowd_Awake
    {
        private static void Postfix(BaseAI __instance)
        {
            VgCrowd.RegisterRpc(__instance);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class Patch_Crowd_UpdateAI
    {
        /// <summary>
        /// __state carries the saved settings from prefix to finalizer. Null means nothing was
        /// stripped.
        /// </summary>
        private static void Prefix(MonsterAI __instance, out VgCrowd.Saved __state)
        {
            __state = VgCrowd.Active(__instance) ? VgCrowd.Strip(__instance) : null;
        }

        /// <summary>
        /// A Harmony finalizer runs even when UpdateAI throws, so a stripped creature is restored
        /// in every case. The void return lets the exception continue.
        /// </summary>
        private static void Finalizer(MonsterAI __instance, VgCrowd.Saved __state)
        {
            if (__state != null) VgCrowd.Restore(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    internal static class Patch_Crowd_FindEnemy
    {
        // Replaces the vanilla search while simple AI is active.
        private static bool Prefix(BaseAI __instance, ref Character __result)
        {
            // Returning false skips the vanilla FindEnemy and uses __result instead.
            if (!VgCrowd.Active(__instance)) return true;
            __result = VgCrowd.FindEnemy(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class Patch_Crowd_UpdateTarget
    {
        private static void Prefix(MonsterAI __instance)
        {
            // Clears a disallowed target before vanilla code acts on it.
            if (VgCrowd.Active(__instance)) VgCrowd.DropDisallowedTarget(__instance);
        }

        // Postfix too: UpdateTarget can pick a new target itself.
        private static void Postfix(MonsterAI __instance)
        {
            if (VgCrowd.Active(__instance)) VgCrowd.DropDisallowedTarget(__instance);
        }
    }
}
