/*
 * Leaves an echo at the spot the enemy teleports away from. RecordTeleport aims it flat toward the
 * nearest player within 22 units and sends it through Send as kind 1. Receive then spawns a
 * ParallaxEcho effect.
 */
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class ParallaxFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor = new Color(0.05f, 0.95f, 1.00f);
        private double _next;
        private void Awake() { Setup(AuraColor); }

        internal void RecordTeleport(Vector3 departure, bool intro)
        {
            if (!ReworkRules.ShouldLeaveEcho(intro, Host, Living) || ReworkAccess.Now < _next) return;
            PlayerAvatar target = FusionShared.NearestPlayer(departure, 22f);
            if (target == null) return;
            Vector3 forward = target.transform.position - departure; forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
            // Rate limit: after an echo is sent, further calls within 1 second of ReworkAccess.Now
            // are dropped.
            _next = ReworkAccess.Now + 1.0;
            Send(1, new Vector3[] { departure, forward.normalized }, null, 0f);
        }

        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            // Expects exactly the departure and direction pair, and ignores any other payload.
            if (points.Length != 2) return;
            Effect<ParallaxEcho>("Parallax departure echo").Initialize(this, points[0], points[1], time);
        }

    }
}
