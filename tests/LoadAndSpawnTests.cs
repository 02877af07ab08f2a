/*
 * Runs the mod's startup and spawn path through the Scene harness. Each test starts a fresh host
 * with a level and an optional config folder, cfg text or room role. It then spawns enemies,
 * advances simulated time with Run, and checks enemy names, fused components, health, the written
 * cfg file and Photon room properties. Settings are read from static Plugin entries, so a test
 * that changes one does so after Start. The guest tests depend on call order: they spawn first,
 * publish the master's room properties next, and expect the mutation only on the Run after that.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Lorrato.MergedEnemyMod.Tests;

/// Jobs 1 to 5: load, balance migration, mutation on spawn, the host's settings, BerserkerEnemies.
public class LoadAndSpawnTests
{
    /// <summary>
    /// The cfg file is named after Plugin.Guid inside the folder handed to Start, so the assertions
    /// read exactly the file that load wrote.
    /// </summary>
    private static string ConfigFile(string folder) => Path.Combine(folder, Plugin.Guid + ".cfg");

    [Fact]
    public void LoadBindsWritesAndPatches()
    {
        string folder = Scene.NewConfigFolder();
        // The output captured during Start is searched below for the load banner and the
        // room-settings driver message.
        string printed = Scene.Printed(() => Scene.Start(level: 1, config: folder));

        string text = File.ReadAllText(ConfigFile(folder));
        Assert.Contains("[Mutation]", text);
        Assert.Contains("BalanceRevision = 2", text);
        Assert.Contains("[HouseEdge]", text);
        Assert.Contains("REPO Mutant Enemies 1.3.1 loaded with 31 built-in mutants", printed);
        Assert.Contains("[Mutation Sync] Persistent room-settings driver ready.", printed);
        // Harmony.GetPatchInfo proves that loading registered a postfix on EnemyParent.SpawnRPC
        // and a prefix on EnemyHealth.Hurt. Without them, spawns would not mutate and hurt calls
        // would not be filtered.
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyParent), "SpawnRPC")).Postfixes);
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyHealth), "Hurt")).Prefixes);
    }

    [Fact]
    public void MigrationRewritesOldDefaultsAndKeepsCustomValues()
    {
        string folder = Scene.NewConfigFolder();
        // CoreDamage 40 is the first default (revision 1 makes it 35, revision 2 55); 33 is the user's.
        Scene.Start(level: 1, config: folder, cfg:
            "[BoomdayBoy]\nCoreDamage = 40\n\n[Mutation]\nBalanceRevision = 0\nHealthMultiplier = 3\n\n[Snatcher]\nDamage = 33\n");

        // The old default 40 at revision 0 is carried through both revisions to 55. Snatcher's 33
        // and the multiplier 3 were never defaults, so they survive. The revision is raised to 2
        // and saved back to disk.
        Assert.Equal(55, Plugin.BoomdayCoreDamage.Value);
        Assert.Equal(33, Plugin.SnatcherDamage.Value);
        Assert.Equal(3f, Plugin.MutationHealthMultiplier.Value);
        Assert.Equal(2, Plugin.MutationBalanceRevision.Value);
        Assert.Contains("BalanceRevision = 2", File.ReadAllText(ConfigFile(folder)));
    }

    [Fact]
    public void SurgeLevelMutatesRenamesAndScalesHealth()
    {
        // Level 5 is a surge level, so the Bella spawned below must mutate regardless of the
        // random roll.
        var host = Scene.Start(level: 5);
        host.AddPlayer(Vector3.zero, true);
        EnemyParent bella = host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0];
        host.Run(0.1f);

        Assert.Equal("Belladonna", bella.enemyName);
        Assert.NotNull(bella.GetComponentInChildren<TricycleFusion>());
        // Four completed levels: 2 + 4 x 0.05 = 2.2 times the base 100.
        EnemyHealth health = bella.GetComponentInChildren<EnemyHealth>();
        Assert.Equal(220, health.health);
        Assert.Equal(220, health.healthCurrent);

        // A respawn keeps the mutation and does not add a second fusion.
        bella.SpawnRPC();
        host.Run(0.1f);
        // Assert.Single fails if the second SpawnRPC attached another TricycleFusion.
        Assert.Single(bella.GetComponentsInChildren<TricycleFusion>());
        Assert.Equal("Belladonna", bella.enemyName);
    }

    [Fact]
    public void DisabledMutantsAndLevelCapLimitMutations()
    {
        var host = Scene.Start(level: 5);
        host.AddPlayer(Vector3.zero, true);
        // The entry is lower-case, yet Belladonna is still skipped below.
        Plugin.MutationDisabledMutants.Value = "belladonna";
        // The Chef's mutation takes one of the four slots and the disabled Bella takes none. The
        // four-enemy Gnome group cannot fit in the three that remain, so none of its members
        // mutate.
        Plugin.MutationMaxMutantsPerLevel.Value = 4;
        EnemyParent bella = host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0];
        EnemyParent chef = host.Spawn("Chef", new Vector3(4f, 0f, 6f))[0];
        // The Gnome group needs four slots and only three are left.
        var gnomes = host.Spawn("Gnome", new Vector3(-4f, 0f, 6f));
        host.Run(0.1f);

        Assert.Equal("Bella", bella.enemyName);
        Assert.Null(bella.GetComponentInChildren<TricycleFusion>());
        Assert.NotNull(chef.GetComponentInChildren<TumblerFusion>());
        Assert.All(gnomes, g => Assert.Null(g.GetComponentInChildren<TricksterFusion>()));
    }

    [Fact]
    public void ChanceGrowsPerLevelUpToTheCapAndSurgeIsCertain()
    {
        // At level 3 the chance is 3 × 0.025 = 0.075. At level 14 it would be 0.35, which is
        // capped at 0.25. Level 10 is a multiple of the interval 5, so it is a surge and the
        // chance is 1. With an interval of 0, no level is a surge.
        Assert.Equal(0.075f, MutationRules.Chance(3, 5, 0.025f, 0.25f), 5);
        Assert.Equal(0.25f, MutationRules.Chance(14, 5, 0.025f, 0.25f), 5);
        Assert.Equal(1f, MutationRules.Chance(10, 5, 0.025f, 0.25f));
        Assert.False(MutationRules.IsSurge(10, 0));
        var host = Scene.Start(level: 1);
        host.AddPlayer(Vector3.zero, true);
        // Level 1 is not a surge, so a maximum chance of 0 keeps Bella plain.
        Plugin.MutationMaxChance.Value = 0f;
        EnemyParent bella = host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0];
        host.Run(0.1f);
        Assert.Equal("Bella", bella.enemyName);
    }

    [Fact]
    public void MasterPublishesFrozenSettingsAndReworkValues()
    {
        // In the "host" room the local client is the master and publishes both room properties on
        // its first Run.
        var host = Scene.Start(level: 5, room: "host");
        host.AddPlayer(Vector3.zero, true);
        host.Run(0.1f);

        var room = PhotonNetwork.CurrentRoom.CustomProperties;
        var wire = (object[])room[MutationHostSync.RoomPropertyKey];
        // Index 4 of the published array reads 6. After MaxMutantsPerLevel is set to 1 and three
        // more seconds pass, it still reads 6, so the room copy is not republished from live
        // settings.
        Assert.Equal(6, wire[4]);
        Assert.Equal(ReworkRules.Snapshot(), (float[])room[MutationHostSync.ReworkPropertyKey]);

        // Later edits on the master do not change what the room was given.
        Plugin.MutationMaxMutantsPerLevel.Value = 1;
        host.Run(3f);
        Assert.Equal(6, ((object[])PhotonNetwork.CurrentRoom.CustomProperties[MutationHostSync.RoomPropertyKey])[4]);
    }

    [Fact]
    public void GuestQueuesSpawnsUntilTheMasterPublishes()
    {
        // In the "guest" room the local client is not master, so it must wait for the master's
        // room properties before mutating anything.
        var host = Scene.Start(level: 5, room: "guest");
        host.AddPlayer(Vector3.zero, true);
        int localEcho = ReworkRules.EchoDamage;
        EnemyParent bella = host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0];
        host.Run(0.5f);
        // After half a second without master settings, the spawn is held and Bella keeps her plain
        // name.
        Assert.Equal("Bella", bella.enemyName);

        float[] rework = ReworkRules.Snapshot();
        // Index 15 of the rework snapshot surfaces as ReworkRules.EchoDamage once the guest
        // applies the master's values.
        rework[15] = 99f;
        // The settings carry the current master's actor number, which the guest compares against
        // before accepting them.
        var master = new MutationGenerationSettings(PhotonNetwork.MasterClient.ActorNumber, 0.025f, 0.25f, 6, 5, "");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            { MutationHostSync.RoomPropertyKey, master.ToWire() },
            { MutationHostSync.ReworkPropertyKey, rework }
        });
        // The held Bella spawn is mutated on the first Run after the properties arrive.
        string printed = Scene.Printed(() => host.Run(0.1f));
        Assert.Equal("Belladonna", bella.enemyName);
        Assert.Equal(99, ReworkRules.EchoDamage);
        Assert.Contains($"Using host {PhotonNetwork.MasterClient.ActorNumber}'s attack-tuning values.", printed);

        // Leaving the room gives the local rework values back.
        PhotonNetwork.HostLeaveRoom();
        host.Run(0.1f);
        Assert.Equal(localEcho, ReworkRules.EchoDamage);
    }

    [Fact]
    public void GuestIgnoresSettingsOfAnotherHost()
    {
        var host = Scene.Start(level: 5, room: "guest");
        host.AddPlayer(Vector3.zero, true);
        EnemyParent bella = host.Spawn("Bella", new Vector3(0f, 0f, 6f))[0];
        // An actor number 7 higher than the real master's does not match, so these settings are
        // ignored and Bella stays plain.
        var stale = new MutationGenerationSettings(PhotonNetwork.MasterClient.ActorNumber + 7, 0.025f, 0.25f, 6, 5, "");
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { MutationHostSync.RoomPropertyKey, stale.ToWire() } });
        host.Run(0.5f);
        Assert.Equal("Bella", bella.enemyName);
    }

    [Fact]
    public void BerserkerListGainsMutantNamesAndItsGuardSparesOnlyBerserkers()
    {
        var host = Scene.Start(level: 5, berserker: true);
        host.AddPlayer(new Vector3(0f, 0f, -4f), true);
        // The Berserker enemy list includes the mutant display names alongside the base names.
        var names = ModPatch.GetEnemyTypes();
        Assert.Contains("Belladonna", names);
        Assert.Contains("Boomday Boy", names);

        // A Big Bang's blast reaches a berserk Belladonna and a plain Faultline.
        host.Spawn("Banger", new Vector3(0f, 0f, 1f));
        EnemyParent berserk = host.Spawn("Bella", new Vector3(0.5f, 0f, 1f))[0];
        EnemyParent plain = host.Spawn("Trudge", new Vector3(-0.5f, 0f, 1f))[0];
        host.Run(0.5f);
        // The controller is added only after spawning, which marks just this Belladonna as
        // berserk.
        berserk.gameObject.AddComponent<BerserkerController>();
        host.Kill("Banger");
        host.Run(0.5f);
        // The berserk Belladonna keeps its full 220 after the blast, while the plain Faultline
        // drops below 220.
        Assert.Equal(220, berserk.GetComponentInChildren<EnemyHealth>().healthCurrent);
        Assert.True(plain.GetComponentInChildren<EnemyHealth>().healthCurrent < 220);
    }
}
