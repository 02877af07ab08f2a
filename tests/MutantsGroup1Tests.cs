/*
 * Each test runs one mutant from a base enemy through its attack on a fresh Scene host. It forces
 * the base enemy's state with SetState, either directly or at a scheduled time through At. Run is
 * called in slices, so one assertion lands just before a windup, warning or fuse ends and the next
 * lands just after. Cfg strings set exact damage, timing or capacity values so that the Hp figures
 * and enemy health can be predicted. The Hp value, valuable positions and EnemyHealth fields are
 * the observed results.
 */
using System.Linq;
using Lorrato.MergedEnemyMod.Example;
using UnityEngine;
using Xunit;
using static Lorrato.MergedEnemyMod.Tests.Scene;

namespace Lorrato.MergedEnemyMod.Tests;

/// Poltergeist, Deathgaze, Deadeye, Trickster, Big Bang, Glutton and Alpha at a surge level.
public class MutantsGroup1Tests
{
    [Fact]
    public void PoltergeistHoversTheThreeNearestObjectsThenRamsThePlayer()
    {
        Host host = Start();
        host.AddPlayer(Vector3.zero, true);
        // Measured from the Mentalist at (0, 0, 6), the three near valuables lie 2.24, 2.24 and
        // 2.5 m away. The far one at (3, 0, 9) lies 4.24 m away, so it is the one left out.
        PhysGrabObject[] near = { host.AddValuable(new Vector3(1f, 0f, 4f), 1f), host.AddValuable(new Vector3(-1f, 0f, 4f), 1f), host.AddValuable(new Vector3(0f, 0f, 3.5f), 1f) };
        PhysGrabObject far = host.AddValuable(new Vector3(3f, 0f, 9f), 1f);
        host.Spawn("Mentalist", new Vector3(0f, 0f, 6f));
        host.Run(1f);
        Assert.Equal(100, Hp(host));
        // After one second the three chosen valuables hover above 0.65. The far one still rests at
        // 0.5, and Hp stays 100 because the ram has not happened yet.
        Assert.All(near, v => Assert.True(v.transform.position.y > 0.65f));
        Assert.Equal(0.5f, far.transform.position.y, 2);
        host.Run(0.6f);
        // By 1.6 s one ram has landed, taking Hp from 100 to 50.
        Assert.Equal(50, Hp(host));
    }

    [Fact]
    public void PoltergeistRamEndsWhenThePlayerGrabsItsObject()
    {
        Host host = Start();
        PlayerAvatar me = host.AddPlayer(Vector3.zero, true);
        PhysGrabObject item = host.AddValuable(new Vector3(1f, 0f, 4f), 1f);
        host.Spawn("Mentalist", new Vector3(0f, 0f, 6f));
        // The grab at 0.5 s comes before any ram. Three more seconds without damage show that the
        // grab ends the ram for good.
        host.At(0.5f, "grab", () => GameHost.Grab(me, item));
        host.Run(3.5f);
        Assert.Equal(100, Hp(host));
    }

    [Fact]
    public void PoltergeistWithoutObjectsSendsGhostsButNotBeyond18Metres()
    {
        Host host = Start();
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Mentalist", new Vector3(0f, 0f, 6f));
        host.Run(2.2f);
        // With no valuables, the ghosts hit for 50 within 2.2 s.
        Assert.Equal(50, Hp(host));

        host = Start();
        // At z = −13 the player is 19 m from the Mentalist at z = 6, just past the 18 m limit, so
        // Hp stays 100.
        host.AddPlayer(new Vector3(0f, 0f, -13f), true);
        host.Spawn("Mentalist", new Vector3(0f, 0f, 6f));
        host.Run(3.5f);
        Assert.Equal(100, Hp(host));
    }

    [Fact]
    public void DeathgazeFlashesAfterTheClosedWarningAndIsShieldedUntilThen()
    {
        // The warning is shortened to 0.8 s and the flash is set to 45 damage, so the timings and
        // the 55 below follow from these two values.
        Host host = Start(cfg: "[Deathgaze]\nClosedEyeWarningSeconds = 0.8\nOpeningFlashDamage = 45\n");
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Peeper", new Vector3(0f, 3f, 6f));
        EnemyHealth health = host.Enemy("Peeper").GetComponentInChildren<EnemyHealth>(true);
        // Forcing LowerWait at 0.1 s and aiming the camera at (0, 2.7, 6) makes the player look at
        // the eye before it opens.
        host.At(0.1f, "gaze", () => { host.SetState("Peeper", "LowerWait"); Camera.main.transform.LookAt(new Vector3(0f, 2.7f, 6f)); });
        host.At(0.5f, "hurt", () => host.Hurt("Peeper", 50));
        // The flash is due at 0.1 + 0.8 = 0.9 s. At 0.85 s, Hp is untouched and the hurt at 0.5 s
        // was absorbed, leaving full health.
        host.Run(0.85f);
        Assert.Equal(100, Hp(host));
        Assert.Equal(health.health, health.healthCurrent);
        host.Run(0.15f);
        // By 1.0 s the flash has hit, so 100 − 45 = 55. From here hurt lands normally.
        Assert.Equal(55, Hp(host));
        host.Hurt("Peeper", 50);
        Assert.Equal(health.health - 50, health.healthCurrent);
    }

    [Fact]
    public void DeathgazeSparesAPlayerLookingAway()
    {
        Host host = Start();
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Peeper", new Vector3(0f, 3f, 6f));
        // The camera faces (0, 1.6, −6), directly away from the Peeper at z = 6.
        host.At(0.1f, "gaze", () => { host.SetState("Peeper", "LowerWait"); Camera.main.transform.LookAt(new Vector3(0f, 1.6f, -6f)); });
        host.Run(2f);
        Assert.Equal(100, Hp(host));
    }

    /// <summary>
    /// Disabling Ricochet leaves Deadeye as the Huntsman's mutation, which the next test checks.
    /// The beam is set to last one second.
    /// </summary>
    private const string DeadeyeOnly = "[Mutation]\nDisabledMutants = Ricochet\n[Deadeye]\nBeamSeconds = 1\n";

    [Fact]
    public void DeadeyeShotLeavesABlasterBeamForBeamSeconds()
    {
        Host host = Start(cfg: DeadeyeOnly);
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Huntsman", new Vector3(0f, 0f, 10f));
        Assert.NotNull(host.Enemy("Huntsman").GetComponentInChildren<DeadeyeFusion>());
        host.At(0.5f, "shoot", () => host.SetState("Huntsman", "Shoot"));
        host.Run(2f);
        int afterBeam = Hp(host);
        // The beam deals damage over time, so only a range of 50 to 70 is checked.
        Assert.InRange(afterBeam, 50, 70);
        host.Run(1f);
        // A second later the beam is gone and Hp has not moved.
        Assert.Equal(afterBeam, Hp(host));
    }

    [Fact]
    public void DeadeyeBeamStopsAtAWall()
    {
        Host host = Start(cfg: DeadeyeOnly);
        host.AddPlayer(Vector3.zero, true);
        // The wall at z = 5 sits between the player at 0 and the Huntsman at 10.
        GameHost.AddWall(new Vector3(0f, 0f, 5f), 4f, 0.3f);
        host.Spawn("Huntsman", new Vector3(0f, 0f, 10f));
        host.At(0.5f, "shoot", () => host.SetState("Huntsman", "Shoot"));
        host.Run(2f);
        Assert.Equal(100, Hp(host));
    }

    [Fact]
    public void TricksterTowerStrikesForTowerDamageAfterItsWindup()
    {
        Host host = Start(cfg: "[Trickster]\nTowerStrikeDamage = 40\n");
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Gnome", new Vector3(0f, 0f, 3f));
        host.Run(3.7f);
        // At 3.7 s the third gnome of the tower sits 1.4 high and nothing has struck yet. Within
        // another 0.2 s the strike takes 40.
        Assert.Equal(1.4f, host.Enemy("Gnome#3").GetComponentInChildren<Enemy>().transform.position.y, 2);
        Assert.Equal(100, Hp(host));
        host.Run(0.2f);
        Assert.Equal(60, Hp(host));
    }

    [Fact]
    public void TricksterNativeHitIsRaisedAloneAndSilencedInTheTower()
    {
        Host host = Start();
        host.AddPlayer(Vector3.zero, true);
        // The gnome spawns 1 m from the player, in reach of its native hit.
        host.Spawn("Gnome", new Vector3(0f, 0f, -1f));
        host.At(0.5f, "attack", () => host.SetState("Gnome", "Attack"));
        host.At(0.8f, "idle", () => host.SetState("Gnome", "Idle"));
        host.At(2.5f, "attack", () => host.SetState("Gnome", "Attack"));
        host.Run(0.8f);
        // The attack forced at 0.5 s while alone hits for 50 by 0.8 s. The one forced at 2.5 s,
        // once the tower stands, adds nothing.
        Assert.Equal(50, Hp(host));
        host.Run(2.2f);
        Assert.Equal(50, Hp(host));
    }

    [Fact]
    public void TricksterTowerCollapsesWhenItsBaseIsHurt()
    {
        Host host = Start();
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Gnome", new Vector3(0f, 0f, 3f));
        // The base is hurt at 2.5 s, before the tower strikes. Five seconds pass without damage,
        // and the second gnome falls back to MoveBack.
        host.At(2.5f, "hurt", () => host.Hurt("Gnome", 10));
        host.Run(5f);
        Assert.Equal(100, Hp(host));
        Assert.Equal(EnemyGnome.State.MoveBack, host.Enemy("Gnome#2").GetComponentInChildren<EnemyGnome>().currentState);
    }

    [Fact]
    public void BigBangSummonsItsSquadAndBurstsWithTheConfiguredBlast()
    {
        Host host = Start(cfg: "[BigBang]\nPackSize = 3\nPlayerDamage = 30\n");
        host.AddPlayer(Vector3.zero, true);
        host.Spawn("Banger", new Vector3(0f, 0f, 1f));
        host.Run(0.1f);
        var bangers = EnemyDirector.instance.enemiesSpawned.Select(p => p.GetComponentInChildren<EnemyBang>(true)).Where(b => b != null).ToList();
        // A PackSize of 3 gives the spawned Banger plus two squad members. Only those two carry
        // BangSquadMemberMarker, but all three carry BangFusion.
        Assert.Equal(3, bangers.Count);
        Assert.All(bangers, b => Assert.NotNull(b.GetComponent<BangFusion>()));
        Assert.Equal(2, bangers.Count(b => b.GetComponent<BangSquadMemberMarker>() != null));
        host.Kill("Banger");
        host.Run(0.1f);
        // Killing one Banger sets off the configured 30-damage blast: 100 − 30 = 70.
        Assert.Equal(70, Hp(host));
    }

    [Fact]
    public void BigBangFuseBlastHurtsNearbyEnemiesButNotAFarPlayer()
    {
        Host host = Start();
        // The player stands 4 m from the first Banger. The second Banger, at (0.5, 0, 1.5), is
        // about 0.7 m away.
        host.AddPlayer(new Vector3(0f, 0f, -3f), true);
        host.Spawn("Banger", new Vector3(0f, 0f, 1f));
        host.Spawn("Banger", new Vector3(0.5f, 0f, 1.5f));
        host.At(0.5f, "fuse", () => host.SetState("Banger", "Explode"));
        host.Run(1f);
        EnemyHealth other = host.Enemy("Banger#2").GetComponentInChildren<EnemyHealth>(true);
        Assert.Equal(other.health - 150, other.healthCurrent);
        Assert.Equal(100, Hp(host));
    }

    [Fact]
    public void GluttonSwallowsUpToItsCapGrowsAndCoughsEverythingUpWhenKilled()
    {
        // With MaxSwallowed set to 2, only two of the three items within reach are eaten. The item
        // at x = 5 stays out of reach.
        Host host = Start(cfg: "[Glutton]\nMaxSwallowed = 2\n");
        host.AddPlayer(Vector3.zero, true);
        PhysGrabObject[] items = { host.AddValuable(new Vector3(1f, 0f, 6f), 1f), host.AddValuable(new Vector3(0f, 0f, 7.5f), 0.3f), host.AddValuable(new Vector3(-1f, 0f, 5f), 0.3f) };
        PhysGrabObject outside = host.AddValuable(new Vector3(5f, 0f, 6f), 1f);
        host.Spawn("Animal", new Vector3(0f, 0f, 6f));
        EnemyHealth health = host.Enemy("Animal").GetComponentInChildren<EnemyHealth>(true);
        host.Run(1.5f);
        // Swallowed items are parked far below the floor, under y = −100.
        var eaten = items.Where(v => v.transform.position.y < -100f).ToList();
        Assert.Equal(2, eaten.Count);
        Assert.Equal(0.5f, outside.transform.position.y, 2);
        int points = eaten.Sum(v => v.GetComponent<BoxCollider>().size.x > 0.5f ? 3 : 1);
        // Each eaten item whose BoxCollider is wider than 0.5 counts 3 points, and each other item
        // counts 1. Eating one of each gives 220 + 25 × 4 = 320.
        Assert.Equal(220 + 25 * points, health.health);
        host.Kill("Animal");
        host.Run(0.5f);
        // After the kill, each eaten item is back above ground within 2.5 m of the Glutton's spot,
        // is indestructible, and the Glutton's maximum health falls back to 220.
        Assert.All(eaten, v => Assert.True(v.transform.position.y > 0f && v.IsIndestructible() && (v.transform.position - new Vector3(0f, 0f, 6f)).magnitude < 2.5f));
        Assert.Equal(220, health.health);
    }

    [Fact]
    public void GluttonBiteGrowsWithWhatItAte()
    {
        Host host = Start();
        host.AddPlayer(Vector3.zero, true);
        host.AddValuable(new Vector3(1f, 0f, -1f), 1f);
        host.Spawn("Animal", new Vector3(0f, 0f, -1f));
        host.At(1f, "bite", () => host.SetState("Animal", "Attack"));
        host.Run(1.3f);
        // One wide valuable counts 3 points, so the bite does 20 + 4 × 3 = 32 and Hp ends at 68.
        Assert.Equal(100 - (20 + 4 * 3), Hp(host));
    }

    [Fact]
    public void AlphaCountsDownThenSwapsWithAnotherEnemyAndSendsThePackToThePrey()
    {
        // Notice is forced at 0.5 s and the countdown is 2 s, so the swap is due at 2.5 s. At 2.4
        // s nothing has moved yet.
        Host host = Start(cfg: "[Alpha]\nCountdownSeconds = 2\nHuntSeconds = 3\n");
        host.AddPlayer(new Vector3(1f, 0f, 0f), true);
        host.Spawn("Apex Predator", new Vector3(0f, 0f, 6f));
        host.Spawn("Trudge", new Vector3(8f, 0f, 8f));
        Transform alpha = host.Enemy("Apex Predator").GetComponentInChildren<Enemy>().transform;
        Enemy trudge = host.Enemy("Trudge").GetComponentInChildren<Enemy>();
        host.At(0.5f, "notice", () => host.SetState("Apex Predator", "Notice"));
        host.Run(2.4f);
        Assert.Equal(new Vector3(0f, 0f, 6f), alpha.position);
        host.Run(0.2f);
        // By 2.6 s the Alpha and the Trudge have traded places. The Alpha is in Transform, and the
        // Trudge investigates the player's spot at (1, 0, 0).
        Assert.Equal(new Vector3(8f, 0f, 8f), alpha.position);
        Assert.Equal(new Vector3(0f, 0f, 6f), trudge.transform.position);
        Assert.Equal(EnemyDuck.State.Transform, host.Enemy("Apex Predator").GetComponentInChildren<EnemyDuck>().currentState);
        Assert.Equal(EnemyState.Investigate, trudge.CurrentState);
        Assert.True((trudge.GetComponent<EnemyStateInvestigate>().onInvestigateTriggeredPosition - new Vector3(1f, 0f, 0f)).magnitude < 0.01f);
        host.Run(3.5f);
        // The hunt ended at 5.5 s. A Trudge reset to Roaming is not sent back after that.
        trudge.CurrentState = EnemyState.Roaming;
        host.Run(2.5f);
        Assert.Equal(EnemyState.Roaming, trudge.CurrentState);
    }

    [Fact]
    public void AlphaCountdownOnAGuestEndsWithTheTransformation()
    {
        Host host = Start(room: "guest", cfg: "[Alpha]\nCountdownSeconds = 1\n");
        host.AddPlayer(Vector3.zero, true);
        // The master's settings give a chance of 1 with no cap of 1, so the guest's Apex Predator
        // surely becomes the Alpha.
        var master = new MutationGenerationSettings(Photon.Pun.PhotonNetwork.MasterClient.ActorNumber, 1f, 1f, 6, 5, "");
        Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { MutationHostSync.RoomPropertyKey, master.ToWire() } });
        Assert.Equal("Alpha", host.Spawn("Apex Predator", new Vector3(0f, 0f, 6f))[0].enemyName);
        host.SetState("Apex Predator", "Notice");
        host.Run(0.5f);
        // Halfway through the 1 s countdown a "1" label is drawn. After it ends, with the
        // transformation under way, no labels remain.
        Assert.Contains("1", GUI.FrameLabels);
        host.Run(1f);
        Assert.Empty(GUI.FrameLabels);
    }

    [Fact]
    public void AlphaAloneSwapsWithANearbyValuable()
    {
        Host host = Start(cfg: "[Alpha]\nCountdownSeconds = 1\n");
        host.AddPlayer(Vector3.zero, true);
        PhysGrabObject item = host.AddValuable(new Vector3(10f, 0f, 10f), 1f);
        host.Spawn("Apex Predator", new Vector3(0f, 0f, 6f));
        host.At(0.2f, "notice", () => host.SetState("Apex Predator", "Notice"));
        host.Run(1.5f);
        Vector3 alpha = host.Enemy("Apex Predator").GetComponentInChildren<Enemy>().transform.position;
        // With no other enemy present, the swap goes to the valuable at (10, 0, 10). Only x and z
        // are compared.
        Assert.Equal(new Vector2(10f, 10f), new Vector2(alpha.x, alpha.z));
        Assert.Equal(new Vector2(0f, 6f), new Vector2(item.transform.position.x, item.transform.position.z));
    }
}
