/*
 * Hooks EnemyThinMan's teleport effect RPC so each accepted teleport reaches
 * ParallaxFusion.RecordTeleport. Failures are logged instead of thrown. MutationSceneRoutines
 * creates a single GameObject on demand to run coroutines.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    [HarmonyPatch(typeof(EnemyThinMan), "TeleportEffectRPC")]
    internal static class EnemyThinManTeleportEffectPatch
    {
        private static void Postfix(EnemyThinMan __instance, Vector3 position, bool intro, PhotonMessageInfo _info)
        {
            try
            {
                // In multiplayer, ignores RPCs that fail MasterOnlyRPC.
                if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
                __instance?.GetComponent<ParallaxFusion>()?.RecordTeleport(position, intro);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("[Parallax] departure echo trigger error: {0}", ex));
            }
        }
    }

    public sealed class MutationSceneRoutines : MonoBehaviour
    {
        private static MutationSceneRoutines _runner;

        public static Coroutine Run(System.Collections.IEnumerator routine)
        {
            // Created lazily on the first Run.
            if (_runner == null) _runner = new GameObject("Mutation scene routines").AddComponent<MutationSceneRoutines>();
            return _runner.StartCoroutine(routine);
        }

        /// <summary>
        /// Clears the static only when this object is the registered runner, so the next Run makes
        /// a fresh one.
        /// </summary>
        private void OnDestroy() { if (ReferenceEquals(_runner, this)) _runner = null; }
    }
}
