/*
 * Each mutant test starts at level 5 through Level5, forces the base enemy's state, and sometimes
 * moves the player between Run slices. It then compares Health against a figure worked out from
 * that mutant's damage and timing. The last three tests call ReworkRules, AttackGeometry and a
 * received RPC directly, pinning the charge distance, ring-crossing rules and event filtering that
 * the attacks rely on. The guest test relies on call order: the master's room properties must be
 * applied before the wave event is delivered.
 */
using System;
using Lorrato.MergedEnemyMod.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static Lorrato.MergedEnemyMod.Tests.Scene;

namespace Lorrato.MergedEnemyMod.Tests;

/// Belladonna, Flambe, Redline, Singularity, Faultline, Kaleidoscope and Resonance, each started
/// at level 5 (a surge level) as the example does, and the rules they rest on.
public class MutantsGroup2Tests
{
    /// <summary>
    /// Health is set after AddPlayer, so a test can start above 100. Several tests start at 300 so
    /// that two hits can be told apart.
    /// </summary>
    private static (Host, PlayerAvatar) Level5(Vector3 player, int health = 100)
    {
        Host host = Scene.Start(level: 5);
        PlayerAvatar me = host.AddPlayer(player, true);
        me.playerHealth.health = health;
        return (host, me);
    }

    [Theory]
    [InlineData(false, 55)]
    [InlineData(true, 100)]
    public void BelladonnaBellRingHitsOnceAndCoverStopsIt(bool wall, int health)
    {
        var (host, me) = Level5(new Vector3(0f, 0f, 3f));
        // A wall at z = 4.5 stands between the player at 3 and Bella at 6, so the ring is blocked
        // and health stays 100. Without it, one 45 hit leaves 55.
        if (wall) GameHost.AddWall(new Vector3(0f, 0f, 4.5f), 4f, 0.5f);
        Assert.Equal("Belladonna", host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0].enemyName);
        host.SetState("Bella", "Attack");
        host.Run(3f);
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void BelladonnaRingsOncePerAggressiveSpellAndEchoesFromValuables()
    {
        // Out of the 10 m bell ring, inside the 6 m echo ring of a valuable 5 m away.
        var (host, me) = Level5(new Vector3(13f, 0f, 6f));
        host.AddValuable(new Vector3(8f, 0f, 6f), 1f);
        host.Spawn("Bella", new Vector3(0f, 0f, 6f));
        host.SetState("Bella", "Attack");
        host.Run(3f);
        // The echo from the valuable hits once for 45. Turning is not an aggressive spell, so no
        // new ring follows.
        Assert.Equal(55, Health(me));
        host.SetState("Bella", "Turning");
        host.Run(3f);
        Assert.Equal(55, Health(me));
        host.SetState("Bella", "Idle");
        host.Run(0.1f);
        host.SetState("Bella", "Attack");
        host.Run(3f);
        // Passing through Idle starts a new spell, and its echo takes 55 down to 10.
        Assert.Equal(10, Health(me));
    }

    [Fact]
    public void BelladonnaRamUsesAttackDamage()
    {
        var (host, me) = Level5(new Vector3(0f, 0f, 1.8f));
        host.Spawn("Bella", new Vector3(0f, 0f, 1f));
        host.SetState("Bella", "Attack");
        host.Run(0.4f);
        // Standing 0.8 m in front of Bella, the ram lands within 0.4 s for 60, leaving 40.
        Assert.Equal(40, Health(me));
    }

    [Fact]
    public void BelladonnaDividesEachRolledWaitOnceByTheAngerMultiplier()
    {
        var (host, _) = Level5(new Vector3(0f, 0f, 1.8f));
        EnemyTricycle bella = host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0].GetComponentInChildren<EnemyTricycle>();
        host.Run(0.5f);
        // With an anger multiplier of 2.5, the bell delay becomes 0.9 / 2.5 = 0.36 and the attack
        // cooldown becomes 2 / 2.5 = 0.8.
        Assert.Equal(0.9f / 2.5f, ReworkAccess.Read(bella, "bellRingDelay", 0f), 3);
        Assert.Equal(2f / 2.5f, ReworkAccess.Read(bella, "attackCooldown", 0f), 3);
        ReworkAccess.Write(bella, "attackCooldown", 3f);
        host.Run(0.5f);
        // A fresh roll of 3 is divided only once, to 1.2, and half a second later it is not
        // divided again.
        Assert.Equal(3f / 2.5f, ReworkAccess.Read(bella, "attackCooldown", 0f), 3);
    }

    [Fact]
    public void FlambeVolleyThrowsFourGrenadesOnTheConfiguredFuseThatSpareEnemies()
    {
        // The player starts 16.5 m behind the Chef, and the Animal sits 15 m to the side.
        var (host, me) = Level5(new Vector3(0f, 0f, -10.5f));
        Plugin.FlambeGrenadeFuse.Value = 2f;
        Assert.Equal("Flambe", host.Spawn("Chef", new Vector3(0f, 0f, 6f))[0].enemyName);
        EnemyHealth animal = host.Spawn("Animal", new Vector3(15f, 0f, 6f))[0].GetComponentInChildren<EnemyHealth>();
        host.Run(0.1f);
        host.SetState("Chef", "GrenadeVolley");
        host.Run(0.1f);
        ItemGrenade[] grenades = UnityEngine.Object.FindObjectsOfType<ItemGrenade>();
        Assert.Equal(4, grenades.Length);
        Assert.All(grenades, g => Assert.Equal(2f, g.tickTime));
        host.Run(1.8f);
        Assert.Equal(100, Health(me));
        host.Run(0.4f);
        // The fuse is 2 s, so health is still 100 at 1.9 s after the volley and 0 by 2.3 s. The
        // Animal keeps full health throughout.
        Assert.Equal(0, Health(me));
        Assert.Equal(animal.health, animal.healthCurrent);

        // The same shop grenade, not thrown by a Flambe, does hurt the enemy.
        GameObject plain = UnityEngine.Object.Instantiate(Plugin.GetGrenadeItem().prefab.Prefab, new Vector3(15f, 0f, 6f), Quaternion.identity);
        plain.GetComponent<Rigidbody>().isKinematic = true;
        plain.GetComponent<ItemToggle>().ToggleItem(true, -1);
        host.Run(3.2f);
        Assert.True(animal.healthCurrent < animal.health);
    }

    [Theory]
    [InlineData(0f, 165)]   // charge 60 and trail 75
    [InlineData(1.3f, 225)] // past the charge's 1.2 m, inside the trail's 1.5 m
    [InlineData(2f, 300)]
    public void RedlineChargesAtThePlayerThenItsTrailExplodes(float aside, int health)
    {
        // The Reaper starts 10 m straight ahead. After 0.4 s the player steps aside, so with 0
        // both the 60 charge and the 75 trail hit, for 165. With 1.3 only the trail hits, for 225.
        // With 2 nothing hits.
        var (host, me) = Level5(Vector3.zero, 300);
        Assert.Equal("Redline", host.Spawn("Reaper", new Vector3(0f, 0f, 10f))[0].enemyName);
        host.SetState("Reaper", "Detecting");
        host.Run(0.4f); // the direction is fixed when the warning starts
        me.transform.position = new Vector3(aside, 0f, 0f);
        host.Run(6f);
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void RedlineChargeStopsAtAWall()
    {
        var (host, me) = Level5(Vector3.zero);
        GameHost.AddWall(new Vector3(0f, 0f, 5f), 4f, 0.5f);
        host.Spawn("Reaper", new Vector3(0f, 0f, 10f));
        host.SetState("Reaper", "Detecting");
        host.Run(6f);
        Assert.Equal(100, Health(me));
        // The Reaper ends its charge on its own side of the wall at z = 5.
        Assert.True(host.Enemy("Reaper").Enemy.transform.position.z > 5.25f);
    }

    [Fact]
    public void SingularityPullsThenSlingshotsItsOrbitAtThePlayer()
    {
        // 9 m out: inside the 10 m well, beyond the plain Bowtie's 8 m yell push.
        var (host, me) = Level5(new Vector3(0f, 0f, -3f));
        PhysGrabObject valuable = host.AddValuable(new Vector3(3f, 0f, 6f), 1f);
        Assert.Equal("Singularity", host.Spawn("Bowtie", new Vector3(0f, 0f, 6f))[0].enemyName);
        host.SetState("Bowtie", "HornFX");
        host.Run(2f);
        // During HornFX the player is pulled toward the Bowtie, moving past z = −2.5 from −3
        // without being hurt.
        Assert.True(me.transform.position.z > -2.5f);
        Assert.Equal(100, Health(me));
        host.SetState("Bowtie", "Idle");
        host.Run(0.04f);
        Vector3 aim = me.transform.position + Vector3.up - valuable.transform.position;
        // Within 0.04 s of Idle, the orbiting valuable moves faster than 10 m/s and within about
        // 25° of the line toward the player's chest.
        Assert.True(valuable.rb.velocity.magnitude > 10f && Vector3.Dot(valuable.rb.velocity.normalized, aim.normalized) > 0.9f);
        host.Run(1.5f);
        Assert.True(Health(me) < 100);
    }

    [Theory]
    [InlineData(0f, 0f, 60)]
    [InlineData(1.5f, 0f, 100)] // between the centre and the 38° branch
    [InlineData(0f, 3f, 100)]   // a wall cuts the crack short
    public void FaultlineCrackHurtsWhoStandsOnItAfterTheWarning(float aside, float wall, int health)
    {
        // The player stands 5 m in front of the Trudge and is moved sideways only after Blast is
        // forced.
        var (host, me) = Level5(new Vector3(0f, 0f, 1f));
        if (wall > 0f) GameHost.AddWall(new Vector3(0f, 0f, wall), 3f, 0.3f);
        Assert.Equal("Faultline", host.Spawn("Trudge", new Vector3(0f, 0f, 6f))[0].enemyName);
        host.Run(0.1f);
        host.SetState("Trudge", "Blast");
        host.Run(0.1f);
        me.transform.position = new Vector3(aside, 0f, 1f);
        host.Run(0.6f);
        Assert.Equal(100, Health(me)); // still the 0.8 s warning
        host.Run(1f);
        // A hit takes 40, leaving 60, and the next hit leaves 20.
        Assert.Equal(health, Health(me));
        if (health < 100)
        {
            host.Run(0.6f); // the next hit after the 1.25 s cooldown
            Assert.Equal(20, Health(me));
        }
    }

    [Theory]
    [InlineData(2f, 60)]
    [InlineData(-8f, 100)]
    public void KaleidoscopeSweepsAtTheBeamImpact(float moveTo, int health)
    {
        var (host, me) = Level5(new Vector3(0f, 0f, 2f));
        Assert.Equal("Kaleidoscope", host.Spawn("Clown", new Vector3(0f, 0f, 8f))[0].enemyName);
        host.Run(0.1f);
        host.SetState("Clown", "AimTrain");
        host.Run(0.3f);
        // After 0.3 s of aiming, the player moves. Standing at z = 2 takes a 40 sweep, while z =
        // −8 escapes it.
        me.transform.position = new Vector3(0f, 0f, moveTo);
        host.Run(2.8f);
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void KaleidoscopeKeepsAtMostTwoSweeps()
    {
        var (host, _) = Level5(Vector3.zero);
        host.Spawn("Clown", new Vector3(0f, 0f, 8f));
        // Three prism RPCs are sent in a row, and only two sweeps remain afterwards.
        for (int i = 0; i < 3; i++) host.Call("Clown", "KaleidoscopePrismRPC", "0,0,0", "0,0,1", "1");
        host.Run(0.02f);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<KaleidoscopePrismSweep>().Length);
    }

    [Theory]
    [InlineData(false, 245)]
    [InlineData(true, 190)] // the wave comes back off the wall and hits again
    public void ResonanceWaveHitsOncePerLeg(bool wall, int health)
    {
        // One pass of the wave takes 55, leaving 245. A wall at z = −4 sends it back past the
        // player for a second 55, leaving 190.
        var (host, me) = Level5(new Vector3(0f, 0f, 2f), 300);
        if (wall) GameHost.AddWall(new Vector3(0f, 0f, -4f), 10f, 0.4f);
        Assert.Equal("Resonance", host.Spawn("Upscream", new Vector3(0f, 0f, 6f))[0].enemyName);
        host.Run(0.1f);
        host.SetState("Upscream", "Upscream");
        host.Run(5f);
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void ResonanceSkipsTheNativeScreamPush()
    {
        var (host, me) = Level5(new Vector3(0f, 0f, 4f));
        host.Spawn("Upscream", new Vector3(0f, 0f, 6f));
        host.Run(0.1f);
        host.SetState("Upscream", "Upscream");
        host.Run(0.5f);
        // After half a second the player is still within 0.01 of the start, so no scream push was
        // applied.
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 4f), me.transform.position) < 0.01f);
    }

    [Fact]
    public void GuestBuildsTheMastersWaveOnceAndDropsOthersEvents()
    {
        Host host = Scene.Start(level: 5, room: "guest");
        PlayerAvatar me = host.AddPlayer(new Vector3(0f, 0f, 2f), true);
        EnemyParent parent = host.Spawn("Upscream", new Vector3(0f, 0f, 6f))[0];
        var master = new MutationGenerationSettings(PhotonNetwork.MasterClient.ActorNumber, 1f, 1f, 6, 5, "");
        // The guest accepts the master's settings, with a chance of 1, so the Upscream becomes
        // Resonance.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { MutationHostSync.RoomPropertyKey, master.ToWire() } });
        host.Run(0.1f);
        Assert.Equal("Resonance", parent.enemyName);
        PhotonView view = parent.GetComponentInChildren<ResonanceFusion>().GetComponent<PhotonView>();
        // The wave path runs from the Upscream at z = 6 to z = −18 at a height of 0.7, crossing
        // the player at z = 2.
        Vector3[] path = { new Vector3(0f, 0.7f, 6f), new Vector3(0f, 0.7f, -18f) };
        void Deliver(Photon.Realtime.Player from, int serial) =>
            view.HostReceiveRPC("ReworkEventRPC", from, 1, serial, path, Array.Empty<int>(), ReworkAccess.Now, 0f);

        // An event from the local, non-master player is dropped, so health stays 100.
        Deliver(PhotonNetwork.LocalPlayer, 1);
        host.Run(2.5f);
        Assert.Equal(100, Health(me));
        Deliver(PhotonNetwork.MasterClient, 2);
        // The master's event arrives twice with serial 2, but only one wave is built: 100 − 55 =
        // 45.
        Deliver(PhotonNetwork.MasterClient, 2);
        host.Run(2.5f);
        Assert.Equal(45, Health(me));
    }

    [Fact]
    public void ChargeCoversNineteenAndAHalfMetresAfterTheWarning()
    {
        float total = 0f;
        // Summing each 0.02 s step until ChargeFinished gives 19.5 m. Before ChargeWarning, a step
        // covers no distance.
        for (double age = 0; !ReworkRules.ChargeFinished(age); age += 0.02) total += ReworkRules.ChargeDistance(age, 0.02f);
        Assert.Equal(19.5f, total, 1);
        Assert.Equal(0f, ReworkRules.ChargeDistance(ReworkRules.ChargeWarning - 0.01, 0.02f));
    }

    [Fact]
    public void RingSparesAJumperAndIsNotSkippedByALongFrame()
    {
        // The ring values are the same in all three calls. At 3 m with 1.2 as the second argument
        // (a jumper), the ring misses. At 3 m with 0, it hits even though the ring grows from 2 to
        // 4 in one call. At 5 m, past 4, it misses.
        Assert.False(AttackGeometry.ExpandingRingCrossed(3f, 1.2f, 2f, 4f, 0.35f, -0.6f, 0.65f));
        Assert.True(AttackGeometry.ExpandingRingCrossed(3f, 0f, 2f, 4f, 0.35f, -0.6f, 0.65f));
        Assert.False(AttackGeometry.ExpandingRingCrossed(5f, 0f, 2f, 4f, 0.35f, -0.6f, 0.65f));
    }
}
