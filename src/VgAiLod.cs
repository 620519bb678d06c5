/*
 * Takes over the game's AI update loop so that far, idle creatures can skip ticks. The prefix
 * hands each tick to Run. While the load gate is on, Run asks SkipFor how many ticks each owned
 * creature may wait, keeps per-creature Slot state, and runs the creature with the summed delta
 * time when its turn comes. On skipped ticks Steer keeps it walking its stored path, using the
 * flag the MoveTo postfix recorded on its last real run. UpdateGate switches the gate from the
 * creature count and the frame average that Tick computes, and the counters feed the debug line
 * and hover overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory
{
    // === Reduce AI thinking ===
    // Idle creatures far from every player re-take an AI decision only every few ticks; on the
    // skipped ticks they keep following their existing path. Creatures that are alerted, hunting,
    // aggravated, charging, targeting, following, recently hurt, attacking or staggering, and
    // tamed creatures, bosses and players always think exactly as vanilla.
    //
    // Load gate: the reduction runs only while enough creatures are run here AND the frames are
    // slow (hysteresis and a hold time against flicker). Below the gate vanilla is exact.
    [HarmonyPatch(typeof(MonoUpdatersExtra), "UpdateAI")]
    internal static class Patch_AiLod_Loop
    {
        /// <summary>
        /// Low priority, so higher-priority prefixes on the same loop run before this one.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime, out long __state)
        {
            // A zero state tells the postfix that timing was off for this tick.
            __state = VgAiLod.Timing ? Stopwatch.GetTimestamp() : 0L;
            // Returning false skips the game's own loop, which happens whenever Run handled the
            // tick itself.
            return !VgAiLod.Run(container, source, deltaTime);
        }
        private static void Postfix(long __state)
        {
            if (__state == 0) return;
            // Converts stopwatch ticks to milliseconds. The span covers Run plus, when Run passed
            // the tick on, the game's own loop.
            VgAiLod.LoopMs += (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            VgAiLod.LoopTicks++;
        }
    }

    // Records whether the throttled creature's last full tick left it still moving (MoveTo not at
    // its goal), so the skipped ticks keep following its path.
    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    internal static class Patch_AiLod_MoveTo
    {
        private static void Postfix(BaseAI __instance, bool __result)
        {
            // Only records for the creature that Run's throttled branch is running now; the flag
            // is the negation of MoveTo's result.
            if (VgAiLod.Current == __instance) VgAiLod.CurrentUsedPath = !__result;
        }
    }

    internal static class VgAiLod
    {
        internal static ConfigEntry<bool> Enabled, Debug;
        internal static ConfigEntry<int> LoadThreshold, LoadThresholdOff, MaxSkip;
        internal static ConfigEntry<float> FarDistance, NearAlwaysFull, FrameBudgetMs, FrameBudgetOffMs, GateHoldSeconds;

        /// <summary>
        /// Run reaches the other entries only after On has seen Enabled bound, and all of them are
        /// set together here.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("AILod", "Enabled", true,
                "AI level of detail. Only while the load gate is on (many creatures AND slow frames, see below): far idle creatures decide less often (movement and animation stay smooth) and raid/event/swarm creatures use simple AI. Under normal load nothing changes. Off = exact vanilla AI always.");
            LoadThreshold = cfg.Bind("AILod", "LoadThreshold", 40, new ConfigDescription(
                "Load gate, part 1: creatures this game is running the AI for. Below this everything is vanilla.",
                new AcceptableValueRange<int>(1, 1000)));
            LoadThresholdOff = cfg.Bind("AILod", "LoadThresholdOff", 32, new ConfigDescription(
                "Hysteresis: once on, the gate switches off when the creature count falls below this.",
                new AcceptableValueRange<int>(0, 1000)));
            FrameBudgetMs = cfg.Bind("AILod", "FrameBudgetMs", 25f, new ConfigDescription(
                "Load gate, part 2: average frame time over ~2 s (ms) that counts as 'performance is suffering' (25 ms = 40 fps). 0 = use the creature count alone.",
                new AcceptableValueRange<float>(0f, 500f)));
            FrameBudgetOffMs = cfg.Bind("AILod", "FrameBudgetOffMs", 18f, new ConfigDescription(
                "Hysteresis: once on, the gate switches off when the average frame time stays below this for 3 s.",
                new AcceptableValueRange<float>(0f, 500f)));
            GateHoldSeconds = cfg.Bind("AILod", "GateHoldSeconds", 10f, new ConfigDescription(
                "Once the gate switches on it stays on at least this long (no flicker).",
                new AcceptableValueRange<float>(0f, 120f)));
            FarDistance = cfg.Bind("AILod", "FarDistance", 30f, new ConfigDescription(
                "Metres from the nearest player beyond which an idle creature counts as far. Further out it thinks even less often (each extra FarDistance = one more skipped tick, up to MaxSkip).",
                new AcceptableValueRange<float>(5f, 200f)));
            NearAlwaysFull = cfg.Bind("AILod", "NearAlwaysFull", 20f, new ConfigDescription(
                "Creatures this close to any player always think at the full rate.",
                new AcceptableValueRange<float>(0f, 200f)));
            MaxSkip = cfg.Bind("AILod", "MaxSkip", 4, new ConfigDescription(
                "A far idle creature thinks at most once every this many AI ticks (vanilla = every tick, 20 per second; 4 = 5 per second).",
                new AcceptableValueRange<int>(1, 8)));
            Debug = cfg.Bind("AILod", "Debug", false,
                "Log one line every 5 s: load gate state, creatures this game runs, how many are slowed, simple-AI creatures, AI time per tick and average frame time.");
        }

        /// <summary>
        /// Per-creature throttle state, present only for creatures that have been slowed; it is
        /// cleared after the gate turns off and pruned by Sweep.
        /// </summary>
        private static readonly Dictionary<BaseAI, Slot> Slots = new Dictionary<BaseAI, Slot>();
        private static readonly List<BaseAI> Dead = new List<BaseAI>();          // reused by Sweep()
        /// <summary>
        /// Direct accessors to private game fields, built once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharRef =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> ViewRef =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, float> HurtRef =
            AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> PathRef =
            AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTargetRef =
            AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
        private static readonly AccessTools.FieldRef<Character, bool> RunRef =
            AccessTools.FieldRefAccess<Character, bool>("m_run");

        /// <summary>
        /// Time at which frame times first dropped below the off budget while the gate was on; -1
        /// when not counting.
        /// </summary>
        private static float _offSince = -1f;
        /// <summary>
        /// Acc is delta time held back since the last real run, Count the ticks since then, Skip
        /// the latest skip factor, Seen the Ticks value of the last visit, and PathMove whether the
        /// last real run left the creature on a path.
        /// </summary>
        private sealed class Slot { public float Acc; public int Count, Skip; public long Seen; public bool PathMove; }

        internal static bool Measure;        // timings wanted even with Debug off
        internal static bool Crowd;          // load gate on
        internal static float FrameAvgMs;    // ~2 s average frame time
        internal static int Level;           // 0 off, 1 gate on, 2 escalated (slow frames persist)
        internal static long Level2Ticks;
        internal static long GateOnTicks;    // ticks while the gate is on
        internal static long GateSwitches;   // gate on/off transitions since mod load
        internal static int Owned;           // BaseAIs this game runs here
        internal static bool CurrentUsedPath;
        internal static BaseAI Current;      // AI inside UpdateAI right now (MoveTo path flag)
        internal static int ThrottledNow;    // how many creatures were slowed last tick
        /// <summary>
        /// Counts Run calls that got past the feature and player checks; it drives the every-10th
        /// and every-256th schedules and the Seen stamps.
        /// </summary>
        internal static long Ticks;
        internal static long RunsFull, RunsThrottled, RunsSkipped, SteerPops, SteerAims;
        internal static double LoopMs;       // wall time spent inside our Run (debug)
        internal static long LoopTicks;

        private static float _dbgNext, _frameMs;
        private static int _frames;
        private static long _dbgThr, _dbgTicks;
        private static double _dbgLoop;
        private static long _dbgLoopTicks, _dbgSimple;
        private static float _gateSince;
        private static float _winMs;
        private static int _winFrames;

        private static bool On
        {
            // Never on a headless instance.
            get { return !CorePlugin.Headless && Enabled != null && Enabled.Value; }
        }

        internal static bool Timing
        {
            get { return Measure || (Debug != null && Debug.Value); }
        }

        /// <summary>
        /// Returns true when it ran every AI itself, so the prefix skips the game's loop; false
        /// leaves the tick to the game.
        /// </summary>
        internal static bool Run(List<IUpdateAI> container, List<IUpdateAI> source, float dt)
        {
            // Feature off or no players: the vanilla loop runs and the gate is off.
            if (!On) { if (Slots.Count > 0) Flush(); SetGate(false); ThrottledNow = 0; return false; }
            List<Player> players = Player.GetAllPlayers();
            if (players == null || players.Count == 0) { if (Slots.Count > 0) Flush(); SetGate(false); ThrottledNow = 0; return false; }
            Ticks++;
            // While the gate is on, the count is refreshed every tick so the gate can turn off
            // promptly.
            if (Crowd || Ticks % 10 == 0)
            {
                // Count the AIs this game owns (every 10th tick while the gate is off).
                int owned = 0;
                // Only live AIs owned by this machine count toward the gate.
                for (int i = 0; i < source.Count; i++) if (source[i] is BaseAI a && a && Owns(a)) owned++;
                Owned = owned;
                UpdateGate(owned);
            }
            // With the gate off and no slot left there is nothing to pay back, so the game's loop
            // runs unchanged.
            if (!Crowd && Slots.Count == 0) { ThrottledNow = 0; return false; }
            if (Crowd)
            {
                GateOnTicks++;
                // With no frame budget the gate goes straight to level 2; otherwise it escalates
                // only after the gate has been on for the escalation time while frames are still
                // slow. Level drops back only when SetGate turns the gate off.
                if (Level < 2 && (FrameBudgetMs.Value <= 0f
                    || (Time.realtimeSinceStartup - _gateSince >= VgCrowd.EscalateSeconds.Value && FrameAvgMs >= FrameBudgetMs.Value)))
                    Level = 2;
                if (Level == 2) Level2Ticks++;
            }
            // The loop walks this copy rather than source, and the finally block always empties it
            // for the next tick.
            container.AddRange(source);
            try
            {
                int throttled = 0;
                for (int i = 0; i < container.Count; i++)
                {
                    IUpdateAI ui = container[i];
                    // Entries that are not BaseAI run every tick with the normal delta time.
                    if (!(ui is BaseAI ai)) { ui.UpdateAI(dt); continue; }
                    // With the gate off every creature gets 1, which pays out any held-back time
                    // below.
                    int skip = Crowd ? SkipFor(ai, players) : 1;
                    Slot slot;
                    Slots.TryGetValue(ai, out slot);
                    if (skip <= 1)
                    {
                        // A creature back at full rate runs once with its held-back time added, so
                        // its timers still advance by the real elapsed time; for example, 0.15 s
                        // held plus a 0.05 s tick runs as 0.2 s.
                        if (slot != null && slot.Acc > 0f) { float runDt = dt + slot.Acc; slot.Acc = 0f; slot.Count = 0; slot.Skip = 1; slot.Seen = Ticks; ui.UpdateAI(runDt); }
                        else ui.UpdateAI(dt);
                        RunsFull++;
                        continue;
                    }
                    if (slot == null)
                    {
                        // The starting count comes from the instance id so that slowed creatures
                        // reach their turn on different ticks: with skip 4 and id 13 it starts at
                        // 1 and runs on its third tick.
                        slot = new Slot { Count = (ai.GetInstanceID() & int.MaxValue) % skip };
                        Slots[ai] = slot;
                    }
                    // Skip can change between ticks as the creature moves, and the running count
                    // is compared against the new value.
                    slot.Skip = skip;
                    slot.Seen = Ticks;
                    throttled++;
                    slot.Acc += dt;
                    slot.Count++;
                    // On its turn the creature runs with all the time collected since its last
                    // run, for example four 0.05 s ticks as 0.2 s.
                    if (slot.Count >= skip)
                    {
                        float runDt = slot.Acc;
                        slot.Acc = 0f;
                        slot.Count = 0;
                        // Current marks the creature for the MoveTo postfix; the finally block
                        // stores the path flag and clears the mark even if the update throws.
                        Current = ai;
                        CurrentUsedPath = false;
                        try { ui.UpdateAI(runDt); }
                        finally { slot.PathMove = CurrentUsedPath; Current = null; }
                        RunsThrottled++;
                    }
                    else
                    {
                        RunsSkipped++;
                        // Only creatures whose last real run left them moving are steered on
                        // skipped ticks.
                        if (slot.PathMove) Steer(ai);     // keep following the old path
                    }
                }
                ThrottledNow = throttled;
                // The first tick after the gate turns off has already paid out every slot's held
                // time, so the slots are dropped; while the gate is on, a sweep runs every 256
                // ticks.
                if (!Crowd) Slots.Clear();
                else if ((Ticks & 255L) == 0) Sweep();
            }
            finally
            {
                container.Clear();
            }
            return true;
        }

        // Load gate with hysteresis + hold, so a fight or a wandering herd never flickers it.
        private static void UpdateGate(int owned)
        {
            float now = Time.realtimeSinceStartup;
            float budget = FrameBudgetMs.Value;
            // Gate off: it turns on at once when the owned count reaches LoadThreshold and, with a
            // budget set, the frame average is at or above it; with the defaults, 40 owned at 26
            // ms turns it on.
            if (!Crowd)
            {
                if (owned >= LoadThreshold.Value && (budget <= 0f || FrameAvgMs >= budget))
                {
                    SetGate(true);
                    _gateSince = now;
                    _offSince = -1f;
                }
                return;
            }
            // Below LoadThresholdOff the gate turns off as soon as the hold time since switching
            // on has passed, whatever the frame time.
            if (owned < LoadThresholdOff.Value)
            {
                if (now - _gateSince >= GateHoldSeconds.Value) SetGate(false);
                return;
            }
            // With no budget, frames never count as calm, so only the creature count can turn the
            // gate off. Otherwise frames must stay under FrameBudgetOffMs for 3 s in a row and the
            // hold time must be over; any slow reading restarts the 3 s.
            bool calm = budget > 0f && FrameAvgMs < FrameBudgetOffMs.Value;
            if (!calm) { _offSince = -1f; return; }
            if (_offSince < 0f) _offSince = now;
            if (now - _offSince >= 3f && now - _gateSince >= GateHoldSeconds.Value) SetGate(false);
        }

        private static void SetGate(bool on)
        {
            // A call with the current state changes nothing, so GateSwitches and Level only move
            // on a real transition.
            if (Crowd == on) return;
            Crowd = on;
            GateSwitches++;
            Level = on ? 1 : 0;
            if (VgAiLod.Debug != null && VgAiLod.Debug.Value)
                CorePlugin.Log?.LogInfo(string.Format("[AILod] load gate {0}: creatures run here {1}, frame avg {2:0.0} ms", on ? "ON" : "off", Owned, FrameAvgMs));
        }

        /// <summary>
        /// Only creatures whose network object this machine owns are counted or slowed.
        /// </summary>
        private static bool Owns(BaseAI ai)
        {
            ZNetView view = ViewRef(ai);
            return view != null && view.IsValid() && view.IsOwner();
        }

        // Unknown or busy state means 1 (= full tick), so a mistake can only cost performance.
        private static int SkipFor(BaseAI ai, List<Player> players)
        {
            try
            {
                // A creature that is not owned, is dead, tamed, a boss or a player, is busy with a
                // target or an attack, or was hurt within the last 10 s runs at full rate.
                if (!ai || !Owns(ai)) return 1;
                Character me = CharRef(ai);
                if (me == null || me.IsDead() || me.IsTamed() || me.IsBoss() || me.IsPlayer()) return 1;
                if (ai.IsAlerted() || ai.HuntPlayer() || ai.IsAggravated() || ai.IsCharging()) return 1;
                if (ai.GetTargetCreature() != null) return 1;                 // fighting anything
                if (ai is MonsterAI mon && (mon.GetStaticTarget() != null || mon.GetFollowTarget() != null)) return 1;
                if (ai is AnimalAI animal && AnimalTargetRef(animal) != null) return 1;
                if (HurtRef(ai) < 10f) return 1;                              // took a hit in the last 10 s
                if (me.InAttack() || me.IsStaggering()) return 1;
                // Distance to the nearest player, squared (cheap, a few players at most).
                Vector3 pos = ai.transform.position; float best = float.MaxValue;
                // Destroyed players are skipped in the search for the nearest one.
                for (int i = 0; i < players.Count; i++) { Player p = players[i]; if (p) { float dd = (p.transform.position - pos).sqrMagnitude; if (dd < best) best = dd; } }
                float far = Mathf.Max(1f, FarDistance.Value);
                // The full-rate radius is never smaller than FarDistance, so a NearAlwaysFull
                // value below it has no effect.
                float full = Mathf.Max(NearAlwaysFull.Value, far);
                if (best < full * full) return 1;                             // close enough: vanilla
                // One extra skipped tick per FarDistance beyond that radius, capped at MaxSkip:
                // with 30 and 20 the radius is 30 m, so a creature at 50 m gets 2 + (int)(20/30) =
                // 2 and one at 95 m gets 2 + 2 = 4.
                return Mathf.Clamp(2 + (int)((Mathf.Sqrt(best) - full) / far), 1, Mathf.Max(1, MaxSkip.Value));
            }
            catch
            {
                // Any exception falls back to the full rate.
                return 1;
            }
        }

        private static void Steer(BaseAI ai)
        {
            try
            {
                Character me = CharRef(ai);
                // Flying creatures and serpent-style movers are left alone on skipped ticks.
                if (me == null || me.m_flying || ai.m_serpentMovement || me.IsFlying()) return;
                List<Vector3> path = PathRef(ai);
                if (path == null || path.Count == 0) return;
                bool run = RunRef(me);
                // A waypoint counts as reached within 1 m while running and 0.5 m while walking,
                // measured on the ground plane.
                float reach = run ? 1.0f : 0.5f;
                Vector3 pos = ai.transform.position;
                Vector3 wp = path[0];
                if (Utils.DistanceXZ(wp, pos) < reach)
                {
                    path.RemoveAt(0);                      // a skipped tick misses the auto-pop
                    SteerPops++;
                    // Reaching the last waypoint stops the creature instead of leaving it pushing
                    // on.
                    if (path.Count == 0) ai.StopMoving();
                    return;
                }
                // Otherwise the creature is pushed toward its first waypoint at its current run or
                // walk pace.
                ai.MoveTowards((wp - pos).normalized, run);
                SteerAims++;
            }
            catch
            {
            }
        }

        private static void Flush() { Slots.Clear(); }

        /// <summary>
        /// Drops the slots of destroyed creatures and of creatures Run has not visited for more
        /// than 200 ticks. Removals are collected first because the dictionary cannot change while
        /// it is being enumerated.
        /// </summary>
        private static void Sweep()
        {
            Dead.Clear();
            foreach (KeyValuePair<BaseAI, Slot> kv in Slots)
                if (!kv.Key || Ticks - kv.Value.Seen > 200) Dead.Add(kv.Key);
            for (int i = 0; i < Dead.Count; i++) Slots.Remove(Dead[i]);
            Dead.Clear();
        }

        // For the hover overlay: is this creature currently running on a throttled pace?
        internal static bool IsThrottled(BaseAI ai)
        {
            // True only for a creature visited on the current tick with a skip above 1, so a slot
            // left from an earlier tick does not count.
            return ai && Slots.TryGetValue(ai, out Slot sl) && sl.Seen == Ticks && sl.Skip > 1;
        }

        // Per frame: the ~2 s frame average for the gate, and the 5 s debug line.
        internal static void Tick()
        {
            // Frame timing pauses while the feature is off, so FrameAvgMs keeps its last value
            // until the feature is back on.
            if (!On) return;
            _winMs += Time.unscaledDeltaTime * 1000f;
            _winFrames++;
            // The average covers whole windows of at least 2000 ms; for example, 80 frames adding
            // up to 2000 ms give 25 ms.
            if (_winMs >= 2000f)
            {
                FrameAvgMs = _winMs / _winFrames;
                _winMs = 0f;
                _winFrames = 0;
            }
            if (Debug == null || !Debug.Value) return;
            _frameMs += Time.unscaledDeltaTime * 1000f;
            _frames++;
            _dbgThr += ThrottledNow;
            _dbgTicks++;
            float now = Time.realtimeSinceStartup;
            // The first pass only sets the baseline, since _dbgNext starts at 0 and nothing has
            // been measured yet.
            if (now < _dbgNext) return;
            if (_dbgNext > 0f && _frames > 0)
            {
                // AI time per tick is the growth of LoopMs divided by the growth of LoopTicks
                // since the last line, or 0 when no timed tick happened.
                double perTick = LoopTicks > _dbgLoopTicks ? (LoopMs - _dbgLoop) / (LoopTicks - _dbgLoopTicks) : 0d;
                long simple = VgCrowd.SwapRuns - _dbgSimple;
                CorePlugin.Log.LogInfo(string.Format("[AILod] load gate {0}: creatures run here {1}, far idle slowed {2} (avg {3:0.0}), simple AI on ~{4:0.0} creatures, AI {5:0.00} ms/tick, frame avg {6:0.0} ms",
                    Crowd ? (Level == 2 ? "ON level 2 (close hostiles simple)" : "ON level 1 (marked simple)") : "off (vanilla)",
                    Owned, ThrottledNow, (double)_dbgThr / Math.Max(1L, _dbgTicks), simple / 100d, perTick, _frameMs / _frames));
            }
            // The counters restart here so that each line reports only the last 5 s.
            _dbgLoop = LoopMs;
            _dbgLoopTicks = LoopTicks;
            _dbgSimple = VgCrowd.SwapRuns;
            _frameMs = 0f;
            _frames = 0;
            _dbgThr = 0L;
            _dbgTicks = 0L;
            _dbgNext = now + 5f;
        }
    }
}
