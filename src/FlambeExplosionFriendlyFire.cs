/*
 * Keeps flambe grenades from hurting enemies. IsFlambeGrenade recognises a grenade by a marker
 * component on a parent, or by the flambe tag string in its PhotonView instantiation data. Before
 * ParticleScriptExplosion.Spawn runs, the enemy damage of such an explosion is zeroed. Afterwards,
 * the physics objects of every spawned enemy are added to the explosion's HurtCollider ignore
 * list. The ItemGrenade Start patch sets the configured fuse on grenades that pass the same test.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Flambe grenade explosions deal no enemy damage, and the spawned explosion's
    /// HurtCollider ignores the physics objects of every spawned enemy.
    /// </summary>
    [HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
    internal static class ParticleScriptExplosion_Spawn_FlambeImmunity
    {
        /// <summary>
        /// The marker check comes first. The instantiation data is scanned only when there is no
        /// marker, and any entry equal to the tag string matches.
        /// </summary>
        internal static bool IsFlambeGrenade(Component c)
        {
            if (c == null) return false;
            if (c.GetComponentInParent<FlambeGrenadeMarker>() != null) return true;
            var pv = c.GetComponentInParent<PhotonView>();
            var data = pv != null ? pv.InstantiationData : null;
            if (data != null)
            {
                foreach (var entry in data)
                {
                    if ((entry is string tag) && tag == Plugin.FlambeGrenadeTag) return true;
                }
            }
            return false;
        }

        private static void Prefix(ParticleScriptExplosion __instance, ref int enemyDamage)
        {
            try
            {
                // If the test throws, the exception is swallowed and the damage is left unchanged.
                if (IsFlambeGrenade(__instance)) enemyDamage = 0;
            }
            catch { }
        }

        private static void Postfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
        {
            try
            {
                if (__result == null || __result.HurtCollider == null || __result.HurtCollider.ignoreObjects == null) return;
                if (!IsFlambeGrenade(__instance)) return;

                var director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null) return;

                // Inactive children are included, so enemy parts that are hidden at spawn time are
                // also ignored.
                foreach (var enemy in director.enemiesSpawned)
                {
                    if (enemy == null) continue;
                    foreach (var pgo in enemy.GetComponentsInChildren<PhysGrabObject>(true))
                        __result.HurtCollider.ignoreObjects.Add(pgo);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[Flambe] spawn immunity error: {ex}");
            }
        }
    }

    /// <summary>
    /// Flambe grenades are marked as spawned grenades and use the configured fuse.
    /// </summary>
    [HarmonyPatch(typeof(ItemGrenade), "Start")]
    internal static class ItemGrenade_Start_FlambeSync
    {
        private static void Postfix(ItemGrenade __instance)
        {
            try
            {
                // Returns before changing anything for ordinary grenades.
                if (!ParticleScriptExplosion_Spawn_FlambeImmunity.IsFlambeGrenade(__instance)) return;
                __instance.isSpawnedGrenade = true;
                __instance.tickTime = Plugin.FlambeGrenadeFuse.Value;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[Flambe] grenade start-sync error: {ex}");
            }
        }
    }
}
