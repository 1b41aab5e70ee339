/*
 * Replaces idle wandering with short scripted episodes for locally controlled parked tames that
 * have a player nearby: fleeing constructed hazards or environmental hits, walking up to a visible
 * player, and visiting a tame of the same prefab. A Harmony prefix on IdleMovement calls
 * BeforeIdle every idle tick. BeforeIdle keeps one State per BaseAI instance ID, runs whichever
 * mode is active, and otherwise rolls for curiosity or a social visit; returning true lets vanilla
 * idling run. A Damage prefix starts escapes, and a RandomMovement prefix and postfix scale the
 * wander range only for that call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PriraVia.TameAI;

internal static class LocalIdleBehaviour {
  /// <summary>
  /// Delegate to BaseAI's non-public MoveTo(dt, point, distance, run); every mode here treats a
  /// true result as arrival and drops back to Mode.None.
  /// </summary>
  private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
      AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
          AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

  private enum Mode { None, HazardEscape, SocialApproach, SocialPause, PlayerApproach }
  /// <summary>
  /// Per-tame scratch data. Until is the deadline of the current mode, and SocialPartner and
  /// DetectedPlayer hold instance IDs, with 0 meaning none.
  /// </summary>
  private sealed class State {
    internal Mode Current;
    internal Vector3 Target;
    internal Vector3 HarmDirection;
    internal float Until;
    internal float NextHazardScan;
    internal float NextSocial;
    internal float NextPlayerScan;
    internal float NextPathCheck;
    internal int SocialPartner;
    internal int DetectedPlayer;
    internal string HazardName;
  }
  /// <summary>
  /// Get creates entries lazily. BeforeIdle calls Forget whenever the tame stops being a local
  /// parked non-alpha tame near a player, and Clear empties the whole table.
  /// </summary>
  private static readonly Dictionary<int, State> States = new();

  internal static void Clear() => States.Clear();
  internal static void Forget(BaseAI ai) {
    if (ai != null) States.Remove(ai.GetInstanceID());
  }

  internal static bool HasNearbyPlayer(Vector3 point) {
    if (ZoneSystem.instance == null) return false;
    // A zone size of 64 gives max(80, 96) = 96 m; smaller zones still get 80 m.
    float radius = Mathf.Max(80f, ZoneSystem.instance.m_zoneSize * 1.5f);
    return Player.GetClosestPlayer(point, radius) != null;
  }

  /// <summary>
  /// Runs from the Character.Damage prefix before the hit is applied. Only hits with no attacker or
  /// a player attacker start an escape. The flight direction comes from the hit direction, then
  /// from the hit point, then from the tame's facing.
  /// </summary>
  internal static void EnvironmentalDamage(Character character, HitData hit) {
    if (!TameAIPlugin.CalmHazardEscape.Value || character == null || hit == null || !hit.m_damage.HaveDamage() ||
        !HasNearbyPlayer(character.transform.position)) return;
    BaseAI ai = character.GetBaseAI();
    if (!Authority.IsLocalParkedTame(ai, out Character self, out _) || Authority.IsCompanionAlpha(self)) return;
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
    state.Current = Mode.HazardEscape;
    state.Until = Time.time + 1.5f;
    // Passing the position minus HarmDirection as the danger makes PickEscape flee straight along
    // HarmDirection, 4 m out.
    PickEscape(ai, character, state, character.transform.position - state.HarmDirection, 4f);
  }

  internal static bool BeforeIdle(BaseAI ai, float dt) {
    // Forgetting on exit means a later return starts with fresh timers; true hands control back to
    // vanilla idle.
    if (!Authority.IsLocalParkedTame(ai, out Character self, out _)) { Forget(ai); return true; }
    if (Authority.IsCompanionAlpha(self)) { Forget(ai); return true; }
    if (!HasNearbyPlayer(self.transform.position)) { Forget(ai); return true; }
    State state = Get(ai);
    float now = Time.time;

    if (state.NextHazardScan <= now) {
      // Rescans every 0.75 to 1.3 s, offset per tame.
      state.NextHazardScan = now + 0.75f + StableFraction(ai.GetInstanceID(), 0.55f);
      if (TameAIPlugin.CalmHazardEscape.Value &&
          HazardScanner.NearbyConstructedHazard(self, 8f,
              out Vector3 point, out float keepAway, out string hazardName)) {
        Vector3 direction = self.transform.position - point;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) direction = self.transform.forward;
        state.HarmDirection = direction.normalized;
        state.Current = Mode.HazardEscape;
        state.Until = now + 1.5f;
        state.HazardName = hazardName;
        // Keep-away plus 1, clamped to 3..7 m: a keepAway of 4 flees 5 m, and a keepAway of 8
        // flees only 7 m.
        PickEscape(ai, self, state, point, Mathf.Clamp(keepAway + 1f, 3f, 7f));
      }
    }

    // An escape lasts at most 1.5 s from the last trigger, and each rescan that still finds a
    // hazard extends it. Returning false keeps vanilla idle from steering in the meantime.
    if (state.Current == Mode.HazardEscape) {
      if (now > state.Until) {
        state.Current = Mode.None;
        ai.ResetRandomMovement();
        return false;
      }
      // If PickEscape fell back to the tame's own spot, that spot fails the 0.5 m minimum in
      // SafeTarget, so a new target is picked here every tick.
      if (!SafeTarget(ai, self, state.Target))
        PickEscape(ai, self, state, self.transform.position - state.HarmDirection, 4f);
      if (MoveTo(ai, dt, state.Target, 0.6f, false)) {
        state.Current = Mode.None;
        ai.ResetRandomMovement();
      }
      return false;
    }

    if (state.Current == Mode.PlayerApproach) {
      // Gives up after 6 s, or at the once-per-second check if the target spot is no longer judged
      // safe.
      if (now > state.Until || (now >= state.NextPathCheck && !SafeTarget(ai, self, state.Target, true))) {
        state.Current = Mode.None;
        ai.ResetRandomMovement();
        return false;
      }
      if (now >= state.NextPathCheck) state.NextPathCheck = now + 1f;
      if (MoveTo(ai, dt, state.Target, 1f, false)) { state.Current = Mode.None; ai.ResetRandomMovement(); }
      return false;
    }

    if (state.Current == Mode.SocialApproach) {
      Character partner = FindByInstance(state.SocialPartner);
      if (partner == null || partner.IsDead() || now > state.Until) {
        EndSocial(ai, state, now);
        return false;
      }
      Vector3 toPartner = partner.transform.position - self.transform.position;
      toPartner.y = 0f;
      // 5.75 is a squared distance, so the pause starts within about 2.4 m of the partner.
      if (toPartner.sqrMagnitude <= 5.75f) {
        state.Current = Mode.SocialPause;
        state.Until = now + 2f + StableFraction(ai.GetInstanceID(), 2.5f);
        self.SetLookDir(toPartner.normalized);
        return false;
      }
      // The target is re-aimed every tick at a spot short of the partner by both radii plus 0.35
      // m, at least 1.2 m, so a moving partner is tracked.
      float distance = Mathf.Max(1.2f, self.GetRadius() + partner.GetRadius() + 0.35f);
      Vector3 target = partner.transform.position - toPartner.normalized * distance;
      if (!SafeTarget(ai, self, target, true)) { EndSocial(ai, state, now); return false; }
      state.Target = target;
      MoveTo(ai, dt, state.Target, 1f, false);
      return false;
    }

    if (state.Current == Mode.SocialPause) {
      Character partner = FindByInstance(state.SocialPartner);
      if (partner != null) {
        Vector3 direction = partner.transform.position - self.transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.01f) self.SetLookDir(direction.normalized);
      }
      // The pause lasts 2 to 4.5 s, and the tame keeps facing the partner only while the partner
      // can still be found.
      if (now >= state.Until) EndSocial(ai, state, now);
      return false;
    }

    // Scans every 4 to 7 s. The seed includes the current 4 s window, so the offset changes
    // between scans instead of repeating.
    if (TameAIPlugin.PlayerCuriosity.Value && now >= state.NextPlayerScan) {
      state.NextPlayerScan = now + 4f +
          StableFraction(ai.GetInstanceID() + Mathf.FloorToInt(now / 4f), 3f);
      TryPlayerCuriosity(ai, self, state, now);
      if (state.Current != Mode.None) return false;
    }
    // With social visits off, only a started curiosity approach holds the tame; otherwise vanilla
    // idle runs.
    if (!TameAIPlugin.SocialVisits.Value) return true;
    // 0 marks an unscheduled timer, so the first visit falls 35 to 105 s after the state is
    // created.
    if (state.NextSocial <= 0f) state.NextSocial = now + 35f +
        StableFraction(ai.GetInstanceID(), 70f);
    if (now >= state.NextSocial) TryStartSocial(ai, self, state, now);
    // True only when TryStartSocial found no partner, which lets vanilla idle run.
    return state.Current == Mode.None;
  }

  /// <summary>
  /// Picks the nearest living player within range (the view range, at least 8 m, capped by
  /// CuriosityMaxRange) that CanSeeTarget accepts. It then rolls against CuriosityChance and, on
  /// success, sets up a PlayerApproach of up to 6 s. An already detected player stays claimed while
  /// within range plus 5 m, so there is no new roll until that player leaves or dies.
  /// </summary>
  private static void TryPlayerCuriosity(BaseAI ai, Character self, State state, float now) {
    float range = Mathf.Min(Mathf.Max(8f, ai.m_viewRange),
        TameAIPlugin.CuriosityMaxRange.Value);
    if (FindPlayerByInstance(state.DetectedPlayer) is Player currentPlayer &&
        !currentPlayer.IsDead() &&
        Vector3.Distance(self.transform.position, currentPlayer.transform.position) <=
            range + 5f)
      return;
    state.DetectedPlayer = 0;
    Player player = null;
    float best = range * range;
    List<Player> players = Player.GetAllPlayers();
    for (int index = 0; index < players.Count; index++) {
      Player candidate = players[index];
      if (candidate == null || candidate.IsDead()) continue;
      float distance = (candidate.transform.position - self.transform.position).sqrMagnitude;
      if (distance >= best || !ai.CanSeeTarget(candidate)) continue;
      best = distance;
      player = candidate;
    }
    if (player == null) return;
    state.DetectedPlayer = player.GetInstanceID();
    // A roll from 0 to 100 compared with the chance setting. The seed includes the whole second,
    // so each new detection gets its own roll.
    if (StableFraction(ai.GetInstanceID() ^ player.GetInstanceID() ^ Mathf.FloorToInt(now), 100f) >=
        TameAIPlugin.CuriosityChance.Value)
      return;
    Vector3 toPlayer = player.transform.position - self.transform.position;
    toPlayer.y = 0f;
    // Players closer than 3 m (9 squared) are not approached.
    if (toPlayer.sqrMagnitude < 9f) return;
    // Stops short by the two radii plus 0.75 m, at least 1.75 m: radii of 0.5 and 0.4 give 1.65,
    // which is raised to 1.75.
    Vector3 target = player.transform.position - toPlayer.normalized *
        Mathf.Max(1.75f,
            self.GetRadius() + player.GetRadius() + 0.75f);
    // Replaces the target's height with the solid ground height that ZoneSystem reports, when it
    // reports one.
    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(target, out float height, 1000))
      target.y = height;
    if (!SafeTarget(ai, self, target, true)) return;
    state.Current = Mode.PlayerApproach;
    state.Target = target;
    state.Until = now + 6f;
    state.NextPathCheck = now + 1f;
  }

  /// <summary>
  /// Reschedules first, so a failed search also waits 55 to 140 s. A candidate must be living,
  /// tamed and of the same prefab, must not be following anyone if it runs MonsterAI, and must be 3
  /// to 12 m away; the nearest one wins.
  /// </summary>
  private static void TryStartSocial(BaseAI ai, Character self, State state, float now) {
    state.NextSocial = now + 55f +
        StableFraction(ai.GetInstanceID() + Mathf.FloorToInt(now), 85f);
    List<Character> characters = Character.GetAllCharacters();
    Character partner = null;
    float best = 12f * 12f;
    string prefabName = Utils.GetPrefabName(self.gameObject);
    for (int index = 0; index < characters.Count; index++) {
      Character candidate = characters[index];
      if (candidate == null || candidate == self || candidate.IsDead() || !candidate.IsTamed()) continue;
      if (Utils.GetPrefabName(candidate.gameObject) != prefabName) continue;
      BaseAI candidateAi = candidate.GetBaseAI();
      if (candidateAi == null || candidateAi is MonsterAI monsterAI && monsterAI.GetFollowTarget() != null) continue;
      float distance = (candidate.transform.position - self.transform.position).sqrMagnitude;
      if (distance < 3f * 3f || distance > best) continue;
      best = distance;
      partner = candidate;
    }
    if (partner == null) return;
    Vector3 toPartner = partner.transform.position - self.transform.position;
    toPartner.y = 0f;
    Vector3 target = partner.transform.position - toPartner.normalized *
        Mathf.Max(1.2f, self.GetRadius() + partner.GetRadius() + 0.35f);
    if (!SafeTarget(ai, self, target, true)) return;
    state.Current = Mode.SocialApproach;
    state.SocialPartner = partner.GetInstanceID();
    state.Target = target;
    state.Until = now + 8f;
  }

  /// <summary>
  /// Ending a visit for any reason (arrival, timeout or a lost partner) waits 55 to 140 s before
  /// the next one.
  /// </summary>
  private static void EndSocial(BaseAI ai, State state, float now) {
    state.Current = Mode.None;
    state.SocialPartner = 0;
    state.NextSocial = now + 55f +
        StableFraction(ai.GetInstanceID() + Mathf.FloorToInt(now), 85f);
    ai.ResetRandomMovement();
  }

  /// <summary>
  /// Tries eight headings, starting straight away from the danger and widening to a full reversal.
  /// Each candidate is placed distance metres out and grounded, and the first one SafeTarget
  /// accepts becomes the target. If none pass, the tame's own position is stored, which BeforeIdle
  /// then rejects and replaces.
  /// </summary>
  private static void PickEscape(BaseAI ai, Character character, State state, Vector3 danger, float distance) {
    Vector3 away = character.transform.position - danger;
    away.y = 0f;
    if (away.sqrMagnitude < 0.01f)
      away = state.HarmDirection.sqrMagnitude > 0.01f ? state.HarmDirection : character.transform.forward;
    away.Normalize();
    float[] angles = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 180f };
    for (int index = 0; index < angles.Length; index++) {
      Vector3 target = character.transform.position + Quaternion.Euler(0f, angles[index], 0f) * away * distance;
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(target, out float height, 1000))
        target.y = height;
      if (!SafeTarget(ai, character, target)) continue;
      state.Target = target;
      return;
    }
    state.Target = character.transform.position;
  }

  /// <summary>
  /// Rejects points within 0.5 m of the tame (0.25 squared) as well as anything HazardScanner.Judge
  /// refuses.
  /// </summary>
  private static bool SafeTarget(BaseAI ai, Character character, Vector3 target, bool allowOccupied = false) {
    return (target - character.transform.position).sqrMagnitude > 0.25f &&
        HazardScanner.Judge(ai, character, target, allowOccupied) == RefusalReason.None;
  }

  /// <summary>
  /// Linear scan over all characters; a character that is no longer listed yields null.
  /// </summary>
  private static Character FindByInstance(int id) {
    List<Character> characters = Character.GetAllCharacters();
    for (int index = 0; index < characters.Count; index++)
      if (characters[index] != null && characters[index].GetInstanceID() == id) return characters[index];
    return null;
  }

  private static Player FindPlayerByInstance(int id) {
    if (id == 0) return null;
    List<Player> players = Player.GetAllPlayers();
    for (int index = 0; index < players.Count; index++)
      if (players[index] != null && players[index].GetInstanceID() == id) return players[index];
    return null;
  }

  private static State Get(BaseAI ai) {
    int key = ai.GetInstanceID();
    if (!States.TryGetValue(key, out State state)) States[key] = state = new State();
    return state;
  }

  /// <summary>
  /// Deterministic xorshift-style hash of the seed, keeping the low 16 bits scaled onto 0..range.
  /// For seed 1: 1 ^ 8192 = 8193, the right shift adds nothing, 8193 ^ 262176 = 270369, the low
  /// bits are 8225, and the result is about 0.1255 of range.
  /// </summary>
  private static float StableFraction(int seed, float range) {
    int value = seed ^ (seed << 13);
    value ^= (int)((uint)value >> 17);
    value ^= value << 5;
    return (value & 0xFFFF) / 65535f * range;
  }
}

[HarmonyPatch(typeof(BaseAI), "IdleMovement")]
internal static class LocalIdleBehaviourPatch {
  /// <summary>
  /// A Harmony prefix returning false skips IdleMovement, so the result of BeforeIdle decides
  /// whether vanilla idling runs this tick.
  /// </summary>
  private static bool Prefix(BaseAI __instance, float dt) => LocalIdleBehaviour.BeforeIdle(__instance, dt);
}

[HarmonyPatch(typeof(BaseAI), "RandomMovement")]
internal static class WanderAmplitudePatch {
  /// <summary>
  /// The original range is saved in __state and restored by the postfix, so scaling never
  /// compounds: 10 m with an amplitude of 1.5 is 15 m during the call, then 10 m again.
  /// </summary>
  private static void Prefix(BaseAI __instance, ref float __state) {
    __state = __instance.m_randomMoveRange;
    if (!Authority.IsLocalParkedTame(__instance, out Character character, out _) ||
        Authority.IsCompanionAlpha(character) ||
        !LocalIdleBehaviour.HasNearbyPlayer(character.transform.position)) return;
    __instance.m_randomMoveRange = __state * TameAIPlugin.WanderAmplitude.Value;
  }

  private static void Postfix(BaseAI __instance, float __state) => __instance.m_randomMoveRange = __state;
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class EnvironmentalDamageResponsePatch {
  /// <summary>
  /// Runs before the damage is applied to the character.
  /// </summary>
  private static void Prefix(Character __instance, HitData hit) => LocalIdleBehaviour.EnvironmentalDamage(__instance, hit);
}
