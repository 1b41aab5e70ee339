// Stand-in for the game's own assembly: creatures, their AI tick and the world they stand in, each
// answer computed from what the host built. Methods the plugin patches keep one overload each and
// are never inlined, so the patches reach them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> All = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    /// <summary>Set by the host: it has a rider, is attached to something, or flies.</summary>
    public bool m_ridden, m_attached, m_flying;
    private bool m_tamed;

    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);

    public static List<Character> GetAllCharacters() => All;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public bool HaveRider() => m_ridden;
    public bool IsAttached() => m_attached;
    public bool IsFlying() => m_flying;

    /// <summary>Water over about 1 m deep where it stands.</summary>
    public bool IsSwimming() => ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(transform.position, out var ground) && ZoneSystem.instance.m_waterLevel - ground > 1f;

    public float GetRadius() => GetComponent<CapsuleCollider>() is CapsuleCollider capsule ? capsule.radius : 0.5f;
    public void SetLookDir(Vector3 dir) => transform.rotation = Quaternion.LookRotation(dir);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTamed(bool tamed) => m_tamed = tamed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class Player : Character
{
    public static List<Player> GetAllPlayers() => GetAllCharacters().OfType<Player>().ToList();

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) <= maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
}

public class BaseAI : MonoBehaviour
{
    private const float WalkSpeed = 2f, RunSpeed = 6f, LowStep = 0.5f;
    public float m_randomMoveRange = 4f, m_viewRange = 30f;
    public bool m_avoidFire, m_avoidLava, m_avoidWater;
    public Pathfinding.AgentType m_pathAgentType;
    private Vector3 m_randomMoveTarget;
    private bool m_reachedRandomMoveTarget = true;
    private Vector3 m_spawnPoint;
    private System.Random m_random;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_spawnPoint = transform.position;
        m_random = new System.Random(GetInstanceID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }

    /// <summary>One AI step, called by the host.</summary>
    public virtual void UpdateAI(float dt) => IdleMovement(dt);

    public void ResetRandomMovement() => m_reachedRandomMoveTarget = true;
    public bool CanSeeTarget(Character target) => Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;

    /// <summary>Movement here is only MoveTo's steps, so there is no motion left to stop.</summary>
    protected void StopMoving() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt) => RandomMovement(dt, m_spawnPoint);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovement(float dt, Vector3 centre)
    {
        if (m_reachedRandomMoveTarget)
        {
            var point = centre + Quaternion.Euler(0f, (float)m_random.NextDouble() * 360f, 0f) * Vector3.forward * ((float)m_random.NextDouble() * m_randomMoveRange);
            if (!ZoneSystem.instance.GetSolidHeight(point, out point.y) || !IsValidRandomMovePoint(point)) return;
            m_randomMoveTarget = point;
            m_reachedRandomMoveTarget = false;
        }
        if (MoveTo(dt, m_randomMoveTarget, 0f, false)) m_reachedRandomMoveTarget = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidRandomMovePoint(Vector3 point)
    {
        if (!ZoneSystem.instance.GetSolidHeight(point, out var ground)) return false;
        if (m_avoidWater && ground < ZoneSystem.instance.m_waterLevel) return false;
        if (m_avoidFire && EffectArea.IsPointInsideArea(point, EffectArea.Type.Fire)) return false;
        return !(m_avoidLava && ZoneSystem.instance.IsLava(point));
    }

    /// <summary>
    /// Steps toward the point and stands on the ground there; a solid collider taller than a low
    /// step stops the step. True once within dist of the point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        var position = transform.position;
        var reach = Mathf.Max(dist, 0.2f);
        var toPoint = point - position;
        toPoint.y = 0f;
        if (toPoint.magnitude <= reach) return true;
        transform.rotation = Quaternion.LookRotation(toPoint);
        var next = position + toPoint.normalized * Mathf.Min(toPoint.magnitude, (run ? RunSpeed : WalkSpeed) * dt);
        var radius = GetComponent<Character>().GetRadius();
        var body = next + Vector3.up * (LowStep + radius);
        if (Physics.Colliders.Any(c => ZoneSystem.Solid(c) && Physics.Touches(c.bounds, body, body, radius))) return false;
        if (!ZoneSystem.instance.GetSolidHeight(next, out next.y)) return false;
        transform.position = next;
        toPoint = point - next;
        toPoint.y = 0f;
        return toPoint.magnitude <= reach;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Follow(GameObject go, float dt) => MoveTo(dt, go.transform.position, 3f, Vector3.Distance(transform.position, go.transform.position) > 10f);
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public override void UpdateAI(float dt)
    {
        if (m_follow != null) Follow(m_follow, dt);
        else IdleMovement(dt);
    }

    public GameObject GetFollowTarget() => m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by the host when another client owns the creature.</summary>
    public bool m_remote;
    private readonly ZDO m_zdo = new ZDO();
    /// <summary>Valid while its object is in the world.</summary>
    public bool IsValid() => GameObject.Live.Contains(gameObject);
    public bool IsOwner() => !m_remote;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public bool GetBool(string name, bool defaultValue = false) => m_bools.TryGetValue(name, out var value) ? value : defaultValue;
    public void Set(string name, bool value) => m_bools[name] = value;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f, m_zoneSize = 64f;
    /// <summary>Lava areas, listed by the host; only their x and z extent counts.</summary>
    public readonly List<Bounds> m_lava = new List<Bounds>();

    private static readonly int Terrain = LayerMask.NameToLayer("terrain");

    /// <summary>What can be stood on: terrain, walls and floors; not a trigger, not part of a character.</summary>
    private static bool Ground(Collider c) => !c.isTrigger && c.GetComponentInParent<Character>() == null;

    /// <summary>Walls and floors: ground that is not terrain.</summary>
    internal static bool Solid(Collider c) => Ground(c) && c.gameObject.layer != Terrain;

    private static bool Over(Bounds b, Vector3 p) => b.min.x <= p.x && p.x <= b.max.x && b.min.z <= p.z && p.z <= b.max.z;

    /// <summary>The highest top of terrain or a solid collider under p, no higher than p.y + heightMargin.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        var tops = Physics.Colliders.Where(Ground).Select(c => c.bounds)
            .Where(b => Over(b, p) && b.max.y <= p.y + heightMargin)
            .Select(b => b.max.y).ToList();
        height = tops.Count > 0 ? tops.Max() : 0f;
        return tops.Count > 0;
    }

    public bool IsLava(Vector3 p) => m_lava.Any(b => Over(b, p));
}

public class Pathfinding
{
    public enum AgentType { Humanoid }
    public static Pathfinding instance;

    /// <summary>Ground at the end, and no solid collider across the straight line at knee height.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        var knee = Vector3.up * 0.5f;
        return ZoneSystem.instance.GetSolidHeight(to, out _) && !Physics.Colliders.Any(c => ZoneSystem.Solid(c) && Physics.Touches(c.bounds, from + knee, to + knee, 0.05f));
    }
}

/// <summary>An area with an effect, its extent the trigger collider beside it.</summary>
public class EffectArea : MonoBehaviour
{
    public enum Type { None, Fire }
    public Type m_type;

    public static bool IsPointInsideArea(Vector3 point, Type type) =>
        Physics.Colliders.Any(c => c.GetComponentInParent<EffectArea>() is EffectArea area && area.m_type == type && c.ClosestPoint(point) == point);
}

/// <summary>A damaging area; the stand-in deals no damage by itself.</summary>
public class Aoe : MonoBehaviour
{
    public bool m_hitCharacters = true, m_hitFriendly;
    public HitData.DamageTypes m_damage;
    public float m_radius = 2f;
}

/// <summary>Marks something built by a player.</summary>
public class Piece : MonoBehaviour { }

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public bool HaveDamage() => GetTotalDamage() > 0f;
        public float GetTotalDamage() => m_blunt;
    }

    public DamageTypes m_damage;
    public Vector3 m_dir, m_point;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}
