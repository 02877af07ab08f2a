/*
 * Expanding floor ring attack. After an optional delay it shows a small warning ring for Warning
 * seconds, then grows outward at Speed until it reaches _radius and destroys itself. Each frame
 * the local player is tested against the band the edge crossed since the previous frame. A wave
 * damages at most one player, once, and is removed early if its owner disappears or is
 * deactivated.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class BelladonnaFloorWave : MonoBehaviour
    {
        private Enemy _source;
        private Transform _owner;
        private LineRenderer _ring;
        private Material _material;
        private float _age, _radius;
        private float _previousRadius;
        private float _delay;
        private int _damage;
        private bool _hit;
        private bool _echo;
        private GUIStyle _style;
        private const float Warning = 0.9f;
        private const float Speed = 7f;
        private const float HalfWidth = 0.35f;

        public void Initialize(Vector3 origin, Enemy source, Transform owner, float radius, int damage, float delay = 0f, bool echo = false)
        {
            transform.position = origin;
            _source = source;
            _owner = owner;
            _radius = radius;
            _damage = damage;
            // A negative delay is treated as none; a positive one holds the wave in its warning
            // look longer.
            _delay = Mathf.Max(0f, delay);
            _echo = echo;
            _ring = gameObject.AddComponent<LineRenderer>();
            _ring.useWorldSpace = false;
            _ring.loop = true;
            _ring.positionCount = 64;
            _ring.widthMultiplier = 0.7f;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                _material = new Material(shader);
                _ring.material = _material;
            }
        }

        private void Update()
        {
            if (_owner == null || !_owner.gameObject.activeInHierarchy) { Destroy(gameObject); return; }
            _age += Time.deltaTime;
            float active = _age - _delay;
            // Stays 0 during the warning, then grows. Example: active 1.4 gives (1.4 − 0.9) × 7 =
            // 3.5, capped at _radius.
            float propagationRadius = Mathf.Min(_radius, Mathf.Max(0f, active - Warning) * Speed);
            // active + _delay equals _age, so the warning ring grows over the whole delay plus
            // warning time. Echo waves grow it to a wider 0.8.
            float current = active < Warning
                ? Mathf.Lerp(0.18f, _echo ? 0.8f : 0.55f, Mathf.Clamp01((active + _delay) / Mathf.Max(0.1f, _delay + Warning)))
                : propagationRadius;
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI * 2f / 64f;
                _ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * current, 0.2f, Mathf.Sin(angle) * current));
            }
            Color warning = _echo ? new Color(0.35f, 0.9f, 1f) : Color.yellow;
            _ring.startColor = _ring.endColor = active < Warning ? warning : new Color(1f, 0.35f, 0.8f);
            // Only local players are examined, so each client resolves damage for its own avatar.
            // _hit limits the wave to one hit.
            if (!_hit && active >= Warning)
            {
                foreach (PlayerAvatar player in FusionShared.AllPlayers())
                {
                    if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                    Vector3 offset = player.transform.position - transform.position;
                    float distance = new Vector2(offset.x, offset.z).magnitude;
                    // A player whose height relative to the wave origin is above 0.65 is not hit,
                    // which is how a jump avoids it. A Default-layer obstacle between the two also
                    // blocks the hit.
                    if (AttackGeometry.ExpandingRingCrossed(distance, offset.y, _previousRadius, propagationRadius, HalfWidth, -0.6f, 0.65f) &&
                        !Physics.Linecast(transform.position + Vector3.up * 0.3f, player.transform.position + Vector3.up * 0.3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                    {
                        _hit = true;
                        FusionShared.HurtOwnedPlayer(player, _damage, transform.position, _source);
                        break;
                    }
                }
            }
            // Saved so the next frame's band covers the whole distance travelled. At 7 units per
            // second and 30 frames per second, that is about 0.23 per frame.
            _previousRadius = propagationRadius;
            if (active >= Warning && propagationRadius >= _radius) Destroy(gameObject);
        }

        private void OnGUI()
        {
            // Echo waves and waves without an owner show no prompt, and a prompt is drawn only
            // within 2 units of the ring's full radius.
            if (_echo || _owner == null) return;
            PlayerAvatar nearby = null;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player)) { nearby = player; break; }
            }
            if (nearby == null) return;
            Vector3 offset = nearby.transform.position - transform.position;
            if (new Vector2(offset.x, offset.z).sqrMagnitude > (_radius + 2f) * (_radius + 2f)) return;
            // Built lazily because GUI.skin can only be read inside OnGUI.
            if (_style == null) _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            _style.normal.textColor = _age - _delay < Warning ? Color.yellow : new Color(1f, 0.35f, 0.8f);
            GUI.Label(FusionShared.HudRect(1, 600f), "BELL WAVE — JUMP OVER THE RING", _style);
        }

        /// <summary>
        /// Each wave creates its own material, so it destroys that material with itself.
        /// </summary>
        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
