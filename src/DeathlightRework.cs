/*
 * Draws a thin line between two points that, once 0.8 seconds old, widens and hurts the local
 * player standing within 0.85 of it with a clear view, then removes itself at 4.8 seconds or as
 * soon as its source dies. The Harmony prefixes keep EnemyOogly's own state machine and wrestle
 * physics out of the way of a DeathlightFusion. They also stop native hurt colliders on Deathlight
 * and Heartbreak fusions from damaging players.
 */
using System; using System.Collections.Generic; using System.Reflection; using HarmonyLib; using Photon.Pun; using UnityEngine;
namespace Lorrato.MergedEnemyMod
{
    public sealed class DeathlightStrip:MonoBehaviour
    {
        DeathlightFusion _source; Vector3 _a,_b; double _start; LineRenderer _line;
        static readonly ReworkHitGate SharedHits=new ReworkHitGate();
        internal void Initialize(DeathlightFusion source,Vector3[] points,double time)
        {_source=source;_a=points[0];_b=points[1];_start=time;_line=ReworkVisual.Line(transform,DeathlightFusion.AuraColor,0.12f,_a,_b);}
        void Update()
        {
            if(_source==null||!_source.Living){Destroy(gameObject);return;}
            double age=ReworkAccess.Now-_start;_line.widthMultiplier=age<0.8?0.12f:1.3f;
            // SharedHits is static, so every strip uses one gate keyed by player id with spacing 1
            // on Time.time; a player standing in two overlapping strips is therefore hurt on the
            // same schedule as in one.
            if(age>=0.8)foreach(PlayerAvatar player in FusionShared.AllPlayers())if(ReworkAccess.Alive(player)&&FusionShared.IsLocalPlayer(player)&&FusionShared.DistanceToSegment(player.transform.position,_a,_b)<=0.85f&&ReworkAccess.Clear(_a+Vector3.up*0.3f,ReworkAccess.Chest(player),_source.Root)&&SharedHits.Take(ReworkAccess.PlayerId(player),Time.time,1))FusionShared.HurtOwnedPlayer(player,ReworkRules.LightDamage,_a,_source.Enemy);
            if(age>=4.8)Destroy(gameObject);
        }
    }
    /// <summary>
    /// Returning false skips the native StateMachine, so it runs only when there is no fusion, or
    /// when the fusion does not control the attack and the state is not UnloadItem.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOogly),"StateMachine")]static class DeathlightAiPatch{static bool Prefix(EnemyOogly __instance){DeathlightFusion fusion=__instance.GetComponent<DeathlightFusion>();return fusion==null||!fusion.ControlsAttack&&__instance.currentState!=EnemyOogly.State.UnloadItem;}}
    [HarmonyPatch(typeof(EnemyOogly),"WrestlePlayerPhysics")]static class DeathlightWrestlePatch{static bool Prefix(EnemyOogly __instance){return __instance.GetComponent<DeathlightFusion>()==null;}}
    [HarmonyPatch(typeof(HurtCollider),"PlayerHurt")]static class ReplacedNativeAttackPatch{static bool Prefix(HurtCollider __instance){Component parent=__instance.enemyHost!=null?(Component)__instance.enemyHost:__instance;return ReworkAccess.Find<DeathlightFusion>(parent)==null&&ReworkAccess.Find<HeartbreakFusion>(parent)==null;}}
}
