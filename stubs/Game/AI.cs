// Stand-in for the game's creature AI (IUpdateAI, BaseAI, MonsterAI, AnimalAI, MonoUpdatersExtra), for running the plug-in outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IUpdateAI
{
    bool UpdateAI(float dt);
}

public static class MonoUpdatersExtra
{
    // the game's AI loop: a working copy of the source list, each entry ticked once
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(this List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
    {
        container.AddRange(source);
        try { foreach (IUpdateAI ai in container) ai.UpdateAI(deltaTime); }
        finally { container.Clear(); }
    }
}

// drives the AI loop once per frame, as the game's updater object does
public class MonoUpdaters : MonoBehaviour
{
    private readonly List<IUpdateAI> m_ai = new List<IUpdateAI>();
    public long m_ticks;
    private void Update() { m_ai.UpdateAI(BaseAI.Instances, Time.deltaTime); m_ticks++; }
}

public class BaseAI : MonoBehaviour, IUpdateAI
{
    public static List<IUpdateAI> Instances { get; } = new List<IUpdateAI>();

    public float m_viewRange = 30f;
    public float m_randomMoveRange = 10f;
    public bool m_serpentMovement;
    public bool m_huntPlayer;
    public bool m_alerted;
    public bool m_aggravated;
    public bool m_charging;
    public bool m_sleeping;
    protected Character m_character;
    protected ZNetView m_nview;
    protected float m_timeSinceHurt = 99999f;
    protected List<Vector3> m_path = new List<Vector3>();
    protected Vector3 m_spawnPoint;
    protected Vector3 m_randomMoveTarget;
    protected bool m_haveRandomTarget;
    private System.Random m_rng;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        if (m_character != null) m_character.m_onDamaged += OnDamaged;
    }

    protected void OnEnable() { Instances.Add(this); }
    protected void OnDisable() { Instances.Remove(this); }

    // runs only where this machine owns the creature; advances the timers
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return false;
        if (m_character == null || m_character.IsDead()) return false;
        m_timeSinceHurt += dt;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_alerted = true;
    }

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool a) { m_alerted = a; }
    public bool HuntPlayer() => m_huntPlayer;
    public void SetHuntPlayer(bool h) { m_huntPlayer = h; }
    public bool IsAggravated() => m_aggravated;
    public bool IsCharging() => m_charging;
    public bool IsSleeping() => m_sleeping;
    public virtual Character GetTargetCreature() => null;
    public float GetTimeSinceHurt() => m_timeSinceHurt;

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() || a.GetFaction() == Character.Faction.PlayerSpawned ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() || b.GetFaction() == Character.Faction.PlayerSpawned ? Character.Faction.Players : b.GetFaction();
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        return fa != fb;
    }

    public bool CanSenseTarget(Character c) => c != null && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange;

    // the closest sensed enemy among all characters
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null;
        float bd = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || !IsEnemy(m_character, c) || c.IsDead() || c.m_aiSkipTarget || !CanSenseTarget(c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bd) { bd = d; best = c; }
        }
        return best;
    }

    // straight-line path split into waypoints every 4 m
    public bool FindPath(Vector3 target)
    {
        m_path.Clear();
        Vector3 from = transform.position;
        float len = Utils.DistanceXZ(from, target);
        // The path is always a straight line cut into 4 m steps that ignores terrain and
        // obstacles, and the method never fails; the game's version asks its navigation mesh for a
        // route and can return false. For example, a target 10 m away gives n = ceil(2.5) = 3
        // waypoints, at one third, two thirds and the full distance.
        int n = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
        for (int i = 1; i <= n; i++) m_path.Add(Vector3.Lerp(from, target, (float)i / n));
        return true;
    }

    // true once within dist of the point; otherwise follows the path toward it
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        float reach = run ? 1f : 0.5f;
        if (Utils.DistanceXZ(point, pos) < Mathf.Max(dist, reach)) { StopMoving(); return true; }
        if (m_path.Count == 0 || Utils.DistanceXZ(m_path[m_path.Count - 1], point) > 0.5f) FindPath(point);
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], pos) < reach) m_path.RemoveAt(0);
        if (m_path.Count == 0) { StopMoving(); return true; }
        MoveTowards((m_path[0] - pos).normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
    }

    public void StopMoving() { if (m_character != null) m_character.SetMoveDir(Vector3.zero); }

    // wander around the spawn point
    protected void RandomMovement(float dt)
    {
        if (!m_haveRandomTarget || Utils.DistanceXZ(m_randomMoveTarget, transform.position) < 1f)
        {
            m_rng ??= new System.Random(GetInstanceID());
            float a = (float)(m_rng.NextDouble() * Mathf.PI * 2f), r = m_randomMoveRange * (0.3f + 0.7f * (float)m_rng.NextDouble());
            m_randomMoveTarget = m_spawnPoint + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
            m_haveRandomTarget = true;
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    protected void Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from; away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = transform.forward;
        MoveTo(dt, transform.position + away.normalized * 20f, 1f, true);
    }
}

public class MonsterAI : BaseAI
{
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public float m_damage = 10f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public float m_circleTargetInterval;
    public float m_crownFearRange;
    public List<ItemDrop> m_consumeItems;
    public bool m_eventCreature;
    public int m_attacks;
    private Character m_targetCreature;
    private GameObject m_targetStatic;
    private GameObject m_follow;
    private float m_updateTargetTimer;

    public override Character GetTargetCreature() => m_targetCreature;
    public GameObject GetStaticTarget() => m_targetStatic;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public bool IsEventCreature() => m_eventCreature;

    // a small step: refresh the target, then flee, close in and strike, or wander
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        UpdateTarget(dt);
        Character t = m_targetCreature;
        if (t != null)
        {
            if (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth) { Flee(dt, t.transform.position); return true; }
            if (MoveTo(dt, t.transform.position, m_attackRange, true) && !m_character.InAttack())
            {
                m_character.StartAttack(m_attackInterval);
                // A fixed amount of damage is applied to the target at once, with no swing or hit
                // test; in the game a monster attacks with its equipped weapon through an attack
                // animation, and damage lands only if that attack connects.
                t.Damage(m_damage, m_character);
                m_attacks++;
            }
            return true;
        }
        if (m_follow != null) { MoveTo(dt, m_follow.transform.position, 3f, false); return true; }
        if (m_fleeIfNotAlerted && m_alerted) { Player p = Player.GetClosestPlayer(transform.position, m_viewRange); if (p != null) { Flee(dt, p.transform.position); return true; } }
        RandomMovement(dt);
        return true;
    }

    // looks for an enemy every second; drops a dead or lost target
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateTarget(float dt)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f))
            m_targetCreature = null;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            Character e = FindEnemy();
            if (e != null) { m_targetCreature = e; m_alerted = true; }
        }
        return m_targetCreature != null;
    }

    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}

public class AnimalAI : BaseAI
{
    private Character m_target;

    public override Character GetTargetCreature() => m_target;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_target != null && !m_target.IsDead() && m_timeSinceHurt < 20f) Flee(dt, m_target.transform.position);
        else { m_target = null; RandomMovement(dt); }
        return true;
    }

    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null) m_target = attacker;
    }
}
