/*
 * Turns an enemy that has an EnemyShadow into a mutation that claps at players. On the master
 * client it scales the enemy's health once and watches for the shadow entering Attack or Grab. On
 * that edge it picks the nearest player with a clear line within the configured corridor length.
 * It then sends ShadowClapRPC to every client, and each client builds its own ShadowClapTrap. The
 * trap draws two walls that close in over the configured time, then each client hits and pushes
 * only its own local player if it stands in the corridor.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    public class AftershockFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.55f, 0.20f, 1.00f);

        private EnemyShadow _shadow;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        /// <summary>
        /// Seeded in Awake from the current state, so an enemy that spawns already in Attack or
        /// Grab does not clap until it leaves and re-enters one of them.
        /// </summary>
        private EnemyShadow.State _previousState;
        private bool _hpDone;
        /// <summary>
        /// Starts at 0, so the first Update reapplies the glow at once and then every 2 seconds.
        /// </summary>
        private float _glowTimer;

        private void Awake()
        {
            _shadow = GetComponent<EnemyShadow>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            _previousState = _shadow != null ? _shadow.currentState : default(EnemyShadow.State);
            // Only the master rescales health. For example, 100 health with a multiplier of 1.5
            // becomes 150, and a multiplier of 0 still leaves 1.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            // Called every frame on the master, but _hpDone makes it act only once.
            if (master) EnsureHealth();
            if (_shadow == null) return;

            EnemyShadow.State state = _shadow.currentState;
            // True only on the frame the state changes, and a direct switch from Attack to Grab
            // also counts as a new start.
            bool started = (state == EnemyShadow.State.Attack || state == EnemyShadow.State.Grab) && state != _previousState;
            if (master && started) SendShadowClap();
            // Updated on every client, not just the master, so a client that becomes master does
            // not see a stale edge.
            _previousState = state;
        }

        private void SendShadowClap()
        {
            Vector3 center = _shadow.handArea != null ? _shadow.handArea.position : transform.position;
            center = FusionShared.ProjectToGround(center);
            // bestSqr starts at length squared, so players farther away are never picked. For
            // example, a length of 12 gives a limit of 144.
            float length = Mathf.Clamp(Plugin.AftershockCorridorLength.Value, 2f, 40f);
            float bestSqr = length * length;
            PlayerAvatar target = null;
            // The enemy's EnemyParent transform, or null, handed to each cover check.
            Transform sourceRoot = _enemy != null ? _enemy.GetComponentInParent<EnemyParent>()?.transform : null;
            foreach (PlayerAvatar candidate in FusionShared.AllPlayers())
            {
                if (candidate == null || FusionShared.IsPlayerDisabled(candidate)) continue;
                Vector3 point = candidate.transform.position + Vector3.up * 0.7f;
                // Both ends are raised 0.7 above the ground point, so the range and the cover line
                // are measured at the same height.
                float sqr = (point - (center + Vector3.up * 0.7f)).sqrMagnitude;
                // A candidate must be strictly closer than the best so far and have no cover
                // between the raised points.
                if (sqr >= bestSqr || FusionShared.HasDefaultCover(center + Vector3.up * 0.7f, point, sourceRoot, 0.08f, 0.18f)) continue;
                bestSqr = sqr;
                target = candidate;
            }
            if (target == null) return;

            Vector3 forward = target.transform.position - center;
            forward.y = 0f;
            // When the target is within 0.1 horizontally of the center, the enemy's own forward is
            // used so Normalize has a direction to work with.
            if (forward.sqrMagnitude < 0.01f) forward = transform.forward;
            forward.Normalize();
            Vector3 eye = center + Vector3.up * 0.7f;
            // The point where cover clips the ray, projected onto forward, gives the usable
            // corridor length. A wall 5 units out on a 12-unit corridor yields about 5, and less
            // than 1 cancels the clap.
            float availableLength = Vector3.Dot(FusionShared.ClipToDefaultCover(eye, forward, length, sourceRoot, 0.08f, 0.18f) - eye, forward);
            if (availableLength < 1f) return;
            float width = Mathf.Clamp(Plugin.AftershockStartWidth.Value, 2f, 30f);
            float duration = Mathf.Clamp(Plugin.AftershockCloseSeconds.Value, 0.4f, 15f);
            int damage = Mathf.Clamp(Plugin.AftershockClapDamage.Value, 0, 1000);
            float grabDisable = Mathf.Clamp(Plugin.AftershockGrabDisableSeconds.Value, 0f, 15f);
            // RpcTarget.All also runs the call on the sender, so the master spawns its trap the
            // same way the other clients do. Without a network or a PhotonView, the method is
            // called directly.
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC("ShadowClapRPC", RpcTarget.All, center, forward, availableLength, width, duration, damage, grabDisable);
            else ShadowClapRPC(center, forward, availableLength, width, duration, damage, grabDisable);
        }

        [PunRPC]
        private void ShadowClapRPC(Vector3 center, Vector3 forward, float length, float width, float duration, int damage, float grabDisable, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            // In multiplayer, calls that fail MasterOnlyRPC are ignored. In single player the
            // default info is never checked.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            GameObject visual = new GameObject("LorratoShadowClap");
            // Every value is clamped again on the receiving side. Length here has a floor of 0.5,
            // while the sender already cancels anything below 1.
            visual.AddComponent<ShadowClapTrap>().Initialize(center, forward, Mathf.Clamp(length, 0.5f, 40f), Mathf.Clamp(width, 2f, 30f), Mathf.Clamp(duration, 0.4f, 15f), Mathf.Clamp(damage, 0, 1000), Mathf.Clamp(grabDisable, 0f, 15f), _enemy);
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            // Writes the possibly scaled health through SetHealthCurrent once the master first
            // updates.
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    /// <summary>
    /// Client-side visual and hit test for one clap. It lives for _duration seconds, resolves once
    /// and destroys its own GameObject.
    /// </summary>
    public class ShadowClapTrap : MonoBehaviour
    {
        private Vector3 _center;
        private Vector3 _forward;
        private Vector3 _right;
        private float _length;
        private float _startWidth;
        private float _duration;
        private int _damage;
        private float _grabDisable;
        private Enemy _source;
        private Transform _sourceRoot;
        private float _age;
        private LineRenderer _leftWall;
        private LineRenderer _rightWall;
        private LineRenderer _lane;
        private Material _material;
        private bool _resolved;
        private GUIStyle _style;

        /// <summary>
        /// Must be called right after AddComponent, because Update divides by _duration. Forward is
        /// flattened and falls back to world forward. _right is up × forward, a horizontal vector
        /// perpendicular to the corridor.
        /// </summary>
        public void Initialize(Vector3 center, Vector3 forward, float length, float startWidth, float duration, int damage, float grabDisable, Enemy source)
        {
            _center = center;
            _forward = forward;
            _forward.y = 0f;
            if (_forward.sqrMagnitude < 0.01f) _forward = Vector3.forward;
            _forward.Normalize();
            _right = Vector3.Cross(Vector3.up, _forward).normalized;
            _length = length;
            _startWidth = startWidth;
            _duration = duration;
            _damage = damage;
            _grabDisable = grabDisable;
            _source = source;
            _sourceRoot = source != null ? source.GetComponentInParent<EnemyParent>()?.transform : null;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            // _material is created before the lines so CreateLine can assign it. If neither shader
            // is found, the lines keep their default material.
            if (shader != null) _material = new Material(shader);
            _leftWall = CreateWall("LeftShadowHand");
            _rightWall = CreateWall("RightShadowHand");
            _lane = CreateLine("ShadowClapLane", 2, 0.05f);
            if (_lane != null)
            {
                // The lane begins 1.5 behind the center, matching the hit test's along >= -1.5.
                _lane.SetPosition(0, _center - _forward * 1.5f + Vector3.up * 0.04f);
                _lane.SetPosition(1, _center + _forward * _length + Vector3.up * 0.04f);
            }
            // Opening ring grows from 0.2 to half the start width over at most 0.7 seconds.
            FusionShared.SpawnWarningRing(_center, AftershockFusion.AuraColor, 0.2f, _startWidth * 0.5f, Mathf.Min(0.7f, _duration));
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / _duration);
            // Smoothstep easing.
            float ease = t * t * (3f - 2f * t);
            // With a start width of 8 at t = 0.5, ease is 0.5 and each wall sits lerp(4, 0.08,
            // 0.5) = 2.04 from the centerline.
            float lateral = Mathf.Lerp(_startWidth * 0.5f, 0.08f, ease);
            UpdateWall(_leftWall, -lateral);
            UpdateWall(_rightWall, lateral);
            // Alpha pulses between 0.45 and 1.0, and the pulse speeds up from 6 to 16 radians per
            // second as t rises.
            float pulse = 0.45f + Mathf.Abs(Mathf.Sin(_age * (6f + t * 10f))) * 0.55f;
            Color color = new Color(0.55f, 0.08f, 1.00f, pulse);
            if (_leftWall != null) _leftWall.startColor = _leftWall.endColor = color;
            if (_rightWall != null) _rightWall.startColor = _rightWall.endColor = color;
            if (_lane != null)
            {
                // Lane alpha rises from 0.25 to 0.6 over the duration.
                Color lane = new Color(0.80f, 0.35f, 1.00f, 0.25f + t * 0.35f);
                _lane.startColor = _lane.endColor = lane;
            }
            // _resolved makes sure the clap resolves only once before Destroy takes effect.
            if (t < 1f || _resolved) return;
            _resolved = true;
            ResolveClap();
            Destroy(gameObject);
        }

        /// <summary>
        /// Five points, so the wall outline closes back on its first corner.
        /// </summary>
        private LineRenderer CreateWall(string name) { return CreateLine(name, 5, 0.12f); }

        private LineRenderer CreateLine(string name, int points, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            // World-space points, so the parent's transform does not move the drawn geometry.
            line.useWorldSpace = true;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (_material != null) line.material = _material;
            return line;
        }

        private void UpdateWall(LineRenderer wall, float lateral)
        {
            if (wall == null) return;
            Vector3 near = _center - _forward * 1.5f + _right * lateral;
            Vector3 far = _center + _forward * _length + _right * lateral;
            // Same 3.3 as the vertical bound in the hit test.
            float height = 3.3f;
            wall.SetPosition(0, near + Vector3.up * 0.04f);
            wall.SetPosition(1, far + Vector3.up * 0.04f);
            wall.SetPosition(2, far + Vector3.up * height);
            wall.SetPosition(3, near + Vector3.up * height);
            wall.SetPosition(4, near + Vector3.up * 0.04f);
        }

        private void ResolveClap()
        {
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                // Each client handles only its own avatar, so a clap hits every player exactly
                // once across all clients.
                if (!FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                Vector3 delta = player.transform.position - _center;
                float along = Vector3.Dot(delta, _forward);
                float lateral = Vector3.Dot(delta, _right);
                // The hit box uses the full start width, not the closed wall gap. For example, a
                // start width of 8 hits anyone with |lateral| ≤ 4 who is between 1.5 behind and
                // _length ahead.
                if (along < -1.5f || along > _length || Mathf.Abs(lateral) > _startWidth * 0.5f || Mathf.Abs(delta.y) > 3.3f) continue;
                if (FusionShared.HasDefaultCover(_center + Vector3.up * 0.7f, player.transform.position + Vector3.up * 0.7f, _sourceRoot, 0.08f, 0.18f)) continue;
                FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
                // Any exception from the grab release or the impulse is swallowed. Damage has
                // already been applied before this point.
                try
                {
                    player.physGrabber?.ReleaseObject(-1, _grabDisable);
                    player.physGrabber?.OverrideGrabDisable(_grabDisable);
                    // The push goes opposite the player's side, e.g. lateral = +2 pushes along
                    // -right. A player on the centerline is pushed along +right.
                    float side = Mathf.Approximately(lateral, 0f) ? 1f : -Mathf.Sign(lateral);
                    player.ForceImpulse(_right * side * 9f + Vector3.up * 5f);
                }
                catch { }
            }
            // Closing flash: a white ring shrinks from half the start width to 0.1 over 0.25
            // seconds.
            FusionShared.SpawnWarningRing(_center, Color.white, _startWidth * 0.5f, 0.10f, 0.25f);
        }

        private void OnGUI()
        {
            // Once the clap has resolved, the HUD warning stops.
            if (_resolved) return;
            PlayerAvatar local = null;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                Vector3 delta = player.transform.position - _center;
                float along = Vector3.Dot(delta, _forward);
                float lateral = Vector3.Dot(delta, _right);
                // The warning band is 0.65 of the width, wider than the 0.5 hit band. A width of 8
                // warns out to 5.2 but hits only to 4.
                if (along >= -1.5f && along <= _length && Mathf.Abs(lateral) <= _startWidth * 0.65f && Mathf.Abs(delta.y) <= 3.3f)
                {
                    local = player;
                    break;
                }
            }
            if (local == null) return;
            if (_style == null)
            {
                // Built lazily here because GUI.skin is only available inside OnGUI.
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            }
            _style.normal.textColor = AftershockFusion.AuraColor;
            // Shows the remaining seconds with one decimal, never below zero.
            GUI.Label(FusionShared.HudRect(8, 640f), string.Format("AFTERSHOCK — ESCAPE SIDEWAYS  {0:0.0}", Mathf.Max(0f, _duration - _age)), _style);
        }

        /// <summary>
        /// Frees the Material that Initialize created with new.
        /// </summary>
        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
