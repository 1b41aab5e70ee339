/*
 * Runs the plugin's behaviours end to end. Each fact builds a world from world-file lines, adjusts
 * TameAIPlugin settings or AI fields, ticks game time and asserts positions, AI flags or log
 * lines. Field is flat ground 80 by 80 whose top is at 32, which is why test points use y 32.
 * Apart measures horizontal distance only.
 */
using System.Linq;
using PriraVia.TameAI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One test a job of jobs.md, through the loaded plugin and the ticked game.</summary>
public class JobTests : Host
{
    internal const string Field = "ground -40 -40 40 40 32";

    /// <summary>
    /// Height is dropped, so a creature standing on the ground compares fairly with a point at y 0.
    /// </summary>
    internal static float Apart(Character a, Vector3 b) { var d = a.transform.position - b; d.y = 0f; return d.magnitude; }

    [Fact]
    public void J2_refuses_unsafe_wander_points_and_logs_each_reason_once_per_10_s()
    {
        // The smoke sphere at (8, 0) has radius 2. The wall covers z 7.75..8.25, so nearWall at z
        // 6.5 lies 1.25 in front of it.
        var world = Start(Field, "smoke 8 0 2", "wall 0 8 6 2 0.5", "tame T Boar 0 0");
        TameAIPlugin.Diagnostics.Value = true;
        var ai = world["T"].GetBaseAI();
        Vector3 smoke = new Vector3(8f, 32f, 0f), nearWall = new Vector3(0f, 32f, 6.5f);
        Assert.False(ai.IsValidRandomMovePoint(smoke));
        Assert.False(ai.IsValidRandomMovePoint(smoke));
        // Three Smoke refusals produce two Smoke log lines: the repeat within 10 s is not logged,
        // and the one after the 10 s jump is.
        Time.time += 10f;
        Assert.False(ai.IsValidRandomMovePoint(smoke));
        Assert.False(ai.IsValidRandomMovePoint(nearWall));
        var lines = Log.ToString().Split('\n');
        Assert.Equal(2, lines.Count(l => l.EndsWith("[TameAI] T wander destination refused: Smoke.")));
        Assert.Equal(1, lines.Count(l => l.EndsWith("[TameAI] T wander destination refused: Structure.")));
        // The tame stands 0.55 from the wall face, yet a destination 4.75 away from the wall is
        // accepted.
        world["T"].transform.position = new Vector3(0f, 32f, 7.2f);
        Assert.True(ai.IsValidRandomMovePoint(new Vector3(0f, 32f, 3f)));
        // With the plugin's loader destroyed, both points pass, which shows the refusals above
        // came from the plugin.
        Object.Destroy(Loader);
        Assert.True(ai.IsValidRandomMovePoint(smoke));
        Assert.True(ai.IsValidRandomMovePoint(nearWall));
    }

    [Fact]
    public void J3_abandons_a_wander_into_a_wall()
    {
        // Four walls pen the tame inside roughly x and z -1.75..1.75, so every wander leads into a
        // wall.
        var world = Start(Field, "wall 0 2 6 2 0.5", "wall 0 -2 6 2 0.5", "wall 2 0 0.5 2 6", "wall -2 0 0.5 2 6", "tame T Boar 0 0");
        TameAIPlugin.ImproveWandering.Value = false;
        TameAIPlugin.Diagnostics.Value = true;
        world.Run(20f);
        Assert.Contains("T abandoned a blocked wander destination after 3.0 s.", Log.ToString());
    }

    [Fact]
    public void J4_arms_the_games_avoidance_on_existing_and_new_tames()
    {
        // W starts wild and is tamed later, to check that a tame made after loading gets the same
        // avoidance flags.
        var world = Start(Field, "tame T Boar 0 0", "wild W Boar 5 0");
        var tame = world["T"].GetBaseAI();
        var wild = world["W"].GetBaseAI();
        Assert.True(tame.m_avoidFire && tame.m_avoidLava && tame.m_avoidWater);
        Assert.False(wild.m_avoidFire || wild.m_avoidLava || wild.m_avoidWater);
        world["W"].SetTamed(true);
        Assert.True(wild.m_avoidFire && wild.m_avoidLava && wild.m_avoidWater);
    }

    [Fact]
    public void J5_widens_wandering_for_the_call_only()
    {
        var world = Start(Field, "player P 0 -5", "tame T Boar 0 0");
        TameAIPlugin.WanderAmplitude.Value = 1.5f;
        var ai = world["T"].GetBaseAI();
        ai.m_randomMoveRange = 10f;
        var farthest = 0f;
        // Sampling every tick for 60 s catches the farthest point reached. The field must still
        // read 10 afterwards, so the widening applies to the call only.
        for (var i = 0; i < 600; i++) { world.Tick(0.1f); farthest = Mathf.Max(farthest, Apart(world["T"], Vector3.zero)); }
        Assert.True(farthest > 10.5f, $"farthest {farthest}");
        Assert.Equal(10f, ai.m_randomMoveRange);
    }

    [Fact]
    public void J6_walks_away_from_a_built_trap_and_from_a_hit()
    {
        // T starts 2 from the trap, which has radius 1 and damage 10. H is hit at t=0 towards +x
        // for 5 blunt. A move range of 0 rules out ordinary wandering.
        var world = Start(Field, "trap 0 2 1 10", "player P 0 -10", "tame T Boar 0 0", "tame H Boar 10 0", "at 0 hit H 1 0 5");
        world["T"].GetBaseAI().m_randomMoveRange = 0f;
        world["H"].GetBaseAI().m_randomMoveRange = 0f;
        world.Run(1.5f);
        Assert.True(Apart(world["T"], new Vector3(0f, 32f, 2f)) > 3.25f);
        Assert.True(world["H"].transform.position.x > 12f);
    }

    [Fact]
    public void J7_an_idle_tame_visits_its_kin()
    {
        var world = Start(Field, "player P 0 -30", "tame A Boar -4 0", "tame B Boar 4 0");
        world["A"].GetBaseAI().m_randomMoveRange = 1f;
        world["B"].GetBaseAI().m_randomMoveRange = 1f;
        var closest = 8f;
        // A and B start 8 apart with a move range of 1, so wandering alone would not bring them
        // within 2.5 m within 120 s.
        for (var i = 0; i < 1200; i++) { world.Tick(0.1f); closest = Mathf.Min(closest, Apart(world["A"], world["B"].transform.position)); }
        Assert.True(closest < 2.5f, $"closest {closest}");
    }

    [Fact]
    public void J8_a_tame_walks_up_to_a_player_it_has_just_seen_without_following()
    {
        // The player steps out of sight and back, so each return is a new detection and a new roll.
        var events = Enumerable.Range(0, 12).SelectMany(i => new[] { $"at {i * 16 + 8} move P 40 0", $"at {i * 16 + 16} move P 15 0" });
        var world = Start(new[] { Field, "player P 15 0", "tame A Boar 0 0", "tame B Wolf 0 6", "tame C Deer 0 -6" }.Concat(events).ToArray());
        TameAIPlugin.CuriosityChance.Value = 25f;
        var tames = new[] { world["A"], world["B"], world["C"] };
        foreach (var tame in tames) tame.GetBaseAI().m_randomMoveRange = 0f;
        var closest = 15f;
        // Min over the tames, each compared with closest, keeps a running minimum across all
        // ticks.
        for (var i = 0; i < 1920; i++) { world.Tick(0.1f); closest = tames.Min(t => Mathf.Min(closest, Apart(t, world["P"].transform.position))); }
        Assert.True(closest < 5f, $"closest {closest}");
        Assert.All(tames, t => Assert.Null(((MonsterAI)t.GetBaseAI()).GetFollowTarget()));
    }

    [Fact]
    public void J9_a_pack_settles_in_a_spaced_ring_around_the_player()
    {
        // The wolves start about 28 m from P and must end within 4..12.1 m of it and over 2 m from
        // each other.
        var world = Start(Field, "player P 0 0", "tame A Wolf -20 -20 follow=P", "tame B Wolf -22 -20 follow=P", "tame C Wolf -20 -22 follow=P");
        world.Run(20f);
        var pack = new[] { world["A"], world["B"], world["C"] };
        Assert.All(pack, w => Assert.InRange(Apart(w, Vector3.zero), 4f, 12.1f));
        Assert.All(pack, w => Assert.All(pack.Where(o => o != w), o => Assert.True(Apart(w, o.transform.position) > 2f)));
    }

    [Fact]
    public void J10_a_following_tame_steps_away_from_a_trap_and_from_a_players_hit()
    {
        // A starts 2 from the trap, outside its 1 m reach. B is hit by P towards -x, and both stay
        // set to follow P.
        var world = Start(Field, "trap 4.5 0 1 10", "player P 0 0", "tame A Wolf 6.5 0 follow=P", "tame B Wolf -6 0 follow=P", "at 0 hit B -1 0 5 P");
        world.Run(1.5f);
        Assert.True(world["A"].transform.position.x > 8f);
        Assert.True(world["B"].transform.position.x < -7f);
    }

    [Fact]
    public void J11_a_tame_may_swim_only_while_following()
    {
        var world = Start(Field, "player P 0 0", "tame A Wolf 5 0 follow=P");
        var ai = (MonsterAI)world["A"].GetBaseAI();
        Assert.False(ai.m_avoidWater);
        ai.SetFollowTarget(null);
        // Clearing the follow target turns water avoidance back on.
        Assert.True(ai.m_avoidWater);
    }
}
