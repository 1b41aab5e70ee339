/*
 * Keeps tamed creatures from choosing or sticking to bad wander destinations. A postfix on
 * IsValidRandomMovePoint can turn an accepted point into a refusal when HazardScanner finds a
 * hazard or an unsuitable resting area. A postfix on MoveTo acts only while the point is the AI's
 * current random target. On arrival it checks the resting area again; before arrival it passes the
 * move to Observe, which counts stalled time and resets random movement once StuckSeconds is
 * reached. One static State per AI instance ID holds both the stall tracking and the refusal-log
 * throttle. That entry is removed when the AI is destroyed or the plugin unloads. The Awake and
 * SetTamed postfixes arm vanilla hazard flags on qualifying tames.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PriraVia.TameAI
{
    internal static class WanderSafety
    {
        internal static void Clear(){ States.Clear(); }

        internal static bool IsCurrentWander(BaseAI ai, Vector3 point)
        {
            // If either private field cannot be found by reflection, every move counts as not a
            // wander, and stall tracking is switched off.
            if(RandomTarget==null || Reached==null) return false;
            Vector3 target=(Vector3)RandomTarget.GetValue(ai);
            // A squared distance of 0.04 allows 0.2 m of difference between the move point and the
            // stored random target.
            return !(bool)Reached.GetValue(ai) && (target-point).sqrMagnitude<0.04f;
        }

        internal static void Observe(BaseAI ai, Character character, Vector3 destination, float dt, bool arrived)
        {
            // When the creature arrives or the feature is off, the state is dropped so the next
            // wander starts clean.
            if(!TameAIPlugin.StuckRecovery.Value || arrived){ Forget(ai); return; }
            int key=ai.GetInstanceID(); State state;
            // A destination that moved more than 0.5 m (0.25 squared) counts as new; it seeds a
            // baseline and returns without judging progress.
            if(!States.TryGetValue(key,out state) || (state.Destination-destination).sqrMagnitude>0.25f)
            { States[key]=new State{ Destination=destination, LastPosition=character.transform.position, LastDistance=DistanceXZ(character.transform.position,destination) }; return; }
            float moved=DistanceXZ(state.LastPosition,character.transform.position);
            float distance=DistanceXZ(character.transform.position,destination);
            float progress=state.LastDistance-distance;
            // A frame counts as stalled only if the creature moved under 5 cm and got under 3 cm
            // closer. Any other frame lowers the stall time at twice the rate, so 2 s stalled
            // followed by 0.5 s of progress leaves 1 s.
            if(moved<0.05f && progress<0.03f) state.StalledFor+=Mathf.Max(0f,dt);
            else state.StalledFor=Mathf.Max(0f,state.StalledFor-dt*2f);
            state.LastPosition=character.transform.position; state.LastDistance=distance;
            if(state.StalledFor<TameAIPlugin.StuckSeconds.Value) return;
            // The entry is removed after the reset, so a fresh destination starts from zero stall
            // time.
            ai.ResetRandomMovement(); States.Remove(key);
            TameAIPlugin.DebugLog(character.m_name+" abandoned a blocked wander destination after "+TameAIPlugin.StuckSeconds.Value.ToString("0.0")+" s.");
        }

        internal static void Refused(BaseAI ai, Character character, RefusalReason reason)
        {
            // Uses the same State entry as Observe. A new entry starts with LastReason None and
            // LastLog 0, so the first refusal always passes the throttle.
            int key=ai.GetInstanceID(); State state; if(!States.TryGetValue(key,out state)) States[key]=state=new State();
            // The same reason is logged at most once every 10 s per AI, while a different reason
            // logs at once. The timestamp updates even when Diagnostics is off.
            float now=Time.time; if(state.LastReason==reason && now-state.LastLog<10f) return;
            state.LastReason=reason; state.LastLog=now;
            TameAIPlugin.DebugLog(character.m_name+" wander destination refused: "+reason.ToString()+".");
        }

        internal static void Forget(BaseAI ai){ if(ai!=null) States.Remove(ai.GetInstanceID()); }

        private static float DistanceXZ(Vector3 a, Vector3 b)
        { float x=a.x-b.x, z=a.z-b.z; return Mathf.Sqrt(x*x+z*z); }

        private static readonly Dictionary<int,State> States=new Dictionary<int,State>();
        private static readonly FieldInfo RandomTarget=AccessTools.Field(typeof(BaseAI),"m_randomMoveTarget");
        private static readonly FieldInfo Reached=AccessTools.Field(typeof(BaseAI),"m_reachedRandomMoveTarget");
        private sealed class State
        { internal Vector3 Destination,LastPosition; internal float LastDistance,StalledFor,LastLog; internal RefusalReason LastReason; }
    }

    [HarmonyPatch(typeof(BaseAI),"IsValidRandomMovePoint")]
    internal static class ValidateWanderDestinationPatch
    {
        /// <summary>
        /// This only narrows vanilla's answer: a point that vanilla already rejected is never
        /// accepted here.
        /// </summary>
        private static void Postfix(BaseAI __instance, Vector3 point, ref bool __result)
        {
            if(!__result || !TameAIPlugin.ImproveWandering.Value) return;
            Character character; MonsterAI monster;
            if(!Authority.IsLocalParkedTame(__instance,out character,out monster)) return;
            HazardScanner.ArmVanilla(__instance);
            RefusalReason reason=HazardScanner.Judge(__instance,character,point,false);
            // The resting-area test runs only when the hazard check has already passed, so each
            // refusal records a single reason.
            if(reason==RefusalReason.None) reason=HazardScanner.JudgeRestingArea(character,point);
            if(reason==RefusalReason.None) return;
            __result=false; WanderSafety.Refused(__instance,character,reason);
        }
    }

    [HarmonyPatch(typeof(BaseAI),"MoveTo")]
    internal static class WanderProgressPatch
    {
        /// <summary>
        /// Here __result is MoveTo's return value, which Observe treats as arrival.
        /// </summary>
        private static void Postfix(BaseAI __instance, float dt, Vector3 point, bool __result)
        {
            if(!WanderSafety.IsCurrentWander(__instance,point)) return;
            Character character; MonsterAI monster;
            // Once the AI no longer passes the parked-tame check, its stall state is discarded
            // rather than left stale.
            if(!Authority.IsLocalParkedTame(__instance,out character,out monster)){ WanderSafety.Forget(__instance); return; }
            if(__result)
            {
                // On arrival the resting area is judged again. If it is now refused, random
                // movement is reset, so the creature picks another target instead of settling
                // there.
                RefusalReason resting=HazardScanner.JudgeRestingArea(character,point);
                if(resting!=RefusalReason.None){ __instance.ResetRandomMovement(); WanderSafety.Refused(__instance,character,resting); return; }
            }
            WanderSafety.Observe(__instance,character,point,dt,__result);
        }
    }

    [HarmonyPatch(typeof(BaseAI),"OnDestroy")]
    internal static class ForgetDestroyedAiPatch
    { private static void Prefix(BaseAI __instance){ WanderSafety.Forget(__instance); LocalIdleBehaviour.Forget(__instance); PackFollowBehaviour.Forget(__instance); } }

    [HarmonyPatch(typeof(BaseAI),"Awake")]
    internal static class ArmExistingTamePatch
    {
        private static void Postfix(BaseAI __instance)
        { Character c; MonsterAI m; if(Authority.IsLocalParkedTame(__instance,out c,out m)) HazardScanner.ArmVanilla(__instance); }
    }

    [HarmonyPatch(typeof(Character),"SetTamed")]
    internal static class ArmNewTamePatch
    {
        private static void Postfix(Character __instance, bool tamed)
        {
            // Arming happens only when taming is switched on, never when it is removed.
            if(!tamed || __instance==null) return;
            BaseAI ai=__instance.GetBaseAI(); Character c; MonsterAI m;
            if(Authority.IsLocalParkedTame(ai,out c,out m)) HazardScanner.ArmVanilla(ai);
        }
    }
}
