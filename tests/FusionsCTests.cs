using System;
using Lorrato.MergedEnemyMod.Example;
using UnityEngine;
using Xunit;
using static Lorrato.MergedEnemyMod.Tests.Scene;

namespace Lorrato.MergedEnemyMod.Tests;

/// Heartbreak, Parallax's echo, Fenrir and the Hydroshock, Flashpoint, Scrambler, Crossfire, Barrage
/// and Effigy hazards.
public class FusionsCTests
{
    /// Runs frames until the condition holds, at most for that long.
    private static void RunUntil(Host host, Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 0.02f) host.Run(0.02f);
        Assert.True(done());
    }

    /// A Wesley enemy 'at' metres ahead mutates; runs until its first hazard stands. A wall, when
    /// given, is 4 m wide and 0.5 m deep.
    private static (Host, PlayerAvatar) Hazard<T>(string enemy, float at, string mutant, Vector3? wall = null) where T : UnityEngine.Object
    {
        Host host = Scene.Start(level: 5, wesley: true);
        PlayerAvatar me = host.AddPlayer(Vector3.zero, true);
        if (wall.HasValue) GameHost.AddWall(wall.Value, 4f, 0.5f);
        Assert.Equal(mutant, host.Spawn(enemy, new Vector3(0f, 0f, at))[0].enemyName);
        RunUntil(host, () => UnityEngine.Object.FindObjectsOfType<T>().Length > 0, 8f);
        return (host, me);
    }

    [Theory]
    [InlineData(false, 40)]
    [InlineData(true, 100)]
    public void HeartbreakHurtsAPlayerStillInTheHeart(bool leave, int health)
    {
        var (host, me, parent) = Mutant("Heart Hugger", new Vector3(0f, 0f, 6f));
        Assert.Equal("Heartbreak", parent.enemyName);
        // First cast 3 s after spawn, at the player's feet; it breaks 1.4 s later.
        RunUntil(host, () => UnityEngine.Object.FindObjectsOfType<HeartbreakMark>().Length > 0, 4f);
        if (leave) me.transform.position = new Vector3(5f, 0f, 0f);
        host.Run(1.6f);
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void HeartbreakNativeHugDoesNoDamage()
    {
        var (host, me, _) = Mutant("Heart Hugger", new Vector3(0f, 0f, -0.6f));
        host.SetState("Heart Hugger", "Hug");
        host.Run(2f);
        Assert.Equal(100, Health(me));
    }

    [Theory]
    [InlineData(0f, 35)]
    [InlineData(3f, 100)]
    public void ParallaxTeleportLeavesAnEchoThatStrikesItsPath(float stepAside, int health)
    {
        var (host, me, parent) = Mutant("Shadow Child", new Vector3(0f, 0f, 8f));
        Assert.Equal("Parallax", parent.enemyName);
        host.Call("Shadow Child", "TeleportEffectRPC", "0,0,8", "true");
        host.Run(0.5f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ParallaxEcho>());
        me.transform.position = new Vector3(stepAside, 0f, 0f);
        host.Run(1.5f);
        Assert.Equal(health, Health(me));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ParallaxEcho>());
    }

    [Fact]
    public void ParallaxEchoOnlyAtTheDepartureAndGoneWithItsSource()
    {
        Assert.False(ReworkRules.ShouldLeaveEcho(false, true, true));
        var (host, me, _) = Mutant("Shadow Child", new Vector3(0f, 0f, 8f));
        // The game's own teleport, which sends the departure effect.
        host.SetState("Shadow Child", "TeleportOut");
        host.Run(0.1f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ParallaxEcho>());
        host.Kill("Shadow Child");
        host.Run(1.5f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ParallaxEcho>());
        Assert.Equal(100, Health(me));
    }

    [Fact]
    public void FenrirHoldsWithACountdownThenTransformsWithAPlayerOnlyShockwave()
    {
        Host host = Scene.Start(level: 5);
        PlayerAvatar me = host.AddPlayer(new Vector3(0f, 0f, 0.3f), true);
        PlayerAvatar far = host.AddPlayer(new Vector3(0f, 0f, -3f), false);
        EnemyParent elsa = host.Spawn("Elsa", new Vector3(0f, 0f, 1f))[0];
        // A second Elsa that never notices anyone stands inside the shockwave.
        EnemyParent neighbour = host.Spawn("Elsa", new Vector3(0.5f, 0f, 1.5f))[0];
        host.Run(0.1f);
        Assert.Equal("Fenrir", elsa.enemyName);
        EnemyElsa dog = elsa.GetComponentInChildren<EnemyElsa>();
        EnemyHealth neighbourHealth = neighbour.GetComponentInChildren<EnemyHealth>();
        int neighbourBefore = neighbourHealth.healthCurrent;

        host.SetState("Elsa", "Notice");
        host.Run(1f);
        Assert.Contains("FLEE 3", GUI.FrameLabels);
        // It may not transform early: it is held in Notice until the countdown ends.
        host.SetState("Elsa", "Transform");
        host.Run(0.1f);
        Assert.Equal(EnemyElsa.State.Notice, dog.currentState);
        Assert.Equal(100, Health(me));

        host.Run(2.6f);
        Assert.Equal(EnemyElsa.State.Transform, dog.currentState);
        Assert.Equal(100 - Plugin.ElsaTransformBlastDamage.Value, Health(me));
        Assert.Equal(100, Health(far));
        Assert.Equal(neighbourBefore, neighbourHealth.healthCurrent);
        Assert.Equal(elsa.GetComponentInChildren<EnemyHealth>().health, elsa.GetComponentInChildren<EnemyHealth>().healthCurrent);
        Assert.DoesNotContain(GUI.FrameLabels, label => label.StartsWith("FLEE"));
    }

    [Theory]
    [InlineData(0f, 28)]
    [InlineData(-5f, 100)]
    public void HydroshockWavesEachHurtAPlayerInReach(float z, int health)
    {
        var (host, me) = Hazard<WesleyHydroshockHazard>("Gusher", 6f, "Hydroshock");
        me.transform.position = new Vector3(0f, 0f, z);
        // Three waves of 9 m from the Gusher, 0.5 s apart, each hurts once.
        host.Run(3.5f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(0f, 45)]
    [InlineData(-6f, 100)]
    public void FlashpointBurnsAPlayerLeftInTheZone(float z, int health)
    {
        var (host, me) = Hazard<WesleyFlashpointHazard>("Roaster", 10f, "Flashpoint");
        // The 4.5 m zone lies where the player stood when it was cast.
        me.transform.position = new Vector3(0f, 0f, z);
        host.Run(2f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(0f, 55)]
    [InlineData(-4f, 100)]
    public void ScramblerEmpHurtsAPlayerInItsRadius(float z, int health)
    {
        var (host, me) = Hazard<WesleyScramblerHazard>("Lost droid", 10f, "Scrambler");
        // The EMP reaches 12 m around the droid.
        me.transform.position = new Vector3(0f, 0f, z);
        host.Run(2f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(0f, 0f, 45)]
    [InlineData(3f, 3f, 100)]
    // Along the lane, past the wall that clips it.
    [InlineData(0f, -5f, 100, true)]
    public void CrossfireHurtsAPlayerInEitherLane(float x, float z, int health, bool wall = false)
    {
        var (host, me) = Hazard<WesleyCrossfireHazard>("Lost Destroyer", 10f, "Crossfire", wall ? new Vector3(0f, 0f, -2f) : null);
        me.transform.position = new Vector3(x, 0f, z);
        host.Run(2f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(0f, false, 50)]
    [InlineData(2f, false, 100)]
    [InlineData(0f, true, 100)]
    public void BarrageHurtsOncePerBarrageAPlayerInTheFiringLine(float x, bool wall, int health)
    {
        var (host, me) = Hazard<WesleyBarrageHazard>("Soldier", 10f, "Barrage", wall ? new Vector3(0f, 0f, 5f) : null);
        me.transform.position = new Vector3(x, 0f, 0f);
        // All three shots have fired within 2 s; a player in all of them is hurt once.
        host.Run(2f);
        Assert.Equal(health, Health(me));
    }

    [Theory]
    [InlineData(-3f, 40)]
    [InlineData(-8f, 100)]
    public void EffigyHurtsTheCursedPlayerUnlessFarEnough(float z, int health)
    {
        var (host, me) = Hazard<WesleyEffigyHazard>("Voodoo", 10f, "Effigy");
        me.transform.position = new Vector3(0f, 0f, z);
        host.Run(2f);
        Assert.Equal(health, Health(me));
    }

    [Fact]
    public void EffigyCursesOnlyItsTarget()
    {
        // The master's remote guest is nearer, so it is cursed; this client's player is not hurt
        // although it stands in the circle.
        Host host = Scene.Start(level: 5, wesley: true, room: "host");
        PlayerAvatar me = host.AddPlayer(Vector3.zero, true);
        PlayerAvatar guest = host.AddPlayer(new Vector3(0f, 0f, 1f), false);
        host.Spawn("Voodoo", new Vector3(0f, 0f, 10f));
        RunUntil(host, () => UnityEngine.Object.FindObjectsOfType<WesleyEffigyHazard>().Length > 0, 8f);
        host.Run(0.1f);
        Assert.DoesNotContain(GUI.FrameLabels, label => label.StartsWith("EFFIGY"));
        host.Run(2f);
        Assert.Equal(100, Health(me));
    }
}
