/*
 * Harmony postfix on EnemyParent.SpawnRPC that passes each spawned enemy to
 * MutationAttach.TryAttach, except multiplayer calls that fail the master-only RPC check.
 */
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // ===========================
    // SpawnRPC postfixを横取りして突然変異を付与
    // ===========================
    [HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
    static class EnemyParent_SpawnRPC_Patch
    {
        // SpawnRPCが呼ばれたら EnemyParent にアタッチを試してみる
        static void Postfix(EnemyParent __instance, Photon.Pun.PhotonMessageInfo _info)
        {
            // マルチプレイ時、MasterClient以外のRPCを無視
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info))
            {
                return;
            }

            // In single player the check above is skipped, so every spawn reaches this call.
            MutationAttach.TryAttach(__instance);
        }
    }
}
