/*
 * Registers a BepInEx plugin that binds every setting into static ConfigEntry fields, applies all
 * Harmony patches in this assembly, and offers a switchable diagnostic logger. The patches and
 * helpers read settings through these static fields, so the fields stay null until Awake has run.
 * OnDestroy reverses this: it removes the patches, empties the per-AI state held by three static
 * helpers, and clears Instance so DebugLog stops writing. RefusalReason names the outcome of a
 * destination check, with None meaning the point was accepted.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PriraVia.TameAI
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class TameAIPlugin : BaseUnityPlugin
    {
        public const string Guid = "priravia.tameai";
        public const string Name = "PriraVia TameAI";
        public const string Version = "1.1.6";

        /// <summary>
        /// Set first in Awake and cleared last in OnDestroy; DebugLog needs it to reach the
        /// plugin's Logger.
        /// </summary>
        internal static TameAIPlugin Instance;
        /// <summary>
        /// Each entry is read live through .Value at the point of use, so edits made while the game
        /// runs take effect on the next check.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, ImproveWandering, StuckRecovery, AnimalSeparation,
            StructureAwareness, AvoidSwimming, AvoidFire, AvoidLava, AvoidSmoke, AvoidTraps,
            Diagnostics, CalmHazardEscape, SocialVisits, PlayerCuriosity, PackFollow;
        /// <summary>
        /// Where an entry is bound with an AcceptableValueRange, BepInEx keeps its value inside
        /// that range, so readers can rely on those limits.
        /// </summary>
        internal static ConfigEntry<float> StructureMargin, SeparationMargin, RestingClearance, StuckSeconds, WanderAmplitude;
        internal static ConfigEntry<float> CuriosityChance, CuriosityMaxRange;
        internal static ConfigEntry<float> PackInnerRadius, PackOuterRadius, PackSpacing;
        private Harmony harmony;

        private void Awake()
        {
            // Instance is assigned before any binding or patching, so DebugLog works from the
            // moment the patched methods can first run.
            Instance = this;
            Enabled=Config.Bind("General","Enabled",true,"Master switch. Off leaves vanilla behaviour untouched.");
            ImproveWandering=Config.Bind("General","ImproveWandering",true,"Reject unsafe or unreachable ordinary wander destinations.");
            StuckRecovery=Config.Bind("General","StuckRecovery",true,"Abandon an ordinary wander destination after sustained lack of progress.");
            AnimalSeparation=Config.Bind("General","AnimalSeparation",true,"Avoid choosing a resting destination already occupied by another creature.");
            StructureAwareness=Config.Bind("General","StructureAwareness",true,"Reject wander paths blocked by walls, fences or openings too small for the creature.");
            AvoidSwimming=Config.Bind("Water","AvoidSwimming",true,"Land creatures do not deliberately choose an ordinary wander destination in deep water.");
            AvoidFire=Config.Bind("Hazards","AvoidFire",true,"Enable vanilla fire avoidance flags for parked tames and reject fire destinations.");
            AvoidLava=Config.Bind("Hazards","AvoidLava",true,"Enable vanilla lava avoidance and reject lava destinations.");
            AvoidSmoke=Config.Bind("Hazards","AvoidSmoke",true,"Reject ordinary wander destinations inside smoke.");
            AvoidTraps=Config.Bind("Hazards","AvoidTraps",true,"Reject destinations near an AOE that damages friendly characters.");
            Diagnostics=Config.Bind("Advanced","Diagnostics",false,"Log deduplicated refusals and stuck recoveries for testing.");
            StructureMargin=Config.Bind("Advanced","StructureMargin",0.20f,new ConfigDescription("Extra clearance around the creature for structure checks, metres.",new AcceptableValueRange<float>(0f,1.5f)));
            SeparationMargin=Config.Bind("Advanced","SeparationMargin",0.35f,new ConfigDescription("Extra personal space used only while choosing wander destinations, metres.",new AcceptableValueRange<float>(0f,2f)));
            RestingClearance=Config.Bind("Advanced","RestingClearance",2.00f,new ConfigDescription("Minimum horizontal clearance from vertical player-built pieces for an idle resting destination, metres. Floors below the animal are allowed.",new AcceptableValueRange<float>(0.5f,5f)));
            StuckSeconds=Config.Bind("Advanced","StuckSeconds",3.0f,new ConfigDescription("Seconds with negligible progress before an ordinary wander is abandoned.",new AcceptableValueRange<float>(1f,10f)));
            WanderAmplitude=Config.Bind("Advanced","WanderAmplitude",1.15f,new ConfigDescription("Small multiplier applied only to ordinary tame wandering.",new AcceptableValueRange<float>(1f,1.5f)));
            CalmHazardEscape=Config.Bind("General","CalmHazardEscape",true,"Walk a short safe distance away from damaging environment and constructed defences.");
            SocialVisits=Config.Bind("General","SocialVisits",true,"Occasionally let an idle tame approach a nearby tame of the same species.");
            PlayerCuriosity=Config.Bind("General","PlayerCuriosity",true,"Give an idle tame one small chance to walk toward a player it has just detected; never creates Follow.");
            // Unlike the other values, this is a percentage from 0 to 25, not a fraction; 10 means
            // one chance in ten per newly detected player.
            CuriosityChance=Config.Bind("General","CuriosityChance",10f,new ConfigDescription("Chance per newly detected player, percent. No retry until that player leaves detection range.",new AcceptableValueRange<float>(0f,25f)));
            CuriosityMaxRange=Config.Bind("Advanced","CuriosityMaxRange",20f,new ConfigDescription("Maximum range used for calm player curiosity, metres.",new AcceptableValueRange<float>(8f,40f)));
            PackFollow=Config.Bind("Follow","PackFollow",true,"Replace direct-to-player tame Follow with a spaced, hazard-aware area formation.");
            // The inner and outer radii are bound separately, and nothing here compares one
            // against the other.
            PackInnerRadius=Config.Bind("Follow","PackInnerRadius",5f,new ConfigDescription("Preferred minimum distance from the followed player, metres.",new AcceptableValueRange<float>(3f,12f)));
            PackOuterRadius=Config.Bind("Follow","PackOuterRadius",11f,new ConfigDescription("Preferred outer formation radius around the followed player, metres.",new AcceptableValueRange<float>(6f,20f)));
            PackSpacing=Config.Bind("Follow","PackSpacing",2.5f,new ConfigDescription("Extra spacing sought between following tames, metres.",new AcceptableValueRange<float>(1f,6f)));
            (harmony=new Harmony(Guid)).PatchAll(typeof(TameAIPlugin).Assembly);
            // Written through Logger directly, so it appears even when Diagnostics is off.
            Logger.LogInfo(Name+" "+Version+" loaded; local-owner navigation safeguards active.");
        }

        /// <summary>
        /// The patches are removed before the helper state is cleared, so no patched call can add
        /// new entries after the clear. The null check covers a destroy that comes before Awake has
        /// created the Harmony instance.
        /// </summary>
        private void OnDestroy() { if(harmony!=null) harmony.UnpatchSelf(); WanderSafety.Clear(); LocalIdleBehaviour.Clear(); PackFollowBehaviour.Clear(); Instance=null; }

        /// <summary>
        /// The null check on Diagnostics lets this run safely before Awake has bound the entry.
        /// When the check fails the message is simply dropped.
        /// </summary>
        internal static void DebugLog(string text)
        { if(Instance!=null && Diagnostics!=null && Diagnostics.Value) Instance.Logger.LogInfo("[TameAI] "+text); }
    }

    /// <summary>
    /// Refused compares these values to suppress repeated log lines, so adding a member also gives
    /// it its own deduplication.
    /// </summary>
    internal enum RefusalReason { None, Water, Lava, Fire, Smoke, Trap, Structure, NarrowOpening, Occupied, NoPath }
}
