using System;
using System.IO;
using System.Reflection;
using Lorrato.MergedEnemyMod.Example;
using Xunit;

// The plug-in, the engine and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrato.MergedEnemyMod.Tests;

/// Starts the plug-in through the example's host with a fresh config folder.
internal static class Scene
{
    internal static string NewConfigFolder() =>
        Path.Combine(Path.GetTempPath(), "mutant-tests", Guid.NewGuid().ToString("N"));

    internal static Host Start(int level = 5, bool wesley = false, bool berserker = false, string room = null, string config = null)
    {
        // The optional-mod check runs once per process, as BepInEx loads a plug-in once.
        typeof(OptionalModCompatibility).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        return Host.Start(level, config ?? NewConfigFolder(), wesley, berserker, room);
    }
}
