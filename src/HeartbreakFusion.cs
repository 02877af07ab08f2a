/*
 * The host runs a cast timer and picks a visible target, then sends one event carrying the
 * target's floor point and the send time. Every client turns that event into a HeartbreakMark
 * through Receive. The mark times itself from that shared send time, resolves at most once, and
 * hurts only the local avatar. Marks are removed when the source dies or is stunned, both by
 * ClearEffects and by each mark's own check.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// The native hug deals no damage (DeathlightRework.cs). Instead the host casts a ring on the
    /// floor under the nearest player in clear view within 12 units, every 8 s, first 3 s after
    /// spawn. All clients then show it, and it breaks 1.4 s later.
    /// </summary>
    public sealed class HeartbreakFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor = new Color(1f, 0.2f, 0.6f);
        private double _nextCast;

        private void Awake()
        {
            Setup(AuraColor);
            _nextCast = ReworkAccess.Now + 3.0;
        }

        protected override void Update()
        {
            base.Update();
            // Dead or stunned: destroys every live mark before any casting logic runs.
            if (!Living || Stunned) { ClearEffects(); return; }
            // Clients never cast; they only act on received events.
            if (!Host || ReworkAccess.Now < _nextCast) return;
            PlayerAvatar target = FusionShared.NearestPlayer(transform.position, HeartbreakRules.CastRange);
            // A blocked or missing target sets no cooldown, so the host retries on the next frame.
            if (target == null || !ReworkAccess.Clear(transform.position + Vector3.up, ReworkAccess.Chest(target), Root)) return;
            _nextCast = ReworkAccess.Now + HeartbreakRules.Cooldown;
            Send(1, new[] { ReworkAccess.Floor(target.transform.position) }, null, 0f);
        }

        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            // Ignores other event kinds and any event without exactly one point.
            if (kind != 1 || points.Length != 1) return;
            // Effect registers the mark, so ClearEffects can destroy it.
            Effect<HeartbreakMark>("Heartbreak heart").Initialize(this, points[0], time);
        }
    }

    public sealed class HeartbreakMark : MonoBehaviour
    {
        private HeartbreakFusion _source;
        private Vector3 _center;
        private double _time;
        private bool _resolved;
        private LineRenderer _ring;

        internal void Initialize(HeartbreakFusion source, Vector3 center, double time)
        {
            _source = source; _center = center; _time = time;
            // The ring is the area that hurts.
            Vector3[] ring = new Vector3[33];
            // 33 points cover 32 segments: point 32 lies at angle 2π and repeats point 0, which
            // closes the ring.
            for (int i = 0; i < ring.Length; i++) { float angle = i * Mathf.PI * 2f / 32f; ring[i] = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * HeartbreakRules.Radius; }
            _ring = ReworkVisual.Line(transform, HeartbreakFusion.AuraColor, 0.1f, ring);
        }

        private void Update()
        {
            // Deactivating hides the mark at once, because Destroy only completes at the end of
            // the frame.
            if (_source == null || !_source.Living || _source.Stunned) { gameObject.SetActive(false); Destroy(gameObject); return; }
            double age = ReworkAccess.Now - _time;
            // A send time still in this client's future just waits.
            if (age < 0.0) return;
            if (!_resolved)
            {
                // Width grows from 0.1 to 0.3 over the warning; at age 0.7 it is 0.1 + 0.2 × 0.5 =
                // 0.2.
                _ring.widthMultiplier = 0.1f + 0.2f * Mathf.Clamp01((float)(age / HeartbreakRules.Warning));
                if (age >= HeartbreakRules.Warning)
                {
                    _resolved = true;
                    // Resolves once; a first frame more than 0.6 s late deals no damage.
                    if (age <= HeartbreakRules.Warning + 0.6f) Break();
                }
            }
            // Removed 1.85 s after the send time.
            if (age > HeartbreakRules.Warning + 0.45f) Destroy(gameObject);
        }

        private void Break()
        {
            ReworkVisual.Burst(_center, HeartbreakFusion.AuraColor, 2f);
            foreach (PlayerAvatar target in FusionShared.AllPlayers())
            {
                if (!ReworkAccess.Alive(target) || !FusionShared.IsLocalPlayer(target)) continue;
                Vector3 offset = target.transform.position - _center;
                // The check uses horizontal distance from the centre and the height difference
                // separately.
                if (!HeartbreakRules.Contact(new Vector2(offset.x, offset.z).magnitude, offset.y)) continue;
                if (!ReworkAccess.Clear(_center + Vector3.up * 0.5f, ReworkAccess.Chest(target), _source.Root)) continue;
                // Each client hurts only its own avatar.
                FusionShared.HurtOwnedPlayer(target, HeartbreakRules.Damage, _center, _source.Enemy);
            }
        }
    }
}
