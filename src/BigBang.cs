using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace Lorrato.MergedEnemyMod
{
    // ==================== BIGGER BANG ====================
    // A Bang marked with BangFusion bursts on death with a configurable
    // ParticleScriptExplosion (size + damage). Unmarked Bangs run vanilla code.

    [HarmonyPatch(typeof(EnemyBang), "OnDeath")]
    internal static class EnemyBang_OnDeath_Patch
    {
        // Replace the vanilla burst with the configured explosion; returns false to skip vanilla.
        // The master also despawns the enemy.
        private static bool Prefix(EnemyBang __instance)
        {
            try
            {
                // Null or unmarked Bangs return true, so vanilla OnDeath runs unchanged.
                if (__instance == null) return true;
                BangFusion fusion = __instance.GetComponent<BangFusion>();
                if (fusion == null) return true;

                Enemy enemy = __instance.GetComponent<Enemy>();
                // Falls back to the Bang's own position when there is no Enemy or center
                // transform.
                Vector3 pos = enemy != null && enemy.CenterTransform != null
                    ? enemy.CenterTransform.position
                    : __instance.transform.position;

                // Play the death sounds locally.
                try
                {
                    __instance.anim?.soundDeathSFX?.Play(pos, 1f, 1f, 1f, 1f);
                    __instance.anim?.soundDeathVO?.Play(pos, 1f, 1f, 1f, 1f);
                }
                catch { }

                // Only the master despawns the enemy.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // The despawn, explosion and death effects each have their own try, so a
                    // failure in one still lets the later steps run.
                    EnemyParent ep = __instance.GetComponentInParent<EnemyParent>();
                    if (ep != null)
                    {
                        try { ep.Despawn(); } catch { }
                    }
                }

                // Spawn the custom explosion.
                try
                {
                    ParticleScriptExplosion pse = __instance.GetComponent<ParticleScriptExplosion>();
                    if (pse != null)
                        pse.Spawn(pos, Plugin.BigBangExplosionSize.Value, Plugin.BigBangPlayerDamage.Value, Plugin.BigBangEnemyDamage.Value, 2f, false, false, 1f);
                }
                catch { }

                // The death effects play on every machine that runs this, while only the host
                // despawns.
                try { foreach (var p in __instance.deathEffects) p?.Play(); } catch { }

                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BigBang] OnDeath patch error: {ex}");
                // On an unexpected error, vanilla OnDeath runs as a fallback.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyBang), "ExplodeRPC")]
    internal static class EnemyBang_ExplodeRPC_Patch
    {
        // Accepts the RPC only from the master, then plays the death effects and
        // spawns the configured explosion instead of the vanilla one.
        private static bool Prefix(EnemyBang __instance, PhotonMessageInfo _info)
        {
            try
            {
                if (__instance == null) return true;
                BangFusion fusion = __instance.GetComponent<BangFusion>();
                if (fusion == null) return true;

                // An RPC not from the master is dropped. Vanilla is skipped as well, so nothing
                // explodes for that call.
                if (!SemiFunc.MasterOnlyRPC(_info)) return false;

                // This path plays the death effects and explosion only. It has no sounds and no
                // despawn, unlike OnDeath.
                try { foreach (var p in __instance.deathEffects) p?.Play(); } catch { }

                Enemy enemy = __instance.GetComponent<Enemy>();
                Vector3 pos = enemy != null && enemy.CenterTransform != null
                    ? enemy.CenterTransform.position
                    : __instance.transform.position;

                try
                {
                    ParticleScriptExplosion pse = __instance.GetComponent<ParticleScriptExplosion>();
                    if (pse != null)
                        pse.Spawn(pos, Plugin.BigBangExplosionSize.Value, Plugin.BigBangPlayerDamage.Value, Plugin.BigBangEnemyDamage.Value, 2f, false, false, 1f);
                }
                catch { }

                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BigBang] ExplodeRPC patch error: {ex}");
                return true;
            }
        }
    }

    // ==================== BOOMDAY BOY ====================
    // Boomday Boy detonates on death (EnemyBirthdayBoy.OnDeath) and explodes a balloon
    // on balloon removal (EnemyBirthdayBoy.RemoveBalloon).

    /// <summary>
    /// Detonate the BoomdayBoyFusion when vanilla OnDeath fires.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBirthdayBoy), "OnDeath")]
    internal static class EnemyBirthdayBoy_OnDeath_Patch
    {
        private static void Postfix(EnemyBirthdayBoy __instance)
        {
            try
            {
                // The postfix runs after vanilla OnDeath, and only the host detonates.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                if (__instance == null) return;
                BoomdayBoyFusion fusion = __instance.GetComponent<BoomdayBoyFusion>();
                if (fusion != null) fusion.Detonate();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BoomdayBoy] OnDeath patch error: {ex}");
            }
        }
    }

    /// <summary>
    /// Explode at the removed balloon's position when the removal rules allow it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBirthdayBoy), "RemoveBalloon")]
    internal static class EnemyBirthdayBoy_RemoveBalloon_Patch
    {
        private static void Prefix(EnemyBirthdayBoy __instance, Vector3 _position, bool _manualRemove)
        {
            try
            {
                // MutationRules decides from the manual-remove flag and host status. When it
                // returns false, nothing extra happens and vanilla continues.
                if (!MutationRules.ShouldExplodeBalloonRemoval(_manualRemove, SemiFunc.IsMasterClientOrSingleplayer())) return;
                if (__instance == null) return;
                BoomdayBoyFusion fusion = __instance.GetComponent<BoomdayBoyFusion>();
                if (fusion == null) return;

                if (__instance.balloons == null) return;
                // This is a prefix, so the balloons map is read before the original RemoveBalloon
                // body runs. A missing key or a destroyed balloon skips the explosion.
                if (!__instance.balloons.TryGetValue(_position, out GameObject balloon) || balloon == null) return;

                // The explosion uses the balloon's current transform position, not the _position
                // key.
                fusion.ExplodeBalloonAt(balloon.transform.position);
            }
            catch { /* Best-effort: don't break RemoveBalloon */ }
        }
    }
}
