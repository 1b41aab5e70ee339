/*
 * Decides whether a creature's AI belongs to a tame that this peer owns and may steer, and whether
 * a creature carries the companion alpha flag in its networked data. IsLocalTame applies the
 * shared checks. The two public variants then split tames into those following nothing (parked)
 * and those following one given target. Every call reads the flags fresh from the ZDO, so nothing
 * is cached between calls.
 */
using UnityEngine;

namespace PriraVia.TameAI
{
    internal static class Authority
    {
        /// <summary>
        /// Boolean flags read from the creature's ZDO. The last three only withhold control when
        /// the alpha flag is also set.
        /// </summary>
        private const string CompanionAlpha = "GoblinHeim.Companion.Alpha";
        private const string CompanionWounded = "GoblinHeim.Companion.Wounded";
        private const string CompanionHealing = "GoblinHeim.Companion.Healing";
        private const string CompanionRecovery = "GoblinHeim.Companion.RecoveryPending";

        internal static bool IsCompanionAlpha(Character character)
        {
            if (character == null) return false;
            var view = character.GetComponent<ZNetView>();
            // A missing or invalid view yields no ZDO, so the answer is false.
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(CompanionAlpha, false);
        }

        internal static bool IsLocalParkedTame(BaseAI ai, out Character character, out MonsterAI monster)
        {
            if (!IsLocalTame(ai, out character, out monster)) return false;
            if (monster.GetFollowTarget() != null) return false;
            return true;
        }

        internal static bool IsLocalFollowingTame(BaseAI ai, GameObject expectedTarget, out Character character, out MonsterAI monster)
        {
            if (!IsLocalTame(ai, out character, out monster)) return false;
            // A null expectedTarget returns false, so a parked tame never matches here.
            return expectedTarget != null && monster.GetFollowTarget() == expectedTarget;
        }

        private static bool IsLocalTame(BaseAI ai, out Character character, out MonsterAI monster)
        {
            character = null;
            monster = ai as MonsterAI;
            // monster is assigned before this early return, so a caller may see a non-null monster
            // even when the result is false.
            if (!TameAIPlugin.Enabled.Value || ai == null || monster == null) return false;
            character = ai.GetComponent<Character>();
            var view = ai.GetComponent<ZNetView>();
            // Only the owner of the network object passes, so peers that do not own a tame leave
            // it alone.
            if (character == null || view == null || !view.IsValid() || !view.IsOwner() || character.IsDead() || !character.IsTamed()) return false;
            if (character.HaveRider() || character.IsAttached()) return false;
            var zdo = view.GetZDO();
            if (zdo != null && zdo.GetBool(CompanionAlpha, false) && (zdo.GetBool(CompanionWounded, false) || zdo.GetBool(CompanionHealing, false) || zdo.GetBool(CompanionRecovery, false))) return false;
            return true;
        }
    }
}
