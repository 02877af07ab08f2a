// Stand-in for the optional BerserkerEnemies mod: its plug-in, ModPatch (enemy-type list, settings, hurt hook) and BerserkerController.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BerserkerEnemies
{
    [BepInPlugin("Aolion.BerserkerEnemies_Reborn", "BerserkerEnemies Reborn", "1.0.0")]
    public class BerserkerEnemiesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Aolion.BerserkerEnemies_Reborn").Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
                prefix: new HarmonyMethod(typeof(ModPatch), nameof(ModPatch.EnemyHurt)));
            Logger.LogInfo("Berserker hurt hook installed for " + ModPatch.GetEnemyTypes().Count + " enemy types.");
        }
    }
}

// The mod's settings and patches.
public static class ModPatch
{
    // The mod's settings; the host sets them.
    public static bool enableHidden;
    public static bool containModded;

    // The enemy names that can go berserk.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<string> GetEnemyTypes()
    {
        var names = new List<string>
        {
            "Animal", "Apex Predator", "Bowtie", "Chef", "Clown", "Trudge", "Huntsman", "Mentalist", "Reaper", "Robe",
            "Rugrat", "Loom", "Spewer", "Shadow Child", "Upscream", "Bella", "Elsa", "Birthday Boy", "Tick", "Oogly",
            "Heart Hugger", "Headgrab", "Headman", "Peeper", "Gambit"
        };
        if (containModded) names.AddRange(new[] { "Gusher", "Roaster", "Lost droid", "Lost Destroyer", "Soldier" });
        return names;
    }

    // Prefix of HurtCollider.EnemyHurt: an enemy of a berserk type shrugs off hurt colliders, so
    // the hit does not go on (__result false) and the game's check is skipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EnemyHurt(ref bool __result, Enemy _enemy)
    {
        EnemyParent parent = _enemy.GetComponentInParent<EnemyParent>();
        if (parent == null || !GetEnemyTypes().Contains(parent.enemyName)) return true;
        Debug.Log("[BerserkerEnemies] " + parent.enemyName + " shrugs off a hurt collider.");
        __result = false;
        return false;
    }
}

// Put on an enemy's EnemyParent, it marks that enemy as a berserker.
public class BerserkerController : MonoBehaviour
{
}
