/*
 * Takes over Follow for locally controlled tames that follow a player, keeping them in a loose
 * ring around the owner. On each call, Follow works on one State per BaseAI instance ID. It first
 * runs a staggered hazard scan that can start a 1.5 s escape, then refreshes a separation push
 * from other tames following the same object. It plans a formation slot only when the tame is
 * outside the outer radius or crowded. A Damage prefix can start the same escape, and any change
 * of follow target wipes the state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PriraVia.TameAI;

internal static class PackFollowBehaviour {
  /// <summary>
  /// Both delegates bind non-public BaseAI methods; a true MoveTo result is treated as arrival.
  /// </summary>
  private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
      AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(
          AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
  private static readonly System.Action<BaseAI> StopMoving =
      AccessTools.MethodDelegate<System.Action<BaseAI>>(
          AccessTools.Method(typeof(BaseAI), "StopMoving"));

  private sealed class State {
    internal Vector3 Target;
    internal Vector3 HarmDirection;
    internal float NextPlan;
    internal float NextSeparation;
    internal float NextHazardScan;
    internal float EscapeUntil;
    /// <summary>
    /// HasTarget says whether Target is a usable destination; Repulsion caches the last Separation
    /// result between refreshes.
    /// </summary>
    internal bool HasTarget;
    internal Vector3 Repulsion;
  }
  private static readonly Dictionary<int, State> States = new();

  internal static void Clear() => States.Clear();
  internal static void Forget(BaseAI ai) {
    if (ai != null) States.Remove(ai.GetInstanceID());
  }

  /// <summary>
  /// Returns true when it handled the tick, which makes the patch skip vanilla Follow. It returns
  /// false, falling back to vanilla Follow, when pack follow is off, the target is not a player, or
  /// the tame fails the authority check.
  /// </summary>
  internal static bool Follow(BaseAI ai, GameObject follow, float dt) {
    if (!TameAIPlugin.PackFollow.Value || follow == null || follow.GetComponent<Player>() == null) return false;
    if (!Authority.IsLocalFollowingTame(ai, follow, out Character character, out _)) { Forget(ai); return false; }
    State state = Get(ai);
    float now = Time.time;
    Vector3 origin = character.transform.position;
    Vector3 owner = follow.transform.position;

    if (state.NextHazardScan <= now) {
      // Rescans every 0.7 to 1.15 s, offset per tame.
      state.NextHazardScan = now + 0.7f + StableFraction(ai.GetInstanceID(), 0.45f);
      if (HazardScanner.NearbyConstructedHazard(character, 7f,
              out Vector3 point, out float keepAway, out _) || HazardScanner.DangerAt(character, origin, true)) {
        // A zero point falls back to the owner, so the tame moves away from the owner's position.
        Vector3 direction = origin - (point == Vector3.zero ? owner : point);
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) direction = character.transform.forward;
        state.HarmDirection = direction.normalized;
        state.EscapeUntil = now + 1.5f;
        // The escape distance is the keep-away distance plus 1, clamped to 4 to 8. A keep-away of
        // 2 gives 3, raised to 4.
        state.HasTarget = PickSafeTarget(ai, character, origin, state.HarmDirection,
            Mathf.Clamp(keepAway + 1f, 4f, 8f),
            out state.Target);
      }
    }
    // During an escape the tame either heads for its target or, when none was found, stands still;
    // vanilla Follow stays suppressed either way.
    if (now < state.EscapeUntil) {
      if (!state.HasTarget) { StopMoving(ai); return true; }
      MoveTo(ai, dt, state.Target, 0.8f, false);
      return true;
    }

    // Forces at least 1 m between the radii: settings of inner 6 and outer 5 become 4 and 5.
    float inner = Mathf.Min(TameAIPlugin.PackInnerRadius.Value, TameAIPlugin.PackOuterRadius.Value - 1f);
    float outer = Mathf.Max(inner + 1f, TameAIPlugin.PackOuterRadius.Value);
    float distanceToOwner = HorizontalDistance(origin, owner);
    float desired = character.GetRadius() + TameAIPlugin.PackSpacing.Value;
    if (now >= state.NextSeparation) {
      // Separation is sampled every 0.35 to 0.6 s and reused in between.
      state.NextSeparation = now + 0.35f + StableFraction(ai.GetInstanceID(), 0.25f);
      state.Repulsion = Separation(character, follow, desired);
    }
    Vector3 push = state.Repulsion;
    bool mustMoveForSeparation = push.sqrMagnitude > 0.01f;
    // Inside the outer radius and not crowded, the tame stands still and drops its target.
    if (distanceToOwner <= outer && !mustMoveForSeparation) {
      state.HasTarget = false;
      StopMoving(ai);
      return true;
    }
    // Replans every 0.45 to 0.7 s, or immediately after an arrival or a failed plan.
    if (now >= state.NextPlan || !state.HasTarget) {
      state.NextPlan = now + 0.45f + StableFraction(ai.GetInstanceID(), 0.25f);
      state.HasTarget = PlanFormationTarget(ai, character, follow, inner, outer, push, out state.Target);
    }
    if (!state.HasTarget) { StopMoving(ai); return true; }
    // Runs only when far behind, more than outer + 7 m: with an outer radius of 5, that means past
    // 12 m.
    bool run = distanceToOwner > outer + 7f;
    if (MoveTo(ai, dt, state.Target, 1.1f, run))
      state.HasTarget = false;
    return true;
  }

  /// <summary>
  /// Needs both PackFollow and CalmHazardEscape and a tame that is following something. As in the
  /// idle version, only hits with no attacker or a player attacker start a 4 m escape.
  /// </summary>
  internal static void Damage(Character character, HitData hit) {
    if (!TameAIPlugin.PackFollow.Value || !TameAIPlugin.CalmHazardEscape.Value || character == null ||
        hit == null || !hit.m_damage.HaveDamage()) return;
    BaseAI ai = character.GetBaseAI();
    if (ai is not MonsterAI monsterAI || monsterAI.GetFollowTarget() == null) return;
    if (!Authority.IsLocalFollowingTame(ai, monsterAI.GetFollowTarget(), out Character self, out _)) return;
    Character attacker = hit.GetAttacker();
    if (attacker != null && attacker is not Player) return;
    State state = Get(ai);
    Vector3 direction = hit.m_dir;
    direction.y = 0f;
    if (direction.sqrMagnitude < 0.01f && hit.m_point != Vector3.zero) {
      direction = character.transform.position - hit.m_point;
      direction.y = 0f;
    }
    if (direction.sqrMagnitude < 0.01f) direction = character.transform.forward;
    state.HarmDirection = direction.normalized;
    state.EscapeUntil = Time.time + 1.5f;
    state.HasTarget = PickSafeTarget(ai, character, character.transform.position, state.HarmDirection,
        4f, out state.Target);
  }

  /// <summary>
  /// Each tame aims for its own fixed distance between inner and outer, taken from its seeded
  /// fraction, along the bearing from owner to tame. That point is offset by the separation push,
  /// capped at 3.5 m. Seven bearings up to 85 degrees either side are tried, and the first grounded
  /// point that passes FormationSafe wins; otherwise the method returns false with the target at
  /// the tame.
  /// </summary>
  private static bool PlanFormationTarget(
      BaseAI ai,
      Character character,
      GameObject follow,
      float inner,
      float outer,
      Vector3 repulsion,
      out Vector3 target) {
    Vector3 origin = character.transform.position;
    Vector3 owner = follow.transform.position;
    Vector3 away = origin - owner;
    away.y = 0f;
    // Within 0.2 m of the owner the bearing is undefined, so a seeded angle supplies one.
    if (away.sqrMagnitude < 0.04f) {
      float seededAngle = StableFraction(ai.GetInstanceID(), 360f);
      away = Quaternion.Euler(0f, seededAngle, 0f) * Vector3.forward;
    }
    away.Normalize();
    float desiredDistance = Mathf.Lerp(inner, outer,
        StableFraction(ai.GetInstanceID() * 31, 1f));
    Vector3 slotPush = repulsion.sqrMagnitude > 0.01f
        ? repulsion.normalized * Mathf.Min(3.5f,
            repulsion.magnitude)
        : Vector3.zero;
    float[] angles = { 0f, 28f, -28f, 55f, -55f, 85f, -85f };
    for (int index = 0; index < angles.Length; index++) {
      Vector3 direction = Quaternion.Euler(0f, angles[index], 0f) * away;
      Vector3 candidate = owner + direction * desiredDistance + slotPush;
      if (!TryGround(candidate, out candidate)) continue;
      if (!FormationSafe(character, origin, candidate)) continue;
      target = candidate;
      return true;
    }
    target = origin;
    return false;
  }

  private static bool PickSafeTarget(
      BaseAI ai,
      Character character,
      Vector3 origin,
      Vector3 direction,
      float distance,
      out Vector3 target) {
    float[] angles = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 180f };
    for (int attempt = 0; attempt < 2; attempt++) {
      // The second pass goes 3 m further, capped at 9: a distance of 4 becomes 7, and a distance
      // of 8 becomes 9.
      float actualDistance = attempt == 0 ? distance : Mathf.Min(9f, distance + 3f);
      for (int index = 0; index < angles.Length; index++) {
        Vector3 candidate = origin + Quaternion.Euler(0f, angles[index], 0f) * direction * actualDistance;
        if (!TryGround(candidate, out candidate) || !Safe(ai, character, origin, candidate)) continue;
        target = candidate;
        return true;
      }
    }
    target = origin;
    return false;
  }

  /// <summary>
  /// Sums one push for each other living tame following the same object that sits closer than
  /// desired plus its radius, each push sized by the overlap: with a 2 m minimum and a gap of 1.2
  /// m, it adds 0.8 m.
  /// </summary>
  private static Vector3 Separation(Character self, GameObject follow, float desired) {
    Vector3 push = Vector3.zero;
    List<Character> characters = Character.GetAllCharacters();
    for (int index = 0; index < characters.Count; index++) {
      Character other = characters[index];
      if (other == null || other == self || other.IsDead() || !other.IsTamed()) continue;
      if (other.GetBaseAI() is not MonsterAI monsterAI || monsterAI.GetFollowTarget() != follow) continue;
      Vector3 away = self.transform.position - other.transform.position;
      away.y = 0f;
      float minimum = desired + other.GetRadius();
      float distance = away.magnitude;
      if (distance >= minimum) continue;
      // For near-coincident pairs, each tame turns its own facing 90 degrees, in directions that
      // are opposite by instance ID order, and the gap is treated as 0.05 m.
      if (distance < 0.05f) {
        float direction = self.GetInstanceID() < other.GetInstanceID() ? -1f : 1f;
        away = Quaternion.Euler(0f, 90f * direction, 0f) *
            self.transform.forward;
        distance = 0.05f;
      }
      push += away.normalized * (minimum - distance);
    }
    return push;
  }

  /// <summary>
  /// Escape targets are checked with Judge plus the segment check with its flag off; formation
  /// targets use DangerAt plus the segment check with its flag on.
  /// </summary>
  private static bool Safe(BaseAI ai, Character character, Vector3 from, Vector3 target) {
    return HazardScanner.Judge(ai, character, target, true) == RefusalReason.None &&
        HazardScanner.SafeFollowSegment(character, from, target, false);
  }

  private static bool FormationSafe(Character character, Vector3 from, Vector3 target) {
    return !HazardScanner.DangerAt(character, target, true) &&
        HazardScanner.SafeFollowSegment(character, from, target, true);
  }

  /// <summary>
  /// False when ZoneSystem is absent or finds no solid height, and callers then skip that
  /// candidate.
  /// </summary>
  private static bool TryGround(Vector3 point, out Vector3 grounded) {
    grounded = point;
    if (ZoneSystem.instance == null ||
        !ZoneSystem.instance.GetSolidHeight(point, out float height, 1000)) return false;
    grounded.y = height;
    return true;
  }

  /// <summary>
  /// Ignores height, so only ground-plane distance is compared against the radii.
  /// </summary>
  private static float HorizontalDistance(Vector3 a, Vector3 b) {
    float dx = a.x - b.x, dz = a.z - b.z;
    return Mathf.Sqrt(dx * dx + dz * dz);
  }

  private static State Get(BaseAI ai) {
    int key = ai.GetInstanceID();
    if (!States.TryGetValue(key, out State state)) States[key] = state = new State();
    return state;
  }

  /// <summary>
  /// Same hash as in LocalIdleBehaviour, so equal seeds give equal offsets in both.
  /// </summary>
  private static float StableFraction(int seed, float range) {
    int value = seed ^ (seed << 13);
    value ^= (int)((uint)value >> 17);
    value ^= value << 5;
    return (value & 0xFFFF) / 65535f * range;
  }
}

[HarmonyPatch(typeof(BaseAI), "Follow")]
internal static class PackFollowPatch {
  /// <summary>
  /// Negated: when Follow handled the tick, vanilla Follow is skipped.
  /// </summary>
  private static bool Prefix(BaseAI __instance, GameObject go, float dt) =>
      !PackFollowBehaviour.Follow(__instance, go, dt);
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class PackFollowDamagePatch {
  private static void Prefix(Character __instance, HitData hit) => PackFollowBehaviour.Damage(__instance, hit);
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget))]
internal static class ResetPackFollowTargetPatch {
  /// <summary>
  /// Any change of follow target clears the pack state. With AvoidSwimming on, water avoidance is
  /// enabled when no target remains and disabled while following.
  /// </summary>
  private static void Postfix(MonsterAI __instance) {
    PackFollowBehaviour.Forget(__instance);
    if (__instance == null || !TameAIPlugin.AvoidSwimming.Value) return;
    __instance.m_avoidWater = __instance.GetFollowTarget() == null;
  }
}
