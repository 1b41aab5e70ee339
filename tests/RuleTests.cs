/*
 * Drives the tame rules through scripted worlds built by Start from spec strings, either calling
 * HazardScanner.Judge, WanderSafety.Observe and the base AI directly or running the world and
 * measuring positions with Apart. Settings on TameAIPlugin are flipped mid-test to expose each
 * later branch.
 */
using System.Linq;
using PriraVia.TameAI;
using UnityEngine;
using Xunit;
using static JobTests;

/// <summary>The rules and branches the jobs rest on.</summary>
public class RuleTests : Host
{
    [Fact]
    public void Only_local_living_tamed_unridden_tames_outside_companion_recovery_are_handled()
    {
        const string Alpha = "set=GoblinHeim.Companion.Alpha";
        var world = Start(Field, "smoke 0 20 2", "tame Plain Boar -16 0", "tame Remote Boar -12 0 remote", "tame Ridden Boar -8 0 ridden",
            "tame Dead Boar -4 0", "wild Wild Boar 0 0", $"tame Wounded Boar 4 0 {Alpha} set=GoblinHeim.Companion.Wounded",
            $"tame Healing Boar 8 0 {Alpha} set=GoblinHeim.Companion.Healing", $"tame Pending Boar 12 0 {Alpha} set=GoblinHeim.Companion.RecoveryPending",
            $"tame Alpha Boar 16 0 {Alpha}");
        world["Dead"].m_health = 0f;
        var smoke = new Vector3(0f, 32f, 20f);
        // Only Plain and Alpha refuse the smoky point. The remote, ridden, dead and wild boars,
        // and the boars carrying the Wounded, Healing or RecoveryPending keys, keep the game's
        // answer and accept it.
        Assert.Equal(new[] { "Plain", "Alpha" }, world.Creatures.Values.Where(c => !c.GetBaseAI().IsValidRandomMovePoint(smoke)).Select(c => c.m_name));
        TameAIPlugin.Enabled.Value = false;
        // With the master switch off, even Plain accepts the smoky point again.
        Assert.True(world["Plain"].GetBaseAI().IsValidRandomMovePoint(smoke));
    }

    [Fact]
    public void Judge_reports_the_first_failing_reason_in_its_order()
    {
        var world = Start(Field, "ground 40 -40 50 40 27", "lava 10 10 14 14", "fire 12 12 2", "smoke 12 12 2", "trap 12 12 1 10",
            "wall -10 0 1 3 20", "tame T Boar 0 0", "wild O Boar 5 -5");
        // Every probe is taken at height 32. allowOccupied lets the point count as free even where
        // another creature stands.
        RefusalReason At(float x, float z, bool allowOccupied = false) => HazardScanner.Judge(world["T"].GetBaseAI(), world["T"], new Vector3(x, 32f, z), allowOccupied);
        // Lava, fire, smoke and the trap all sit at 12,12, so each switch turned off exposes the
        // next reason in the order.
        Assert.Equal(RefusalReason.Lava, At(12f, 12f));
        TameAIPlugin.AvoidLava.Value = false;
        Assert.Equal(RefusalReason.Fire, At(12f, 12f));
        TameAIPlugin.AvoidFire.Value = false;
        Assert.Equal(RefusalReason.Smoke, At(12f, 12f));
        TameAIPlugin.AvoidSmoke.Value = false;
        Assert.Equal(RefusalReason.Trap, At(12f, 12f));
        Assert.Equal(RefusalReason.Water, At(45f, 0f));
        Assert.Equal(RefusalReason.Structure, At(-10f, 0f));
        Assert.Equal(RefusalReason.NarrowOpening, At(-15f, 0f));
        Assert.Equal(RefusalReason.Occupied, At(5f, -5f));
        Assert.Equal(RefusalReason.None, At(5f, -5f, true));
        TameAIPlugin.AvoidSwimming.Value = false;
        // Swimming avoidance is switched off first, and only then is the far point at x 100
        // expected to report NoPath.
        Assert.Equal(RefusalReason.NoPath, At(100f, 0f));
    }

    [Fact]
    public void A_swimmer_may_cross_deep_water_but_not_head_deeper()
    {
        // Three bands step down from height 32 to 27 to 25. S starts in the 27 band and L on the
        // 32 band.
        var world = Start("ground -40 -40 10 40 32", "ground 10 -40 20 40 27", "ground 20 -40 30 40 25", "tame S Boar 15 0", "tame L Boar 0 0");
        RefusalReason Judge(string name, Vector3 point) => HazardScanner.Judge(world[name].GetBaseAI(), world[name], point);
        // L on high ground may not enter the 27 band, while S, already there, may move within it
        // and back to high ground but not on into the 25 band.
        Assert.Equal(RefusalReason.Water, Judge("L", new Vector3(15f, 27f, 0f)));
        Assert.Equal(RefusalReason.None, Judge("S", new Vector3(15f, 27f, 5f)));
        Assert.Equal(RefusalReason.None, Judge("S", new Vector3(5f, 32f, 0f)));
        Assert.Equal(RefusalReason.Water, Judge("S", new Vector3(25f, 25f, 0f)));
    }

    [Fact]
    public void Brief_hitches_do_not_add_up_to_a_stuck_wander()
    {
        var world = Start(Field, "tame T Boar 0 0");
        TameAIPlugin.Diagnostics.Value = true;
        var tame = world["T"];
        // Each call moves the tame by move along x, then reports 0.1 s to Observe while it heads
        // for 10,32,0.
        void Steps(int count, float move)
        {
            for (var i = 0; i < count; i++)
            {
                tame.transform.position = tame.transform.position + new Vector3(move, 0f, 0f);
                WanderSafety.Observe(tame.GetBaseAI(), tame, new Vector3(10f, 32f, 0f), 0.1f, false);
            }
        }
        // 2 s stalled, 0.5 s of motion takes 1 s off, 1.5 s stalled: 2.5 s in all, under StuckSeconds.
        Steps(21, 0f);
        Steps(5, 0.1f);
        Steps(15, 0f);
        Assert.DoesNotContain("abandoned", Log.ToString());
        // Six more stalled steps add 0.6 s, taking the total to about 3.1 s, past the limit, so
        // the wander is dropped and logged.
        Steps(6, 0f);
        Assert.Contains("T abandoned a blocked wander destination", Log.ToString());
    }

    [Fact]
    public void Idle_jobs_wait_for_a_player_within_range()
    {
        var world = Start(Field, "player P 0 -100", "trap 0 2 1 10", "tame T Boar 0 0");
        world["T"].GetBaseAI().m_randomMoveRange = 0f;
        world.Run(1.5f);
        // The only player stands 100 away, so the tame stays within 0.1 of its start despite the
        // nearby trap.
        Assert.True(Apart(world["T"], new Vector3(0f, 32f, 0f)) < 0.1f);
    }

    [Fact]
    public void Hits_from_creatures_are_left_to_the_game()
    {
        var world = Start(Field, "player P 0 -30", "wild W Deer 20 20", "tame I Boar 0 0", "tame F Wolf 0 -24 follow=P", "at 0 hit I 1 0 5 W", "at 0 hit F 0 1 5 W");
        world["I"].GetBaseAI().m_randomMoveRange = 0f;
        world.Run(1.5f);
        // Neither the idle tame nor the follower moves after being hit by the wild deer.
        Assert.True(Apart(world["I"], new Vector3(0f, 32f, 0f)) < 0.1f);
        Assert.True(Apart(world["F"], new Vector3(0f, 32f, -24f)) < 0.1f);
    }

    [Fact]
    public void The_follow_band_stays_open_when_inner_is_not_below_outer_and_only_players_get_a_pack()
    {
        Load();
        TameAIPlugin.PackInnerRadius.Value = 12f;
        TameAIPlugin.PackOuterRadius.Value = 6f;
        var world = Start(Field, "player P 0 0", "tame A Wolf 20 0 follow=P", "tame B Wolf -20 0 follow=A");
        world.Run(15f);
        // With inner 12 above outer 6, A settles between 4 and 7.1 from the player. B follows A
        // rather than a player, so it gets no pack band and closes to within 3.1 of A.
        Assert.InRange(Apart(world["A"], Vector3.zero), 4f, 7.1f);
        Assert.True(Apart(world["B"], world["A"].transform.position) < 3.1f);
    }
}
