/*
 * Timed tether from an enemy to one player. A line and a countdown label follow both of them, and
 * the line shifts from white toward red as time runs out. When the countdown reaches zero the
 * target takes damage once and the object destroys itself. It is cancelled without damage if the
 * target is disabled, the source is gone or inactive, or the source's health reaches zero.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public sealed class BloodDebt : MonoBehaviour
    {
        public PlayerAvatar Target { get; private set; }
        private Enemy _source;
        private EnemyHealth _health;
        private LineRenderer _line;
        private Material _material;
        private TextMesh _label;
        private int _lastSecond = -1;
        private float _remaining, _duration;
        private int _damage;

        public void Initialize(PlayerAvatar target, Enemy source, EnemyHealth health, float seconds, int damage)
        {
            Target = target; _source = source; _health = health; _remaining = _duration = seconds; _damage = damage;
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = 2;
            _line.widthMultiplier = 0.09f;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null) { _material = new Material(shader); _line.material = _material; }
            GameObject display = new GameObject("BloodDebtCountdown");
            display.transform.SetParent(transform, false);
            _label = display.AddComponent<TextMesh>();
            _label.anchor = TextAnchor.MiddleCenter;
            _label.alignment = TextAlignment.Center;
            _label.characterSize = 0.045f;
            _label.fontSize = 64;
            _label.color = new Color(1f, 0.2f, 0.25f);
        }

        private void Update()
        {
            // Each cancel condition destroys the debt before any time is subtracted, so none of
            // them can deal damage.
            if (Target == null || FusionShared.IsPlayerDisabled(Target) || _source == null || !_source.gameObject.activeInHierarchy || (_health != null && FusionShared.GetHealthCurrent(_health) <= 0)) { Destroy(gameObject); return; }
            _remaining -= Time.deltaTime;
            Vector3 source = _source.transform.position + Vector3.up * 0.8f;
            if (_line != null)
            {
                _line.SetPosition(0, source);
                _line.SetPosition(1, Target.transform.position + Vector3.up * 0.8f);
                // The ratio goes from 1 to 0, shifting the line from white toward red as the
                // deadline nears.
                Color warning = Color.Lerp(Color.red, Color.white, Mathf.Clamp01(_remaining / _duration));
                _line.startColor = _line.endColor = warning;
            }
            if (_label != null)
            {
                _label.transform.position = source + Vector3.up * 0.5f;
                // Rounds up. Example: 2.3 s remaining displays 3, and an expired timer displays 0.
                int seconds = Mathf.Max(0, Mathf.CeilToInt(_remaining));
                // The string is rebuilt only when the whole second changes, not every frame.
                if (seconds != _lastSecond)
                {
                    _lastSecond = seconds;
                    _label.text = "BLOOD DEBT " + seconds + "\nSTUN TO CANCEL";
                }
                // Turns the label to face the main camera so it stays readable.
                if (Camera.main != null) _label.transform.rotation = Camera.main.transform.rotation;
            }
            if (_remaining > 0f) return;
            // Damage is credited to the source enemy and originates at its chest-height point.
            FusionShared.HurtOwnedPlayer(Target, _damage, source, _source);
            Destroy(gameObject);
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
