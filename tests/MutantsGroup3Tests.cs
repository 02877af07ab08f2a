/*
 * Exercises seven mutant enemy behaviours by building a scene with Mutant. Mutant returns a host
 * that drives simulated time, the player, and the spawned enemy. Each test pushes the enemy into a
 * state with SetState or Call, advances the clock with Run, and then reads player health, enemy
 * health or battery charge. Effects land only as Run moves time forward, so every assertion
 * follows the Run that covers the expected event. A few tests call static rule helpers directly,
 * without relying on the scene's timing.
 */
using System;
using Lorrato.MergedEnemyMod.Example;
using UnityEngine;
using Xunit;
using static Lorrato.MergedEnemyMod.Tests.Scene;

namespace Lorrato.MergedEnemyMod.Tests;

/// Blood Bank, Power Leech, Railgun, Necromancer, Chatterjaw, Deathlight and Aftershock.
public class MutantsGroup3Tests
{
    /// <summary>
    /// The true argument includes inactive children, so health is still found while the enemy's
    /// object is inactive.
    /// </summary>
    private static EnemyHealth EnemyHealth(EnemyParent parent) => parent.GetComponentInChildren<EnemyHealth>(true);

    [Fact]
    public void BloodBankHealsAndShieldsAlliesThenCollectsTheDebtAfterFeeding()
    {
        // Passing "Power Leech" as the third argument yields a Tick named Blood Bank, as the next
        // line asserts.
        var (host, me, tick) = Mutant("Tick", new Vector3(0f, 0f, 1f), "Power Leech");
        Assert.Equal("Blood Bank", tick.enemyName);
        EnemyHealth ally = EnemyHealth(host.Spawn("Trudge", new Vector3(3f, 0f, 1f))[0]);
        host.Run(0.1f);
        host.Hurt("Trudge", 100);
        // Taken after the hurt, so the later heal is measured against the wounded ally.
        int before = ally.healthCurrent;
        host.SetState("Tick", "Suck");
        host.Run(3.5f);
        host.SetState("Tick", "Idle");
        // Stolen is the player's loss from 100 during the 3.5 s feeding; for example, 20 stolen
        // gives a pulse of ceil(15) = 15, under the cap of 25.
        int stolen = 100 - Health(me);
        host.Run(0.1f);
        // 0.75 per stolen point, at most 25 a pulse; then a 45% shield for 6 s.
        Assert.Equal(before + Math.Min(25, Mathf.CeilToInt(stolen * 0.75f)), ally.healthCurrent);
        int shielded = ally.healthCurrent;
        host.Hurt("Trudge", 100);
        // The shield leaves 55 of the 100 damage, which is 100 × (1 − 0.45).
        Assert.Equal(shielded - 55, ally.healthCurrent);
        // The debt (45) falls due 6 s after the feeding ended.
        host.Run(5.7f);
        Assert.Equal(100 - stolen, Health(me));
        host.Run(0.4f);
        Assert.Equal(100 - stolen - 45, Health(me));
    }

    [Fact]
    public void BloodBankStunCancelsTheDebt()
    {
        var (host, me, _) = Mutant("Tick", new Vector3(0f, 0f, 1f), "Power Leech");
        host.SetState("Tick", "Suck");
        host.Run(1.5f);
        host.SetState("Tick", "Idle");
        int left = Health(me);
        host.Run(2f);
        // Exactly one BloodDebt object exists while the debt is pending.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<BloodDebt>());
        // Stunned before the debt falls due; 6 s later the health is untouched and no BloodDebt
        // remains.
        host.Call("Tick", "Stun", "1");
        host.Run(6f);
        Assert.Equal(left, Health(me));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<BloodDebt>());
    }

    [Fact]
    public void PowerLeechDrainsBatteriesInRangeUntilStunned()
    {
        var (host, me, tick) = Mutant("Tick", new Vector3(0f, 0f, 1f), "Blood Bank");
        Assert.Equal("Power Leech", tick.enemyName);
        // The second argument marks a battery as carried; this one sits at 30 m, well past 14 m,
        // yet still drains.
        ItemBattery loose = GameHost.AddBattery(new Vector3(3f, 0f, 0f), false);
        ItemBattery carried = GameHost.AddBattery(new Vector3(30f, 0f, 0f), true);
        ItemBattery far = GameHost.AddBattery(new Vector3(20f, 0f, 0f), false);
        host.Run(2f);
        // 25 points a second within 14 m; the carried one counts from its holder.
        Assert.InRange(loose.batteryLife, 48f, 52f);
        Assert.InRange(carried.batteryLife, 48f, 52f);
        // At 20 m this loose battery is outside the radius and keeps its full charge.
        Assert.Equal(100f, far.batteryLife);
        host.Call("Tick", "Stun", "1");
        float stunned = loose.batteryLife;
        host.Run(0.9f);
        // No drain at all during the 0.9 s of stun.
        Assert.Equal(stunned, loose.batteryLife);
        // Once the stun ends, a holder who left the radius keeps the charge.
        me.transform.position = new Vector3(30f, 0f, 0f);
        float held = carried.batteryLife;
        host.Run(1f);
        Assert.Equal(held, carried.batteryLife);
        // By now more than 1 s has passed since the stun, and the loose battery is draining again.
        Assert.True(loose.batteryLife < stunned);
    }

    [Fact]
    public void PowerLeechMeasuresAnEquippedBatteryFromALivingHolder()
    {
        var (host, me, _) = Mutant("Tick", new Vector3(0f, 0f, 1f), "Blood Bank");
        ItemBattery carried = GameHost.AddBattery(new Vector3(50f, 0f, 0f), true);
        // A radius of 1 m still reaches a battery placed 50 m away while it is carried; once the
        // holder is disabled, InRange returns false.
        Assert.True(PowerLeechFusion.InRange(carried, Vector3.zero, 1f));
        me.isDisabled = true;
        Assert.False(PowerLeechFusion.InRange(carried, Vector3.zero, 1f));
    }

    /// <summary>
    /// Returns the damage a Rugrat throw of a valuable deals to the player, with the given mutant
    /// disabled.
    /// </summary>
    private static int ThrowDamage(string disabled)
    {
        var (host, me, _) = Mutant("Rugrat", new Vector3(0f, 0f, 6f), disabled);
        host.AddValuable(new Vector3(0f, 0f, 5f), 1f);
        // A large pool keeps the amplified hit from being clipped at zero health.
        me.playerHealth.health = 1000;
        host.Run(0.1f);
        host.SetState("Rugrat", "Throw");
        host.Run(1.5f);
        return 1000 - Health(me);
    }

    [Fact]
    public void RailgunThrowFliesFasterAndHitsNineTimesHarder()
    {
        // The first call disables Railgun and the second disables nothing; the assertion expects
        // the second to hit far harder.
        int plain = ThrowDamage("Railgun");
        int railgun = ThrowDamage(null);
        Assert.True(plain > 0);
        // 9x the impact and 1.75x the speed (the stand-in's hit grows with speed; the plain
        // throw slows on the floor, so only a lower bound holds).
        Assert.True(railgun > plain * 9 * 1.4f, plain + " " + railgun);
    }

    [Fact]
    public void NecromancerSummonsHurtAVisiblePlayerAndSpareOneBehindCover()
    {
        var (host, me, parent) = Mutant("Headgrab", new Vector3(0f, 0f, 8f));
        Assert.Equal("Necromancer", parent.enemyName);
        host.Run(4.2f);
        // Two hands at the player's feet (20 each) after their 1 s warning.
        Assert.Equal(60, Health(me));
        host.Run(2.5f);
        // A further 2.5 s of summons costs at least 25 more.
        Assert.True(Health(me) <= 35);

        (host, me, _) = Mutant("Headgrab", new Vector3(0f, 0f, 8f));
        // The wall stands between the player and the Necromancer at 8 m, so 7 s pass with no
        // damage.
        GameHost.AddWall(new Vector3(0f, 0f, 4f), 6f, 0.5f);
        host.Run(7f);
        Assert.Equal(100, Health(me));
    }

    [Fact]
    public void NecromancerRevivesOnceAtHalfHealthUnlessTheRitualIsHit()
    {
        var (host, me, parent) = Mutant("Headgrab", new Vector3(0f, 0f, 8f));
        // Moving the player far off keeps summons from touching it while the revive is timed.
        me.transform.position = new Vector3(40f, 0f, 40f);
        host.Run(0.5f);
        host.Kill("Headgrab");
        host.Run(3.2f);
        EnemyHealth health = EnemyHealth(parent);
        // Integer division; a maximum of 101 would revive at 50.
        Assert.Equal(health.health / 2, health.healthCurrent);
        host.Kill("Headgrab");
        host.Run(0.5f);
        // A second kill stays final, so the revive happens only once.
        Assert.Equal(0, health.healthCurrent);

        (host, _, parent) = Mutant("Headgrab", new Vector3(0f, 0f, 8f));
        host.Run(0.5f);
        host.Kill("Headgrab");
        host.Run(1f);
        // One point of damage 1 s into the ritual is enough to stop the revive.
        host.Hurt("Headgrab", 1);
        host.Run(3f);
        Assert.Equal(0, EnemyHealth(parent).healthCurrent);
    }

    [Theory]
    [InlineData(null, 35)]
    [InlineData("crouch", 100)]
    [InlineData("aside", 100)]
    public void ChatterjawBitesTheStandingPlayerInItsWedge(string dodge, int health)
    {
        var (host, me, parent) = Mutant("Headman", new Vector3(0f, 0f, 5f));
        Assert.Equal("Chatterjaw", parent.enemyName);
        host.SetState("Headman", "Chase");
        host.Run(3.5f);
        // Sets the player's isCrouching field by name.
        if (dodge == "crouch") ReworkAccess.Write(me, "isCrouching", true);
        // Six metres sideways at the same depth leaves the wedge.
        if (dodge == "aside") me.transform.position = new Vector3(6f, 0f, 5f);
        host.Run(1.5f);
        // A standing player loses 65 to the bite; a dodging player loses nothing.
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void ChatterjawWaitsForTheChase()
    {
        var (host, me, _) = Mutant("Headman", new Vector3(0f, 0f, 5f));
        // Without the Chase state, 6 s pass harmlessly.
        host.Run(6f);
        Assert.Equal(100, Health(me));
        // Contact is checked with fixed inputs; only the first set of values is accepted.
        Assert.True(ChatterjawRules.Contact(8.5f, 0.43f, 2.2f, false));
        Assert.False(ChatterjawRules.Contact(8.6f, 1f, 0f, false));
        Assert.False(ChatterjawRules.Contact(4f, 0.4f, 0f, false));
        Assert.False(ChatterjawRules.Contact(0.2f, 1f, 0f, false));
    }

    [Fact]
    public void DeathlightLungesCarriesAndSlamsForTheConfigDamage()
    {
        var (host, me, parent) = Mutant("Oogly", new Vector3(0f, 0f, 8f));
        Assert.Equal("Deathlight", parent.enemyName);
        host.Run(2.5f);
        host.SetState("Oogly", "StareTell");
        host.Run(5f);
        // Seventy damage lands within 5 s of entering StareTell.
        Assert.Equal(100 - 70, Health(me));
    }

    [Fact]
    public void DeathlightStareBurnsAFloorStripThatHurtsOncePerSecond()
    {
        var (host, me, parent) = Mutant("Oogly", new Vector3(0f, 0f, 5f));
        host.SetState("Oogly", "Stare");
        host.Run(0.3f);
        // MovePosition applies on the next physics step, so the run that follows is needed before
        // Idle.
        parent.GetComponentInChildren<EnemyOogly>().rb.MovePosition(new Vector3(0f, 1.2f, 0.5f));
        host.Run(0.4f);
        host.SetState("Oogly", "Idle");
        // Harmless for 0.8 s, then 20 a second.
        host.Run(0.5f);
        Assert.Equal(100, Health(me));
        host.Run(1.6f);
        // Forty lost over the next 1.6 s is two ticks of 20, one per second.
        Assert.Equal(60, Health(me));
    }

    [Theory]
    [InlineData(0f, 40)]
    [InlineData(6f, 100)]
    public void AftershockClapHitsPlayersLeftInTheCorridor(float aside, int health)
    {
        var (host, me, parent) = Mutant("Loom", Vector3.zero);
        Assert.Equal("Aftershock", parent.enemyName);
        me.transform.position = new Vector3(0f, 0f, 5f);
        PhysGrabObject valuable = host.AddValuable(new Vector3(0.5f, 0f, 5f), 1f);
        // Holding a valuable lets the test check that the clap breaks the grab.
        GameHost.Grab(me, valuable);
        host.SetState("Loom", "Attack");
        host.Run(1f);
        // After a 1 s wind-up, the player stays in line or steps 6 m aside before the clap.
        me.transform.position = new Vector3(aside, 0f, 5f);
        host.Run(1.3f);
        Assert.Equal(health, Health(me));
        // A caught player drops the grab and can't grab again for 1.8 s.
        Assert.Equal(aside == 0f, !valuable.grabbed);
        GameHost.Grab(me, valuable);
        // The regrab succeeds only for the player who stepped aside.
        Assert.Equal(aside != 0f, valuable.grabbed);
    }

    [Fact]
    public void AftershockNeedsAClearTargetAndClapsOnlyOnEnteringAttack()
    {
        var (host, me, _) = Mutant("Loom", Vector3.zero);
        me.transform.position = new Vector3(0f, 0f, 5f);
        // A wall between the Loom at the origin and the player at 5 m leaves no clear target.
        GameHost.AddWall(new Vector3(0f, 0f, 3f), 4f, 0.5f);
        host.SetState("Loom", "Attack");
        host.Run(3f);
        Assert.Equal(100, Health(me));

        (host, me, _) = Mutant("Loom", Vector3.zero);
        me.transform.position = new Vector3(0f, 0f, 5f);
        host.SetState("Loom", "Attack");
        host.Run(5f);
        // Sixty lost once in 5 s of Attack shows the clap does not repeat while the state holds.
        Assert.Equal(40, Health(me));
    }

    [Fact]
    public void TickVariantFollowsTheEnabledMutants()
    {
        Assert.Equal(2, MutationRules.TickVariant(7, false, true));
        Assert.Equal(1, MutationRules.TickVariant(7, true, false));
        // With both flags false, the result is 0.
        Assert.Equal(0, MutationRules.TickVariant(7, false, false));
    }
}
