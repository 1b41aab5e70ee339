/*
 * Checks candidate destinations and routes for tame creatures against hazards, water, built
 * obstructions and crowding, with each check gated by a plugin config toggle. Judge returns the
 * first RefusalReason found, in a fixed order. DangerAt is a lighter yes/no test that
 * SafeFollowSegment samples along a straight line. NearbyConstructedHazard finds the closest
 * damaging built piece and how far to keep from it. All physics queries share the static Hits and
 * CastHits buffers, so each query overwrites the previous results, and hits beyond the buffer size
 * are dropped.
 */
using UnityEngine;

namespace PriraVia.TameAI
{
    internal static class HazardScanner
    {
        /// <summary>
        /// Shared scratch buffers. A loop over Hits must not run another query that fills Hits, or
        /// it would read overwritten entries.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[48];
        private static readonly RaycastHit[] CastHits = new RaycastHit[24];
        /// <summary>
        /// -1 marks a mask as not yet resolved; the properties below fill it on first use.
        /// </summary>
        private static int solidMask = -1;
        private static int smokeMask = -1;

        /// <summary>
        /// The order of checks decides which reason is reported when several apply: a point that is
        /// both in fire and inside a wall reports Fire. allowOccupied skips only the final crowding
        /// check.
        /// </summary>
        internal static RefusalReason Judge(BaseAI ai, Character character, Vector3 point, bool allowOccupied = false)
        {
            if (TameAIPlugin.AvoidLava.Value && ZoneSystem.instance != null && ZoneSystem.instance.IsLava(point)) return RefusalReason.Lava;
            if (TameAIPlugin.AvoidFire.Value && EffectArea.IsPointInsideArea(point, EffectArea.Type.Fire)) return RefusalReason.Fire;
            // The sphere spans from the point to 1 m above it. QueryTriggerInteraction.Collide
            // lets trigger colliders on the smoke layer count.
            if (TameAIPlugin.AvoidSmoke.Value && Physics.CheckSphere(point + Vector3.up * 0.5f, 0.5f, SmokeMask, QueryTriggerInteraction.Collide)) return RefusalReason.Smoke;
            // Uses a 1.5 m margin here, against 1.25 m in DangerAt.
            if (TameAIPlugin.AvoidTraps.Value && HarmfulAoe(point, 1.5f)) return RefusalReason.Trap;

            BodySize(character, out var radius, out var height);
            if (TameAIPlugin.AvoidSwimming.Value && IsWaterDestination(character, point, height)) return RefusalReason.Water;
            if (TameAIPlugin.StructureAwareness.Value)
            {
                if (BlockedAt(character, point, radius, height)) return RefusalReason.Structure;
                // Sweeps the body from where the creature stands now to the point. This catches
                // gaps too narrow to pass even when the destination itself is free.
                if (BlockedBetween(character, character.transform.position, point, radius, height)) return RefusalReason.NarrowOpening;
                // Path existence is only tested when structure awareness is on.
                if (Pathfinding.instance != null && !Pathfinding.instance.HavePath(ai.transform.position, point, ai.m_pathAgentType)) return RefusalReason.NoPath;
            }
            if (!allowOccupied && TameAIPlugin.AnimalSeparation.Value && Occupied(character, point, radius)) return RefusalReason.Occupied;
            return RefusalReason.None;
        }

        internal static RefusalReason JudgeRestingArea(Character character, Vector3 point)
        {
            // A null character is treated as raising no objection.
            if (character == null) return RefusalReason.None;
            if (TameAIPlugin.StructureAwareness.Value && !ClearOfBuiltPieces(character, point, TameAIPlugin.RestingClearance.Value)) return RefusalReason.Structure;
            if (TameAIPlugin.AnimalSeparation.Value && !ClearOfOtherTames(character, point)) return RefusalReason.Occupied;
            return RefusalReason.None;
        }

        internal static bool NearbyConstructedHazard(Character character, float searchRadius, out Vector3 origin, out float keepAway, out string name)
        {
            origin = Vector3.zero;
            keepAway = 0f;
            name = null;
            // Every layer and trigger colliders are included, so damage areas built only from
            // triggers are found.
            var count = Physics.OverlapSphereNonAlloc(character.transform.position, searchRadius, Hits, ~0, QueryTriggerInteraction.Collide);
            var best = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                if (hit == null || hit.transform.IsChildOf(character.transform)) continue;
                var aoe = hit.GetComponentInParent<Aoe>();
                // Same filter as HarmfulAoe: only areas that hit characters, including friendly
                // ones, with positive total damage.
                if (aoe == null || !aoe.m_hitCharacters || !aoe.m_hitFriendly || aoe.m_damage.GetTotalDamage() <= 0f) continue;
                var piece = aoe.GetComponentInParent<Piece>();
                // Only hazards belonging to a built piece count, so damage areas that are not part
                // of a piece are ignored here.
                if (piece == null) continue;
                var closestPoint = hit.ClosestPoint(character.transform.position);
                var distance = Vector3.Distance(character.transform.position, closestPoint);
                // Keep-away distance, for example aoe radius 2 gives 3.25 m, while radius 0 gives
                // the 1.5 m floor.
                var margin = Mathf.Max(1.5f, aoe.m_radius + 1.25f);
                // Distance runs to the collider's nearest surface, but origin is the aoe's own
                // position. The loop keeps the nearest qualifying hazard.
                if (distance > margin || distance >= best) continue;
                best = distance;
                origin = aoe.transform.position;
                keepAway = margin;
                name = Utils.GetPrefabName(piece.gameObject);
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Only ever sets the vanilla flags to true; switching a config off later does not clear
        /// them.
        /// </summary>
        internal static void ArmVanilla(BaseAI ai)
        {
            if (TameAIPlugin.AvoidFire.Value) ai.m_avoidFire = true;
            if (TameAIPlugin.AvoidLava.Value) ai.m_avoidLava = true;
            if (TameAIPlugin.AvoidSwimming.Value) ai.m_avoidWater = true;
        }

        internal static bool DangerAt(Character character, Vector3 point, bool allowWater = false)
        {
            if (TameAIPlugin.AvoidLava.Value && ZoneSystem.instance != null && ZoneSystem.instance.IsLava(point)) return true;
            if (TameAIPlugin.AvoidFire.Value && EffectArea.IsPointInsideArea(point, EffectArea.Type.Fire)) return true;
            if (TameAIPlugin.AvoidSmoke.Value && Physics.CheckSphere(point + Vector3.up * 0.5f, 0.5f, SmokeMask, QueryTriggerInteraction.Collide)) return true;
            if (TameAIPlugin.AvoidTraps.Value && HarmfulAoe(point, 1.25f)) return true;
            BodySize(character, out _, out var height);
            // Water is tested last, and allowWater skips only this test.
            return !allowWater && TameAIPlugin.AvoidSwimming.Value && IsWaterDestination(character, point, height);
        }

        internal static bool SafeFollowSegment(Character character, Vector3 from, Vector3 to, bool allowWater = false)
        {
            // One sample per 2 m, clamped to 1..8. For example, 5 m gives 3 samples at 1/3, 2/3
            // and the end, while 30 m gives 15, clamped to 8, about 3.75 m apart. The from point
            // itself is never sampled.
            var samples = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(from, to) / 2f), 1, 8);
            for (var i = 1; i <= samples; i++)
            {
                var point = Vector3.Lerp(from, to, i / (float)samples);
                // Samples are dropped to solid ground when a height is found, so each one tests
                // where the creature would stand.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out var ground)) point.y = ground;
                if (DangerAt(character, point, allowWater)) return false;
            }
            return true;
        }

        private static int SolidMask { get { if (solidMask < 0) solidMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "vehicle"); return solidMask; } }
        private static int SmokeMask { get { if (smokeMask < 0) smokeMask = LayerMask.GetMask("smoke"); return smokeMask; } }

        private static bool IsWaterDestination(Character character, Vector3 point, float height)
        {
            if (character.IsFlying() || ZoneSystem.instance == null) return false;
            // No solid ground under the point is treated as water.
            if (!ZoneSystem.instance.GetSolidHeight(point, out var ground)) return true;
            var water = ZoneSystem.instance.m_waterLevel;
            // Depth tolerance grows with body height: height 2 gives 0.44 m, height 1 gives the
            // 0.25 m floor. A walker is refused ground lying deeper than that below the water
            // level.
            var depth = Mathf.Max(0.25f, height * 0.22f);
            if (!character.IsSwimming()) return ground < water - depth;
            // A swimmer may stay in deep water, but is refused a point whose ground lies more than
            // 0.15 m below the ground under it, so it heads toward shore.
            return ZoneSystem.instance.GetSolidHeight(character.transform.position, out var start) && ground < start - 0.15f;
        }

        private static bool HarmfulAoe(Vector3 point, float margin)
        {
            var count = Physics.OverlapSphereNonAlloc(point, margin, Hits, ~0, QueryTriggerInteraction.Collide);
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                if (hit == null) continue;
                var aoe = hit.GetComponentInParent<Aoe>();
                if (aoe == null || !aoe.m_hitCharacters || !aoe.m_hitFriendly || aoe.m_damage.GetTotalDamage() <= 0f) continue;
                // Distance is measured to the aoe centre against its radius plus margin, for
                // example radius 2 and margin 1.5 refuses points within 3.5 m.
                if (Vector3.Distance(point, aoe.transform.position) <= aoe.m_radius + margin) return true;
            }
            return false;
        }

        private static bool BlockedAt(Character self, Vector3 point, float radius, float height)
        {
            // A capsule standing on the point, spanning roughly its full height. Max keeps the top
            // from dropping below the bottom for short bodies.
            var bottom = point + Vector3.up * radius;
            var top = point + Vector3.up * Mathf.Max(radius, height - radius);
            var count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, Hits, SolidMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                // Colliders whose top is within 0.15 m above the point are treated as floor or
                // steps, not obstruction.
                if (Foreign(self, hit) && hit.bounds.max.y > point.y + 0.15f) return true;
            }
            return false;
        }

        private static bool BlockedBetween(Character self, Vector3 from, Vector3 to, float radius, float height)
        {
            // The cast runs at 45% of body height, clamped so the sphere fits between ground and
            // top. For example, height 2 and radius 0.5 gives 0.9 m.
            var start = from + Vector3.up * Mathf.Clamp(height * 0.45f, radius, height - radius);
            var delta = to + Vector3.up * Mathf.Clamp(height * 0.45f, radius, height - radius) - start;
            var maximum = delta.magnitude;
            // Very short moves are not cast, which also avoids normalising a near-zero vector.
            if (maximum < 0.1f) return false;
            // Colliders the sphere already overlaps at the start are reported at distance 0; they
            // are where the creature stands, not an opening ahead.
            var count = Physics.SphereCastNonAlloc(start, radius, delta / maximum, CastHits, maximum, SolidMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++) if (CastHits[i].distance > 0f && Foreign(self, CastHits[i].collider)) return true;
            return false;
        }

        private static bool Occupied(Character self, Vector3 point, float radius)
        {
            // Any living character other than self counts, not just tames. For example, radius 0.5
            // and margin 0.3 gives a 0.975 m search radius.
            var count = Physics.OverlapSphereNonAlloc(point + Vector3.up * radius, radius * 1.35f + TameAIPlugin.SeparationMargin.Value, Hits, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                if (hit == null || hit.transform.IsChildOf(self.transform)) continue;
                var other = hit.GetComponentInParent<Character>();
                if (other != null && other != self && !other.IsDead()) return true;
            }
            return false;
        }

        private static bool ClearOfBuiltPieces(Character self, Vector3 point, float clearance)
        {
            // The search sphere is centred 0.75 m above the point.
            var center = point + Vector3.up * 0.75f;
            var count = Physics.OverlapSphereNonAlloc(center, clearance, Hits, SolidMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var hit = Hits[i];
                if (hit == null || hit.transform.IsChildOf(self.transform)) continue;
                if (hit.GetComponentInParent<Piece>() == null) continue;
                if (hit.bounds.max.y <= point.y + 0.25f) continue; // Ground, floor, and stepping supports are not spatial occupants.
                var closest = hit.ClosestPoint(center);
                // Only horizontal distance to the piece is compared against the clearance.
                closest.y = center.y;
                var flat = closest - center;
                flat.y = 0f;
                if (flat.sqrMagnitude < clearance * clearance) return false;
            }
            return true;
        }

        private static bool ClearOfOtherTames(Character self, Vector3 point)
        {
            // Radii have a 0.25 m floor. For example, self 0.2, other 0.6 and margin 0.5 require
            // 0.25 + 0.6 + 0.5 = 1.35 m between them horizontally.
            var selfRadius = Mathf.Max(0.25f, self.GetRadius());
            var all = Character.GetAllCharacters();
            for (var i = 0; i < all.Count; i++)
            {
                var other = all[i];
                // Only living tames are spaced from, and height differences are ignored.
                if (other == null || other == self || other.IsDead() || !other.IsTamed()) continue;
                var flat = other.transform.position - point;
                flat.y = 0f;
                var required = selfRadius + Mathf.Max(0.25f, other.GetRadius()) + TameAIPlugin.SeparationMargin.Value;
                if (flat.sqrMagnitude < required * required) return false;
            }
            return true;
        }

        private static bool Foreign(Character self, Collider hit)
        {
            // Triggers, the creature's own colliders and any collider under a Character are not
            // foreign, so creatures never count as structure.
            if (hit == null || hit.isTrigger || hit.transform.IsChildOf(self.transform)) return false;
            return hit.GetComponentInParent<Character>() == null;
        }

        private static void BodySize(Character character, out float radius, out float height)
        {
            var capsule = character.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                var scale = capsule.transform.lossyScale;
                // The larger horizontal scale sets the radius, so a stretched body is treated as
                // round at its widest.
                radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                height = capsule.height * Mathf.Abs(scale.y);
            }
            else if (character.GetComponent<Collider>() is var collider && collider != null)
            {
                var bounds = collider.bounds;
                radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
                height = bounds.size.y;
            }
            else { radius = 0.45f; height = 1.5f; }
            // Pads the radius by StructureMargin and clamps it to 0.3..2.5. Height is kept at
            // least one diameter plus 0.05, so height - radius never falls below radius and the
            // Clamp bounds in BlockedBetween stay ordered.
            radius = Mathf.Clamp(radius + TameAIPlugin.StructureMargin.Value, 0.3f, 2.5f);
            height = Mathf.Max(height, radius * 2f + 0.05f);
        }
    }
}
