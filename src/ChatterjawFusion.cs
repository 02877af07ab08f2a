/*
 * Enemy mutation that makes a biting sweep. On the host, while chasing and off cooldown, it
 * targets the nearest visible player within 11 units. It sends a kind-1 message holding a
 * floor-based origin and a flat direction. Receive rebuilds the direction and spawns a
 * ChatterjawSweep. The sweep telegraphs a 130-degree fan, then at ChatterjawRules.Warning damages
 * and pushes local players inside the contact rules. It is cancelled if its source dies or is
 * stunned.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class ChatterjawFusion : ReworkedMutation
    {
        internal static readonly Color AuraColor = new Color(1f, 0.36f, 0.45f);
        private EnemyHeadController _head;
        private double _nextCast;

        private void Awake()
        {
            _head = GetComponent<EnemyHeadController>();
            Setup(AuraColor);
            // The first bite cannot come sooner than three seconds after spawning.
            _nextCast = ReworkAccess.Now + 3.0;
        }

        protected override void Update()
        {
            base.Update();
            // Runs the base update first, then clears lingering effects whenever the enemy is dead
            // or stunned.
            if (!Living || Stunned) { ClearEffects(); return; }
            if (!Host || Enemy == null || ReworkAccess.Now < _nextCast || (Enemy.CurrentState != EnemyState.Chase && Enemy.CurrentState != EnemyState.ChaseSlow)) return;
            PlayerAvatar target = FusionShared.NearestPlayer(transform.position, 11f);
            if (target == null || !ReworkAccess.Clear(transform.position, ReworkAccess.Chest(target), Root)) return;
            Vector3 origin = transform.position;
            RaycastHit hit;
            // Looks up to 4 units down from one unit above for floor; without a hit it assumes the
            // floor sits 1.2 below the transform. The origin is then raised 1.25 above that floor.
            if (Physics.Raycast(origin + Vector3.up, Vector3.down, out hit, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) origin = hit.point;
            else origin -= Vector3.up * 1.2f;
            origin += Vector3.up * 1.25f;
            Vector3 direction = target.transform.position - origin;
            direction.y = 0f;
            // A target almost straight above or below falls back to the enemy's facing. If that is
            // also vertical, normalizing leaves a zero vector, which the next check rejects.
            if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
            direction.y = 0f;
            direction.Normalize();
            if (direction.sqrMagnitude < 0.5f) return;
            _nextCast = ReworkAccess.Now + ChatterjawRules.Cooldown;
            // The direction travels as a second point, so the receiver recovers it by subtraction.
            Send(1, new[] { origin, origin + direction }, null, 0f);
        }

        protected override void Receive(int kind, Vector3[] points, int[] ids, double time, float value)
        {
            // Malformed or foreign messages are ignored, and so is a direction that is nearly zero
            // once flattened.
            if (kind != 1 || points.Length != 2) return;
            Vector3 direction = points[1] - points[0];
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.5f) return;
            Effect<ChatterjawSweep>("Chatterjaw high bite").Initialize(this, points[0], direction.normalized, time);
            if (_head != null && _head.AnimationSystem != null)
            {
                _head.AnimationSystem.TeethChatter?.Play(transform.position, 1f, 1f, 1f, 1f);
            }
        }
    }

    public sealed class ChatterjawSweep : MonoBehaviour
    {
        private ChatterjawFusion _source;
        private Vector3 _origin, _forward;
        private double _time;
        private bool _resolved;
        private LineRenderer _arc;

        internal void Initialize(ChatterjawFusion source, Vector3 origin, Vector3 forward, double time)
        {
            _source = source; _origin = origin; _forward = forward; _time = time;
            Vector3[] points = new Vector3[20];
            points[0] = origin;
            // Fan outline of 20 points: origin, 18 points stepping 130/17 degrees from −HalfAngle
            // at Range, then back to origin to close the shape.
            for (int i = 0; i <= 17; i++) { float angle = -ChatterjawRules.HalfAngle + i * 130f / 17f; points[i + 1] = origin + Quaternion.AngleAxis(angle, Vector3.up) * forward * ChatterjawRules.Range; }
            points[19] = origin;
            _arc = ReworkVisual.Line(transform, ChatterjawFusion.AuraColor, 0.14f, points);
            Vector3[] teeth = new Vector3[18];
            // The white tooth arc is drawn at a fixed 8 units, independent of Range.
            for (int i = 0; i < teeth.Length; i++) { float angle = -ChatterjawRules.HalfAngle + i * 130f / 17f; teeth[i] = origin + Quaternion.AngleAxis(angle, Vector3.up) * forward * 8.0f; }
            ReworkVisual.Line(transform, Color.white, 0.07f, teeth);
        }

        private void Update()
        {
            if (_source == null || !_source.Living || _source.Stunned) { gameObject.SetActive(false); Destroy(gameObject); return; }
            double age = ReworkAccess.Now - _time;
            // A negative age means the scheduled time has not arrived yet.
            if (age < 0.0) return;
            if (!_resolved)
            {
                // The outline thickens from 0.14 to 0.36 across the warning.
                _arc.widthMultiplier = 0.14f + 0.22f * Mathf.Clamp01((float)(age / ChatterjawRules.Warning));
                if (age >= ChatterjawRules.Warning)
                {
                    _resolved = true;
                    // A sweep whose warning ends after 1.9 s resolves without biting.
                    if (age <= 1.9f) Snap();
                }
            }
            // Runs after the bite check, so the bite is still evaluated on the frame the sweep is
            // removed.
            if (age > 1.75) Destroy(gameObject);
        }

        private void Snap()
        {
            ReworkVisual.Burst(_origin + _forward * 3f, ChatterjawFusion.AuraColor, 2f);
            foreach (PlayerAvatar target in FusionShared.AllPlayers())
            {
                // Only living local players are tested, so each client applies damage to its own
                // avatar.
                if (!ReworkAccess.Alive(target) || !FusionShared.IsLocalPlayer(target)) continue;
                Vector3 offset = target.transform.position - _origin;
                Vector3 flat = new Vector3(offset.x, 0f, offset.z);
                float distance = flat.magnitude;
                // The crouch and crawl flags are read by name, and either one counts as low for
                // the contact rules.
                bool low = ReworkAccess.Read(target, "isCrouching", false) || ReworkAccess.Read(target, "isCrawling", false);
                // A player standing almost on the origin is treated as dead ahead, with a dot of
                // 1.
                float dot = distance > 0.01f ? Vector3.Dot(flat / distance, _forward) : 1f;
                if (!ChatterjawRules.Contact(distance, dot, offset.y, low)) continue;
                // Cover between the origin and the chest blocks the bite; the source's own
                // colliders, passed as Root, do not.
                if (!ReworkAccess.Clear(_origin, ReworkAccess.Chest(target), _source.Root)) continue;
                FusionShared.HurtOwnedPlayer(target, ChatterjawRules.Damage, _origin, _source.Enemy);
                ReworkAccess.Impulse(target, _forward * 5f);
            }
        }
    }
}
