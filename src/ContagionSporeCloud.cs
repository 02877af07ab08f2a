/*
 * Circular spore zone with a one-second warning followed by _lifetime seconds of activity. While
 * active, the first local player found builds up exposure when inside the cylinder with an
 * unblocked line to the centre, and loses it twice as fast outside. Reaching the threshold deals
 * damage and resets the meter, via HazardTiming. The boundary ring, point light and HUD text
 * reflect the warning and danger state, and the cloud destroys itself when its total time ends.
 */
using System;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class ContagionSporeCloud : MonoBehaviour
    {
        private const float WarningSeconds = 1f;
        private static readonly int CoverMask = LayerMask.GetMask("Default");
        /// <summary>
        /// Preallocated hit buffer reused by every cover check, so no array is allocated per frame.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[24];
        private Enemy _source;
        private Transform _sourceRoot;
        private PlayerAvatar _victim;
        private LineRenderer _boundary;
        private Material _material;
        private Light _light;
        private float _radius;
        private float _lifetime;
        private float _threshold;
        private float _age;
        private float _exposure;
        private int _damage;
        private bool _victimExposed;
        private GUIStyle _style;

        public void Initialize(Vector3 center, Enemy source, float radius, float lifetime,
            float exposureSeconds, int damage)
        {
            transform.position = center;
            _source = source;
            // The enemy's root is kept so its own colliders do not count as cover.
            _sourceRoot = source != null && source.GetComponentInParent<EnemyParent>() != null
                ? source.GetComponentInParent<EnemyParent>().transform
                : null;
            _radius = radius;
            _lifetime = lifetime;
            _threshold = exposureSeconds;
            _damage = damage;

            _boundary = gameObject.AddComponent<LineRenderer>();
            _boundary.useWorldSpace = false;
            _boundary.loop = true;
            _boundary.positionCount = 48;
            _boundary.widthMultiplier = 0.1f;
            _boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                _material = new Material(shader);
                _boundary.material = _material;
            }
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                _boundary.SetPosition(i, new Vector3(
                    Mathf.Cos(angle) * radius, 0.12f, Mathf.Sin(angle) * radius));
            }

            GameObject glowObject = new GameObject("SporeGlow");
            glowObject.transform.SetParent(transform, false);
            glowObject.transform.localPosition = Vector3.up;
            _light = glowObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = ContagionFusion.AuraColor;
            _light.range = radius * 2f;
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            float previousAge = _age;
            _age += Time.deltaTime;
            // Total lifetime is the warning plus the active time.
            if (_age >= WarningSeconds + _lifetime) { Destroy(gameObject); return; }

            // The victim is cached and only looked up again once it becomes null.
            if (_victim == null)
            {
                foreach (PlayerAvatar player in FusionShared.AllPlayers())
                {
                    if (player != null && FusionShared.IsLocalPlayer(player)) { _victim = player; break; }
                }
            }

            bool active = _age >= WarningSeconds;
            bool valid = _victim != null && !FusionShared.IsPlayerDisabled(_victim);
            _victimExposed = valid && IsExposed(_victim);
            if (valid && active)
            {
                // Only the part of this frame inside the active window counts. Example: warning 1,
                // previous 0.95, current 1.02 gives 0.02.
                float elapsed = HazardTiming.ActiveDelta(
                    previousAge, _age, WarningSeconds, _lifetime);
                if (HazardTiming.Exposure(
                    ref _exposure, elapsed, _threshold, _victimExposed))
                    FusionShared.HurtOwnedPlayer(_victim, _damage, transform.position, _source);
            }
            else
            {
                // The meter starts from zero once the cloud turns active, and it empties whenever
                // the victim is missing or disabled.
                _exposure = 0f;
            }

            float danger = Mathf.Clamp01(_exposure / _threshold);
            Color warningColor = active
                ? Color.Lerp(ContagionFusion.AuraColor, Color.red, danger)
                : Color.yellow;
            // Fades out over the last 0.6 s. Example: lifetime 5 at age 5.7 leaves 0.3 s, giving
            // alpha 0.5.
            warningColor.a = Mathf.Clamp01((WarningSeconds + _lifetime - _age) / 0.6f);
            if (_boundary != null)
            {
                _boundary.startColor = _boundary.endColor = warningColor;
                _boundary.widthMultiplier = 0.1f + danger * 0.2f;
            }
            if (_light != null) _light.intensity = active ? 3f + danger * 5f : 1f;
        }

        private bool IsExposed(PlayerAvatar player)
        {
            Vector3 offset = player.transform.position - transform.position;
            // The zone is a vertical cylinder of _radius, extending 2.5 units above and below the
            // centre.
            if (Mathf.Abs(offset.y) > 2.5f || offset.x * offset.x + offset.z * offset.z > _radius * _radius) return false;
            Vector3 origin = transform.position + Vector3.up;
            Vector3 target = player.transform.position + Vector3.up * 0.8f;
            Vector3 path = target - origin;
            float distance = path.magnitude;
            // A player at the origin point is counted as exposed without a raycast.
            if (distance < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(origin, path / distance, _hits,
                distance, CoverMask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it is treated as blocked.
            if (count == _hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Transform hit = _hits[i].transform;
                // Hits on the player's own colliders are skipped. Any hit outside the source
                // enemy, or any hit at all when there is no source root, counts as cover.
                if (hit == null || hit.IsChildOf(player.transform)) continue;
                if (_sourceRoot == null || !hit.IsChildOf(_sourceRoot)) return false;
            }
            return true;
        }

        private void OnGUI()
        {
            // Text is drawn only while the local victim is exposed.
            if (!_victimExposed || _victim == null || !FusionShared.IsLocalPlayer(_victim)) return;
            if (_style == null) _style = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            bool active = _age >= WarningSeconds;
            _style.normal.textColor = active ? ContagionFusion.AuraColor : Color.yellow;
            // While active, the countdown shows the exposure left before damage; during the
            // warning it shows the time left before activation.
            string text = active
                ? String.Format("SPORES — LEAVE THE GREEN RING  {0:0.0}",
                    Mathf.Max(0f, _threshold - _exposure))
                : String.Format("SPORES FORMING — LEAVE THE GREEN RING  {0:0.0}",
                    Mathf.Max(0f, WarningSeconds - _age));
            GUI.Label(FusionShared.HudRect(11, 680f), text, _style);
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
