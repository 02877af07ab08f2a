/*
 * Tests the House Edge, Blackout and Contagion fusions by building a scene, forcing enemy states
 * and checking the player's health, nearby lights and valuables. Each test calls Mutant to get a
 * host, the local player and the merged enemy's parent, then alternates host.SetState, which picks
 * a behaviour, with host.Run, which advances time, before asserting on the result. Deal sends
 * HouseRuleRPC with a colour and the Gambit's position as strings, so a test chooses the rule
 * instead of waiting on a spin. A health of 100 means the player was spared, and 45 or 50 means
 * the tested effect hit.
 */
using System.Linq;
using Lorrato.MergedEnemyMod.Example;
using UnityEngine;
using Xunit;
using static Lorrato.MergedEnemyMod.Tests.Scene;

namespace Lorrato.MergedEnemyMod.Tests;

/// House Edge, Blackout and Contagion.
public class FusionsBTests
{
    /// Deals one colour as the master would, on the Gambit at (0, 0, 6).
    private static void Deal(Host host, int colour) => host.Call("Gambit", "HouseRuleRPC", colour.ToString(), "0,0,6");

    [Fact]
    public void HouseEdgeDealsOneRuleWhenTheSpinSettles()
    {
        var (host, _, parent) = Mutant("Gambit", new Vector3(0f, 0f, 6f));
        Assert.Equal("House Edge", parent.enemyName);
        host.SetState("Gambit", "Spin");
        host.Run(0.5f);
        // No rule exists during Spin; one appears only after Result, so a rule is dealt when the
        // spin settles and not before.
        Assert.Empty(Object.FindObjectsOfType<HouseEdgeRule>());
        host.SetState("Gambit", "Result");
        host.Run(0.5f);
        Assert.Single(Object.FindObjectsOfType<HouseEdgeRule>());
    }

    [Theory]
    [InlineData(true, false, 45)]
    [InlineData(false, false, 100)]
    [InlineData(true, true, 100)]
    public void RedLightHurtsOnlyAPlayerWhoWalksInSight(bool walk, bool wall, int health)
    {
        var (host, me, _) = Mutant("Gambit", new Vector3(0f, 0f, 6f));
        // The wall at z = 3 stands between the player near the origin and the Gambit at z = 6, so
        // the third case expects sight to be blocked and health to stay 100 even though the player
        // walks.
        if (wall) GameHost.AddWall(new Vector3(0f, 0f, 3f), 4f, 0.5f);
        Deal(host, HouseEdgeRule.Red);
        // Moving in the grace is free; the check starts 0.8 s in.
        me.transform.position = new Vector3(-1f, 0f, 0f);
        // At 1.2 s the move to x = -1 made before this run lies inside the grace, while the move
        // on the next line falls after the check has started.
        host.Run(1.2f);
        if (walk) me.transform.position = new Vector3(0f, 0f, 0f);
        host.Run(3.5f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(false, 45)]
    [InlineData(true, 100)]
    public void GreenLightHurtsOnlyAPlayerWhoStandsStill(bool walk, int health)
    {
        var (host, me, _) = Mutant("Gambit", new Vector3(0f, 0f, 6f));
        Deal(host, HouseEdgeRule.Green);
        host.Run(2f);
        // A player who stands still for all 5 s ends at 45; one who moves 1 unit at 2 s ends at
        // 100.
        if (walk) me.transform.position = new Vector3(1f, 0f, 0f);
        host.Run(3f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(0f, 45)]
    [InlineData(-7f, 100)]
    public void BlackHitsOnlyWithinTheRuleRadius(float z, int health)
    {
        // The player at z = 0 is 6 units from the Gambit and is hit, while at z = -7 it is 13
        // units away and is spared, so the rule radius lies between 6 and 13.
        var (host, me, _) = Mutant("Gambit", new Vector3(0f, 0f, 6f), player: new Vector3(0f, 0f, z));
        Deal(host, HouseEdgeRule.Black);
        host.Run(1.5f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(HouseEdgeRule.White, -1f)]
    [InlineData(HouseEdgeRule.Gold, 1f)]
    public void WhiteLaunchesThePlayerOutAndGoldPullsItIn(int colour, float towards)
    {
        var (host, me, _) = Mutant("Gambit", new Vector3(0f, 0f, 6f));
        Deal(host, colour);
        host.Run(1.3f);
        // The Gambit stands at +z; White throws towards -z, Gold towards +z.
        Assert.True(me.rb.velocity.z * towards > 1f || me.transform.position.z * towards > 1f);
        Assert.Equal(100, Health(me));
    }

    [Fact]
    public void BlackoutDimsNearbyLightsWhileItHuntsAndGivesThemBack()
    {
        var (host, _, parent) = Mutant("Robe", new Vector3(0f, 0f, 6f));
        Assert.Equal("Blackout", parent.enemyName);
        Light near = host.AddLight(new Vector3(2f, 0f, 6f), 2f);
        Light far = host.AddLight(new Vector3(0f, 0f, 40f), 1f);
        // The mutant's own glow is picked out with FusionShared.IsMutationGlow, and its intensity
        // must stay unchanged while other lights are dimmed.
        Light glow = parent.GetComponentsInChildren<Light>().First(FusionShared.IsMutationGlow);
        float glowIntensity = glow.intensity;
        UnityEngine.AI.NavMeshAgent agent = parent.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>();
        host.SetState("Robe", "Attack");
        host.Run(0.1f);
        // The light 2 units from the Robe drops to 0.1, the one 34 units away keeps 1, and the
        // agent's speed rises from 3.5 to 3.5 × 1.75 = 6.125 during Attack.
        Assert.Equal(0.1f, near.intensity, 3);
        Assert.Equal(1f, far.intensity);
        Assert.Equal(glowIntensity, glow.intensity);
        Assert.Equal(3.5f * 1.75f, agent.speed, 3);
        // A light that leaves the field gets its intensity back at the next scan.
        near.transform.position = new Vector3(0f, 2.5f, 30f);
        host.Run(0.6f);
        Assert.Equal(2f, near.intensity);
        near.transform.position = new Vector3(2f, 2.5f, 6f);
        host.Run(0.6f);
        Assert.Equal(0.1f, near.intensity, 3);
        // Leaving the hunt restores both the light's intensity of 2 and the base speed of 3.5.
        host.SetState("Robe", "Roam");
        host.Run(0.1f);
        Assert.Equal(2f, near.intensity);
        Assert.Equal(3.5f, agent.speed, 3);
    }

    [Fact]
    public void BlackoutGivesTheLightsBackWhenTheRobeIsGone()
    {
        var (host, _, _) = Mutant("Robe", new Vector3(0f, 0f, 6f));
        Light near = host.AddLight(new Vector3(2f, 0f, 6f), 2f);
        host.SetState("Robe", "TargetPlayer");
        host.Run(0.1f);
        Assert.Equal(0.1f, near.intensity, 3);
        // With the Robe killed, 1 s is enough for the dimmed light to be restored to its intensity
        // of 2.
        host.Kill("Robe");
        host.Run(1f);
        Assert.Equal(2f, near.intensity);
    }

    [Theory]
    [InlineData(false, 50)]
    [InlineData(true, 100)]
    public void ContagionCloudHurtsAPlayerWhoStaysInItUnlessAWallCovers(bool wall, int health)
    {
        var (host, me, parent) = Mutant("Spewer", new Vector3(0f, 0f, 6f), player: new Vector3(0f, 0f, 3f));
        Assert.Equal("Contagion", parent.enemyName);
        // The wall at z = 4.5 stands between the player at z = 3 and the Spewer at z = 6.
        if (wall) GameHost.AddWall(new Vector3(0f, 0f, 4.5f), 4f, 0.4f);
        host.SetState("Spewer", "Puke");
        // One second of warning, then two seconds of exposure.
        host.Run(3.2f);
        Assert.Single(Object.FindObjectsOfType<ContagionSporeCloud>());
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void ContagionLeavesAtMostThreeCloudsPerSpewer()
    {
        var (host, _, _) = Mutant("Spewer", new Vector3(0f, 0f, 6f), player: new Vector3(20f, 0f, 0f));
        string printed = Scene.Printed(() =>
        {
            // Four Puke cycles are run, each 0.2 s long, with the player 20 units away so it is
            // not hurt.
            for (int i = 0; i < 4; i++)
            {
                host.SetState("Spewer", "Puke");
                host.Run(0.1f);
                host.SetState("Spewer", "Idle");
                host.Run(0.1f);
            }
        });
        Assert.Equal(3, Object.FindObjectsOfType<ContagionSporeCloud>().Length);
        // The log tells of each cloud made, and of no puke past the cap.
        Assert.Equal(3, printed.Split("Puke left a spore cloud").Length - 1);
    }

    [Fact]
    public void GrabbingAnInfectedValuableBacklashesOncePerInfection()
    {
        var (host, me, _) = Mutant("Spewer", new Vector3(0f, 0f, 6f), player: new Vector3(10f, 0f, 6f));
        PhysGrabObject first = host.AddValuable(new Vector3(2f, 0f, 6f), 1f);
        host.AddValuable(new Vector3(1f, 0f, 8f), 1f);
        host.AddValuable(new Vector3(0f, 0f, 10f), 1f);
        // From the Spewer at (0, 0, 6) the valuables lie 2, about 2.24, 4 and about 7.81 units
        // away, so the last one is left out of the three nearest.
        PhysGrabObject farthest = host.AddValuable(new Vector3(5f, 0f, 12f), 1f);
        host.SetState("Spewer", "Puke");
        host.Run(0.1f);
        // The three nearest within InfectRadius are infected.
        Assert.NotNull(first.transform.Find("LorratoContagionInfection"));
        Assert.Null(farthest.transform.Find("LorratoContagionInfection"));
        GameHost.Grab(me, farthest);
        host.Run(0.1f);
        // Grabbing the uninfected valuable costs no health.
        Assert.Equal(100, Health(me));
        GameHost.Release(me, Vector3.zero);
        GameHost.Grab(me, first);
        host.Run(0.1f);
        Assert.Equal(50, Health(me));
        // The first grab of an infected valuable costs 50 and removes its infection marker, so the
        // second grab of the same valuable leaves health at 50.
        Assert.Null(first.transform.Find("LorratoContagionInfection"));
        GameHost.Release(me, Vector3.zero);
        host.Run(0.2f);
        GameHost.Grab(me, first);
        host.Run(0.1f);
        Assert.Equal(50, Health(me));
    }
}
