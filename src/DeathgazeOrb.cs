/*
 * Gives the ceiling eye a timed cycle: a closed, invulnerable wind-up, then one flash, then an
 * open interval. The host starts each cycle while the eye waits lowered. Every client runs the
 * timing from the shared start time and checks the flash against its own local player. LateUpdate
 * flattens the closed eye. The Hurt and Death patches read Closed to block damage and death during
 * the wind-up. The Update patch replaces the eye's lowered-wait behaviour with rotation and a
 * range check.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>Deathgaze: an invulnerable closed-eye wind-up, a flash that hurts the local player looking at the eye, then a vulnerable open phase.</summary>
    public sealed class PeeperFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor = new(1f, .1f, .1f);
        private EnemyCeilingEye _eye;
        /// <summary>
        /// -100 is the "no cycle" sentinel, tested as below or above -99. Closed treats it as
        /// closed.
        /// </summary>
        private double _cycle = -100;
        private bool _fired;
        private Vector3 _eyeScale;
        internal bool Closed => _cycle < -99 || ReworkRules.EyeClosed((float)(ReworkAccess.Now - _cycle));
        private void Awake()
        {
            _eye = GetComponent<EnemyCeilingEye>(); Setup(AuraColor);
            if (_eye.eyeTransform) _eyeScale = _eye.eyeTransform.localScale;
        }
        protected override void Update()
        {
            base.Update();
            if (!Living) return;
            float phase = (float)(ReworkAccess.Now - _cycle);
            // With the sentinel, phase is Now plus 100. Setting phase to 0 keeps the later checks
            // in this frame from treating the old cycle as over and resetting it.
            if (Host && phase >= ReworkRules.EyeWarning + ReworkRules.EyeOpen && !Stunned &&
                _eye.currentState == EnemyCeilingEye.State.LowerWait) { Send(1, null, null, 0f); phase = 0f; }
            // Fires once per cycle, when the wind-up ends.
            if (!_fired && _cycle > -99 && phase >= ReworkRules.EyeWarning)
            {
                _fired = true; var eyePosition = _eye.eyeTransform ? _eye.eyeTransform.position : transform.position;
                ReworkVisual.Burst(eyePosition, Color.white, 2f);
                _eye.eyeAnim?.SfxLaserBeam();
                // The local player is hurt only within 25 m, facing the eye, with a clear line of sight.
                Camera cam = Camera.main;
                if (cam && !Stunned)
                {
                    Vector3 toEye = eyePosition - cam.transform.position;
                    // 625 is 25 m squared. A dot of 0.9 or more means the camera faces within
                    // about 26 degrees of the eye.
                    if (toEye.sqrMagnitude <= 625 && Vector3.Dot(cam.transform.forward, toEye.normalized) >= .9f &&
                        !FusionShared.HasDefaultCover(cam.transform.position, eyePosition, Root, .08f, .45f))
                        foreach (var player in FusionShared.AllPlayers()) if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player))
                                FusionShared.HurtOwnedPlayer(player, ReworkRules.EyeDamage, eyePosition, Enemy);
                }
            }
            // With the defaults of 1.2 s and 3 s, a cycle started at t=10 flashes at 11.2 and
            // resets at 14.2. A stun cancels the cycle at any point.
            if (_fired && phase >= ReworkRules.EyeWarning + ReworkRules.EyeOpen) { _cycle = -100; _fired = false; }
            if (Stunned && _cycle > -99) { _cycle = -100; _fired = false; }
        }
        private void LateUpdate()
        {
            // A closed eye keeps 3.5% of its height. The scale saved in Awake is put back in
            // OnDisable.
            if (_eye.eyeTransform) _eye.eyeTransform.localScale = new Vector3(_eyeScale.x,
                _eyeScale.y * (Closed ? .035f : 1f), _eyeScale.z);
            if (_eye.eyeBeamLeft) ReworkAccess.Write(_eye.eyeBeamLeft, "outro", true);
            if (_eye.eyeBeamRight) ReworkAccess.Write(_eye.eyeBeamRight, "outro", true);
        }
        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            // Every client sets its cycle from the event's time, so all clients share the same
            // phase.
            _cycle = time; _fired = false; _eye.eyeAnim?.SfxLaserBuildup();
        }
        protected override void OnDisable()
        {
            base.OnDisable(); _cycle = -100; _fired = false;
            if (_eye && _eye.eyeTransform) _eye.eyeTransform.localScale = _eyeScale;
        }
    }
    [HarmonyPatch(typeof(EnemyCeilingEye), "Update")]
    internal static class DeathgazeNativeGazePatch
    {
        private static bool Prefix(EnemyCeilingEye __instance)
        {
            // Vanilla Update runs unless the fusion is present and the eye is in LowerWait.
            if (!__instance.GetComponent<PeeperFusion>() || __instance.currentState != EnemyCeilingEye.State.LowerWait) return true;
            // Keep the rotation animation, but leave the native gaze once the
            // target is dead or more than 30 m away.
            __instance.RotationAnimation();
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                __instance.TargetFailSafe();
                var target = ReworkAccess.Read<PlayerAvatar>(__instance, "targetPlayer", null);
                // 900 is 30 m squared.
                if (!ReworkAccess.Alive(target) || (target.transform.position -
                    __instance.transform.position).sqrMagnitude > 900f)
                    ReworkAccess.Call(__instance, "UpdateState", EnemyCeilingEye.State.Moving);
            }
            return false;
        }
    }
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class DeathgazeImmunityPatch
    {
        private static bool Prefix(EnemyHealth __instance)
        {
            var mut = ReworkAccess.Find<PeeperFusion>(__instance);
            // Damage is blocked only while an enabled fusion reports Closed.
            return !mut || !mut.isActiveAndEnabled || !mut.Closed;
        }
    }
    [HarmonyPatch(typeof(EnemyHealth), "Death")]
    internal static class ReworkDeathPatch
    {
        private static bool Prefix(EnemyHealth __instance, Vector3 _deathDirection)
        {
            var peeper = ReworkAccess.Find<PeeperFusion>(__instance);
            // A closed eye cannot die: its health is raised to at least 1 (0 becomes 1) and the
            // death is skipped.
            if (peeper && peeper.isActiveAndEnabled && peeper.Closed)
            {
                FusionShared.SetHealthCurrent(__instance, Mathf.Max(1, FusionShared.GetHealthCurrent(__instance)));
                return false;
            }
            var necro = ReworkAccess.Find<NecromancerFusion>(__instance);
            // If the Necromancer revive succeeds, the vanilla death is skipped.
            return !necro || !necro.TryRevive(_deathDirection);
        }
    }
}
