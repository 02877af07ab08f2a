/*
 * Keeps the static tables that link base enemy names to mutant names, and uses them to extend
 * enemy name lists. At startup, OptionalModCompatibility checks the BepInEx Chainloader for the
 * plugins keyed by WesleyGuid and BerserkerGuid. When the second is found, it patches that
 * plugin's GetEnemyTypes so the returned list gains the mutant names. It can also guard that
 * plugin's EnemyHurt. A separate Harmony prefix skips HurtCollider.EnemyHurtRigidbody when an
 * enemy rigidbody lacks its enemy or grab object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    internal readonly struct WesleyMutationDefinition
    {
        internal readonly string BaseName;
        internal readonly string MutantName;
        internal readonly string RequiredComponentType;
        internal readonly WesleyMutationKind Kind;
        internal readonly uint Salt;

        internal WesleyMutationDefinition(string baseName, string mutantName, string requiredComponentType, WesleyMutationKind kind, uint salt)
        { BaseName = baseName; MutantName = mutantName; RequiredComponentType = requiredComponentType; Kind = kind; Salt = salt; }
    }

    internal static class OptionalEnemyCatalog
    {
        private readonly struct NamePair
        {
            internal readonly string BaseName;
            internal readonly string MutantName;
            internal NamePair(string baseName, string mutantName) { BaseName = baseName; MutantName = mutantName; }
        }

        /// <summary>
        /// Each entry ties a base enemy name to a mutant name, the component type name it requires,
        /// a kind and a salt.
        /// </summary>
        private static readonly WesleyMutationDefinition[] WesleyDefinitions =
        {
            new WesleyMutationDefinition("Gusher", "Hydroshock", "WesleysEnemies.AI.Gusher", WesleyMutationKind.Hydroshock, 0x47555348u),
            new WesleyMutationDefinition("Roaster", "Flashpoint", "WesleysEnemies.AI.Gusher", WesleyMutationKind.Flashpoint, 0x524F4153u),
            new WesleyMutationDefinition("Lost droid", "Scrambler", "WesleysEnemies.AI.LostDroid", WesleyMutationKind.Scrambler, 0x44524F49u),
            new WesleyMutationDefinition("Lost Destroyer", "Crossfire", "WesleysEnemies.AI.LostDroid", WesleyMutationKind.Crossfire, 0x44535452u),
            new WesleyMutationDefinition("Soldier", "Barrage", "WesleysEnemies.AI.Shotgunner", WesleyMutationKind.Barrage, 0x534F4C44u),
            new WesleyMutationDefinition("Voodoo", "Effigy", "WesleysEnemies.AI.Voodoo", WesleyMutationKind.Effigy, 0x564F4F44u)
        };

        /// <summary>
        /// A base name can appear more than once, so Huntsman and Tick each unlock two mutant
        /// names.
        /// </summary>
        private static readonly NamePair[] BerserkerAliases =
        {
            new NamePair("Animal", "Glutton"), new NamePair("Apex Predator", "Alpha"), new NamePair("Bowtie", "Singularity"),
            new NamePair("Chef", "Flambe"), new NamePair("Clown", "Kaleidoscope"), new NamePair("Trudge", "Faultline"),
            new NamePair("Huntsman", "Deadeye"), new NamePair("Huntsman", "Ricochet"), new NamePair("Mentalist", "Poltergeist"),
            new NamePair("Reaper", "Redline"), new NamePair("Robe", "Blackout"), new NamePair("Rugrat", "Railgun"),
            new NamePair("Loom", "Aftershock"), new NamePair("Spewer", "Contagion"), new NamePair("Shadow Child", "Parallax"),
            new NamePair("Upscream", "Resonance"), new NamePair("Bella", "Belladonna"), new NamePair("Elsa", "Fenrir"),
            new NamePair("Birthday Boy", "Boomday Boy"), new NamePair("Tick", "Blood Bank"), new NamePair("Tick", "Power Leech"),
            new NamePair("Oogly", "Deathlight"), new NamePair("Heart Hugger", "Heartbreak"), new NamePair("Headgrab", "Necromancer"),
            new NamePair("Headman", "Chatterjaw"), new NamePair("Peeper", "Deathgaze"), new NamePair("Gambit", "House Edge"),
            new NamePair("Hidden", "Snatcher")
        };

        internal static int WesleyMutationCount { get { return WesleyDefinitions.Length; } }

        /// <summary>
        /// The input is trimmed and compared case-insensitively, and the first entry wins. A null
        /// name becomes empty and matches nothing.
        /// </summary>
        internal static bool TryGetWesleyDefinition(string enemyName, out WesleyMutationDefinition definition)
        {
            string clean = (enemyName ?? string.Empty).Trim();
            foreach (WesleyMutationDefinition candidate in WesleyDefinitions)
            {
                if (!string.Equals(clean, candidate.BaseName, StringComparison.OrdinalIgnoreCase)) continue;
                definition = candidate; return true;
            }
            definition = default(WesleyMutationDefinition); return false;
        }

        /// <summary>
        /// Order matters here. Hidden is added before the alias pass so it can unlock its mutant,
        /// and Voodoo is added before the table pass for the same reason. For example, a list of
        /// ["Tick"] gains "Blood Bank" and "Power Leech". Matching here is ordinal and
        /// case-sensitive.
        /// </summary>
        internal static void ExpandBerserkerNames(List<string> names, bool hiddenEnabled, bool wesleyInstalled, bool includeVoodoo)
        {
            if (names == null) return;
            if (hiddenEnabled) AddUnique(names, "Hidden");
            foreach (NamePair pair in BerserkerAliases)
                if (Contains(names, pair.BaseName)) AddUnique(names, pair.MutantName);
            if (!wesleyInstalled) return;
            if (includeVoodoo) AddUnique(names, "Voodoo");
            foreach (WesleyMutationDefinition definition in WesleyDefinitions)
                if (Contains(names, definition.BaseName)) AddUnique(names, definition.MutantName);
        }

        private static bool Contains(List<string> names, string value)
        {
            foreach (string name in names) if (string.Equals(name, value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Linear scan, so names this method adds are never duplicated.
        /// </summary>
        private static void AddUnique(List<string> names, string value) { if (!Contains(names, value)) names.Add(value); }
    }

    internal static class OptionalModCompatibility
    {
        internal const string WesleyGuid = "WesleysEnemies";
        internal const string BerserkerGuid = "Aolion.BerserkerEnemies_Reborn";
        private static System.Type _berserkerPatchType;
        private static System.Type _berserkerControllerType;
        private static bool _initialized;

        internal static bool WesleyInstalled { get; private set; }
        internal static bool BerserkerInstalled { get; private set; }

        internal static void Initialize(Harmony harmony)
        {
            // Idempotent, so repeated calls never patch twice.
            if (_initialized) return;
            _initialized = true;
            // Requires both a registered plugin and a resolvable AI type, so a plugin that is
            // present but has a different layout leaves the flag false.
            WesleyInstalled = Chainloader.PluginInfos.ContainsKey(WesleyGuid) && AccessTools.TypeByName("WesleysEnemies.AI.Gusher") != null;
            if (WesleyInstalled) Plugin.Log.LogInfo("[Compatibility] Wesley's Enemies detected: six optional mutations enabled.");
            if (!Chainloader.PluginInfos.TryGetValue(BerserkerGuid, out BepInEx.PluginInfo info)) return;
            try
            {
                // Looks for ModPatch first in the plugin's own assembly. Otherwise it accepts a
                // global ModPatch only if its assembly name contains the checked substring.
                _berserkerPatchType = info.Instance?.GetType().Assembly.GetType("ModPatch", false);
                if (_berserkerPatchType == null)
                {
                    Type candidate = AccessTools.TypeByName("ModPatch");
                    if (candidate != null && candidate.Assembly.GetName().Name.IndexOf("BerserkerEnemies", StringComparison.OrdinalIgnoreCase) >= 0) _berserkerPatchType = candidate;
                }
                MethodInfo target = _berserkerPatchType != null ? AccessTools.Method(_berserkerPatchType, "GetEnemyTypes") : null;
                MethodInfo postfix = AccessTools.Method(typeof(OptionalModCompatibility), "BerserkerEnemyTypesPostfix");
                // Without both methods nothing is patched and BerserkerInstalled stays false.
                if (target == null || postfix == null)
                { Plugin.Log.LogWarning("[Compatibility] BerserkerEnemies detected, but GetEnemyTypes was not found; name compatibility is disabled."); return; }
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
                // The hurt guard is only installed when both the controller type and EnemyHurt
                // resolve. The name postfix stays in place either way.
                _berserkerControllerType = _berserkerPatchType.Assembly.GetType("BerserkerController", false);
                MethodInfo ownerGuard = AccessTools.Method(_berserkerPatchType, "EnemyHurt");
                if (_berserkerControllerType != null && ownerGuard != null)
                    harmony.Patch(ownerGuard, prefix: new HarmonyMethod(typeof(OptionalModCompatibility), "BerserkerHurtPrefixGuard"));
                BerserkerInstalled = true;
                Plugin.Log.LogInfo("[Compatibility] BerserkerEnemies name aliases installed; Berserker and mutation abilities can coexist on the same enemy.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Compatibility] BerserkerEnemies integration could not be installed: " + ex.Message); }
        }

        /// <summary>
        /// Harmony prefix; returning false skips the original method. __0 is the patched method's
        /// first argument, by Harmony's index naming. With a null enemy it clears both values and
        /// skips. If any ancestor carries the controller component, the original runs. Otherwise
        /// the original is skipped and reports true.
        /// </summary>
        private static bool BerserkerHurtPrefixGuard(Enemy _enemy, ref bool __result, ref bool __0)
        {
            if (_enemy == null) { __0 = false; __result = false; return false; }
            for (Transform parent = _enemy.transform.parent; parent != null; parent = parent.parent)
            {
                if (_berserkerControllerType != null && parent.GetComponent(_berserkerControllerType) != null) return true;
            }
            __result = true;
            return false;
        }

        private static void BerserkerEnemyTypesPostfix(ref List<string> __result)
        {
            // A null result is replaced with an empty list so the expansion always has a target.
            if (__result == null) __result = new List<string>();
            bool hiddenEnabled = ReadStaticBool("enableHidden", false);
            bool modded = ReadStaticBool("containModded", false);
            // The containModded field decides whether Voodoo is seeded before the mutation table
            // pass.
            OptionalEnemyCatalog.ExpandBerserkerNames(__result, hiddenEnabled, WesleyInstalled, modded);
        }

        private static bool ReadStaticBool(string fieldName, bool fallback)
        {
            // Falls back when the type or field is missing, when the value is not a bool, or when
            // reflection throws.
            try { FieldInfo field = _berserkerPatchType != null ? AccessTools.Field(_berserkerPatchType, fieldName) : null; return field?.GetValue(null) is bool value ? value : fallback; }
            catch { return fallback; }
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurtRigidbody")]
    internal static class NativeEnemyHurtRigidbodyInitializationGuard
    {
        /// <summary>
        /// Unity's bool operator treats a destroyed rigidbody as null, so the original runs in that
        /// case. When the rigidbody exists, the original runs only if both the grab object and its
        /// enemy are set.
        /// </summary>
        private static bool Prefix(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject)
        { return !_enemyRigidbody || (_physGrabObject != null && _enemyRigidbody.enemy != null); }
    }
}
