using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lorrato.MergedEnemyMod.Example;
using UnityEngine;
using Xunit;

// The plug-in, the engine and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrato.MergedEnemyMod.Tests;

/// Starts the plug-in through the example's host with a fresh config folder.
internal static class Scene
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

    internal static string NewConfigFolder() =>
        Path.Combine(Path.GetTempPath(), "mutant-tests", Guid.NewGuid().ToString("N"));

    /// cfg, when given, is the text of the config file that the plug-in finds on load. HUD texts are
    /// not printed: tests read GUI.FrameLabels.
    internal static Host Start(int level = 5, bool wesley = false, bool berserker = false, string room = null, string config = null, string cfg = null)
    {
        config ??= NewConfigFolder();
        if (cfg != null)
        {
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), cfg);
        }
        // What the plug-in keeps for the whole process is dropped, as a fresh process has none:
        // the optional-mod check runs once, as BepInEx loads a plug-in once, and the Meltdown
        // head template is built once, while a host reset destroys it.
        typeof(OptionalModCompatibility).GetField("_initialized", Hidden).SetValue(null, false);
        typeof(Plugin).GetField("_meltdownHeadBuilt", Hidden).SetValue(null, false);
        typeof(Plugin).GetField("_meltdownHeadRef", Hidden).SetValue(null, null);
        ((Dictionary<string, PrefabRef>)typeof(REPOLib.Modules.NetworkPrefabs).GetField("Registered", Hidden).GetValue(null))
            .Remove("Lorrato/MeltdownExtraHead");
        Host host = Host.Start(level, config, wesley, berserker, room);
        host.PrintLabels = false;
        return host;
    }

    /// A surge-level scene: the local player and one enemy, just spawned.
    /// disabled, when given, is the config's DisabledMutants list.
    internal static (Host, PlayerAvatar, EnemyParent) Mutant(string enemy, Vector3 at, string disabled = null, Vector3 player = default)
    {
        Host host = Start(level: 5, cfg: disabled != null ? "[Mutation]\nDisabledMutants = " + disabled + "\n" : null);
        PlayerAvatar me = host.AddPlayer(player, true);
        EnemyParent parent = host.Spawn(enemy, at)[0];
        return (host, me, parent);
    }

    internal static int Health(PlayerAvatar player) => player.playerHealth.health;

    internal static int Hp(Host host) => Health(host.LocalPlayer);

    /// Runs while the console is captured; returns what was printed.
    internal static string Printed(Action run)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { run(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}
