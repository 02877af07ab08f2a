using System;
using System.Collections.Generic;
using System.Linq;
using Lorrato.MergedEnemyMod.Example;
using UnityEngine;
using Xunit;
using static Lorrato.MergedEnemyMod.Tests.Scene;

namespace Lorrato.MergedEnemyMod.Tests;

/// Boomday Boy, Meltdown Crew, Snatcher and Ricochet at a surge level.
public class FusionsATests
{
    private static int Explosions(string printed) => printed.Split('\n').Count(l => l.StartsWith("[Game] Explosion at"));

    [Fact]
    public void BoomdayFuseBlastHurtsAPlayerInRangeAndGoesOffAgainAfterTheCooldown()
    {
        Host host = Start();
        host.AddPlayer(new Vector3(0f, 0f, 2f), true);
        EnemyParent boy = host.Spawn("Birthday Boy", new Vector3(0f, 0f, 3f))[0];
        Assert.Equal("Boomday Boy", boy.enemyName);
        // The fuse burns 2.25 s before the core blast (55).
        host.Run(2.1f);
        Assert.Equal(100, Hp(host));
        host.Run(0.3f);
        Assert.Equal(45, Hp(host));
        // It survives its own blast; the next fuse is lit only after the 3.5 s cooldown.
        EnemyHealth health = boy.GetComponentInChildren<EnemyHealth>(true);
        Assert.Equal(health.health, health.healthCurrent);
        host.Run(5.4f);
        Assert.Equal(45, Hp(host));
        host.Run(0.4f);
        Assert.Equal(0, Hp(host));
    }

    [Theory]
    [InlineData(true, 70, 2)]
    [InlineData(false, 100, 1)]
    public void BoomdayBalloonExplodesForAPlayerAndOnlyPopsForAnEnemy(bool player, int health, int balloonsLeft)
    {
        Host host = Start();
        // A player at (0, 0, 3.5) touches the middle balloon; an Animal there pops two.
        host.AddPlayer(new Vector3(0f, 0f, player ? 3.6f : 30f), true);
        EnemyBirthdayBoy boy = host.Spawn("Birthday Boy", new Vector3(0f, 0f, 3f))[0].GetComponentInChildren<EnemyBirthdayBoy>();
        if (!player) host.Spawn("Animal", new Vector3(-0.5f, 0f, 3.5f));
        string printed = Scene.Printed(() => host.Run(0.5f));
        Assert.Equal(player ? 1 : 0, Explosions(printed));
        Assert.Equal(health, Hp(host));
        Assert.Equal(balloonsLeft, boy.balloons.Count);
    }

    [Fact]
    public void BoomdayDeathBlastSetsOffTheBalloonChain()
    {
        Host host = Start();
        host.AddPlayer(new Vector3(0f, 0f, 2f), true);
        EnemyBirthdayBoy boy = host.Spawn("Birthday Boy", new Vector3(0f, 0f, 3f))[0].GetComponentInChildren<EnemyBirthdayBoy>();
        host.Run(0.5f);
        List<GameObject> balloons = boy.balloons.Values.ToList();
        string printed = Scene.Printed(() => { host.Kill("Birthday Boy"); host.Run(0.5f); });
        // The core blast and then the three balloons, one after another.
        Assert.Equal(4, Explosions(printed));
        Assert.Equal(45, Hp(host));
        Assert.All(balloons, b => Assert.True(b == null));
    }

    [Fact]
    public void MeltdownThrowAddsASlowAndAFastHeadThatChaseAndDetonate()
    {
        Host host = Start();
        host.AddPlayer(new Vector3(0f, 0f, -25f), true);
        host.Spawn("Cleanup Crew", new Vector3(0f, 0f, 10f));
        host.Run(0.1f);
        host.SetState("Cleanup Crew", "Throw");
        host.Run(2f);
        MeltdownExtraHead[] heads = UnityEngine.Object.FindObjectsOfType<MeltdownExtraHead>();
        Assert.Equal(2, heads.Length);
        // Horizontal speeds are BaseHeadSpeed (4) x 0.5 and x 2, both toward the player.
        float[] speeds = heads.Select(h => { Vector3 v = h.GetComponent<Rigidbody>().velocity; v.y = 0f; return v.magnitude; }).OrderBy(s => s).ToArray();
        Assert.Equal(2f, speeds[0], 1);
        Assert.Equal(8f, speeds[1], 1);
        Assert.All(heads, h => Assert.True(h.GetComponent<Rigidbody>().velocity.z < 0f));
        // Staying in Throw adds no more heads; after 7 s of flight they go off and are removed.
        host.Run(4.8f);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MeltdownExtraHead>().Length);
        Assert.Equal(100, Hp(host));
        host.Run(0.4f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MeltdownExtraHead>());
        // Only the fast head reached the player: 75.
        Assert.Equal(25, Hp(host));
    }

    [Fact]
    public void MeltdownHeadsDetonateForEveryClientInARoom()
    {
        Host host = Start(room: "host");
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Cleanup Crew", new Vector3(0f, 0f, 10f));
        host.Run(0.1f);
        host.SetState("Cleanup Crew", "Throw");
        string printed = Scene.Printed(() => host.Run(7.5f));
        // The vanilla head and the two extra heads.
        Assert.Equal(3, Explosions(printed));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MeltdownExtraHead>());
    }

    [Fact]
    public void SnatcherHurtsTheSnatchedPlayerOncePerSnatch()
    {
        Host host = Start(cfg: "[Snatcher]\nDamage = 30\n");
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Hidden", new Vector3(0f, 0f, 2f));
        host.Run(0.1f);
        host.SetState("Hidden", "PlayerPickup");
        host.Run(0.3f);
        Assert.Equal(70, Hp(host));
        // Carrying the player off is the same snatch.
        host.SetState("Hidden", "PlayerMove");
        host.Run(0.3f);
        Assert.Equal(70, Hp(host));
        host.SetState("Hidden", "PlayerRelease");
        host.Run(0.3f);
        host.SetState("Hidden", "PlayerPickup");
        host.Run(0.3f);
        Assert.Equal(40, Hp(host));
    }

    private const string RicochetOnly = "[Mutation]\nDisabledMutants = Deadeye\n";

    [Theory]
    [InlineData(6.4f, 40)]
    [InlineData(-6.4f, 100)]
    public void RicochetHitsAPlayerOnAReflectedLegOnly(float x, int health)
    {
        Host host = Start(cfg: RicochetOnly);
        // The remote player behind the wall is the target; the shot bounces off the wall at z 5.
        host.AddPlayer(new Vector3(3f, 0f, 6f), false);
        host.AddPlayer(new Vector3(x, 0f, -3.05f), true);
        GameHost.AddWall(new Vector3(0f, 0f, 5f), 20f, 0.5f);
        host.Spawn("Huntsman", Vector3.zero);
        Assert.NotNull(host.Enemy("Huntsman").GetComponentInChildren<RicochetFusion>());
        host.Run(0.1f);
        host.SetState("Huntsman", "Shoot");
        // The path is shown for the 0.9 s warning before it fires.
        host.Run(0.8f);
        Assert.Equal(100, Hp(host));
        host.Run(1f);
        Assert.Equal(health, Hp(host));
    }

    [Fact]
    public void RicochetVanillaShotDoesNoDamageOfItsOwn()
    {
        Host host = Start(cfg: RicochetOnly);
        host.AddPlayer(new Vector3(0f, 0f, 6f), true);
        host.Spawn("Huntsman", Vector3.zero);
        host.Run(0.1f);
        host.SetState("Huntsman", "Shoot");
        host.Run(2f);
        // Only the volley's 60, once.
        Assert.Equal(40, Hp(host));
    }
}
