/*
 * Builds and runs three short-lived ground hazards and the shared drawing helpers they use. The
 * hazards are Hydroshock (expanding rings to jump), Flashpoint (a fixed burn zone) and Scrambler
 * (a shrinking pulse that detonates and pushes). Each hazard is a MonoBehaviour that must receive
 * Initialize right after AddComponent, because that call stores its parameters and creates its
 * LineRenderer rings. Update then advances a per-hazard age clock against the warning time,
 * resolves damage once on the owning client's local players, and destroys the GameObject after a
 * short tail. OnDestroy releases the material the hazard created.
 */
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    internal static class WesleyHazardVisuals
    {
        /// <summary>
        /// Returns a fresh material from the first shader found, or null when neither exists;
        /// callers must tolerate null and destroy the material themselves.
        /// </summary>
        internal static Material CreateMaterial()
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            return shader != null ? new Material(shader) : null;
        }

        internal static LineRenderer CreateLine(GameObject owner, Material material, float width)
        {
            // World-space two-point segment; the caller sets both endpoints and the colour.
            var line = owner.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (material != null) line.sharedMaterial = material;
            return line;
        }

        /// <summary>
        /// Draws a flat circle under a new child object named name, with its radius carried by the
        /// transform scale. Resizing the ring later only needs a new localScale, not new points.
        /// </summary>
        internal static LineRenderer CreateRing(GameObject parent, string name, Material material, Vector3 center, float radius, float width, Color color)
        {
            var owner = new GameObject(name);
            owner.transform.SetParent(parent.transform, false);
            // Raises the ring slightly above the given centre.
            owner.transform.position = center + Vector3.up * .05f;
            owner.transform.localScale = new Vector3(radius, 1f, radius);
            var line = owner.AddComponent<LineRenderer>();
            // Points are local unit-circle coordinates, so the x/z scale set above becomes the
            // world radius.
            line.useWorldSpace = false;
            line.loop = true;
            // 65 points from angle 0 to 2π, so the last point lands on the first and the loop
            // closes without a gap.
            line.positionCount = 65;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (material != null) line.sharedMaterial = material;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i / 64f * Mathf.PI * 2f;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
            SetColor(line, color);
            return line;
        }

        internal static void SetColor(LineRenderer line, Color color)
        {
            if (line == null) return;
            line.startColor = color;
            line.endColor = color;
        }

        /// <summary>
        /// Ignores height, so players above or below the centre still count by floor distance. For
        /// example, (0,5,0) and (3,0,4) are 5 apart.
        /// </summary>
        internal static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Creates the style on first use and keeps it in the caller's field through ref, so each
        /// hazard allocates it once. The colour is reset on every call.
        /// </summary>
        internal static void DrawHud(ref GUIStyle style, int lane, Color color, string text)
        {
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            style.normal.textColor = color;
            // Every hazard in this file draws in lane 11, so their banners share one screen slot.
            GUI.Label(FusionShared.HudRect(lane, 760f), text, style);
        }

        /// <summary>
        /// In singleplayer, viewId 0 matches the first non-null player. Otherwise the player's
        /// PhotonView ID must equal viewId. Returns null when nothing matches.
        /// </summary>
        internal static PlayerAvatar FindPlayer(int viewId)
        {
            foreach (var player in FusionShared.AllPlayers())
                if (player != null && ((viewId == 0 && !SemiFunc.IsMultiplayer()) ||
                    (player.photonView != null && player.photonView.ViewID == viewId))) return player;
            return null;
        }
    }

    /// <summary>Hydroshock: three expanding pressure rings emanate from the source.</summary>
    public sealed class WesleyHydroshockHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Hydroshock);
        private Enemy _source;
        private Material _material;
        /// <summary>
        /// One entry per wave. The matching _previousRadius and _hits slots hold each ring's last
        /// radius and the players it already hurt.
        /// </summary>
        private readonly LineRenderer[] _rings = new LineRenderer[3];
        private readonly float[] _previousRadius = new float[3];
        private readonly HashSet<int>[] _hits = new HashSet<int>[]
            { new HashSet<int>(), new HashSet<int>(), new HashSet<int>() };
        private Vector3 _center;
        private float _age;
        private float _warning;
        private float _radius;
        private int _damage;
        private GUIStyle _style;

        /// <summary>
        /// Must run before the first Update, because Update and ResolveRing index _rings without
        /// null checks. The rings start small and hidden until their wave begins.
        /// </summary>
        internal void Initialize(Vector3 center, Enemy source, float warning, float radius, int damage)
        {
            _center = center;
            _source = source;
            _warning = warning;
            _radius = radius;
            _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            for (int i = 0; i < 3; i++)
            {
                _rings[i] = WesleyHazardVisuals.CreateRing(
                    gameObject, "PressureWave" + (i + 1), _material, center, .1f, .08f, Color);
                _rings[i].gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            for (int ring = 0; ring < 3; ring++)
            {
                // Ring n starts 0.5 s after ring n-1, and the first starts when the warning ends.
                // With warning 1, the rings start at 1.0, 1.5 and 2.0 s of age.
                float localAge = _age - (_warning + ring * .5f);
                if (localAge < 0f) continue;
                if (!_rings[ring].gameObject.activeSelf) _rings[ring].gameObject.SetActive(true);
                // Each wave expands from 0.25 to _radius over 0.85 s. With radius 6 and localAge
                // 0.425, progress is 0.5 and the radius is 3.125.
                float progress = Mathf.Clamp01(localAge / .85f);
                float current = Mathf.Lerp(.25f, _radius, progress);
                _rings[ring].transform.localScale = new Vector3(current, 1f, current);
                Color color = Color;
                // Fully opaque-ish (0.9) while expanding, then fades to zero over 0.2 s at 5 alpha
                // per second.
                color.a = localAge <= .85f ? .9f : Mathf.Clamp01(1f - (localAge - .85f) * 5f);
                WesleyHazardVisuals.SetColor(_rings[ring], color);
                // Damage is only checked while the ring expands. The band between last frame's
                // radius and this one is tested, so a fast ring cannot skip past a player between
                // frames. On a ring's first active frame the previous radius is still 0.
                if (localAge <= .85f) ResolveRing(ring, _previousRadius[ring], current);
                _previousRadius[ring] = current;
            }
            // Lifetime is warning + 2.1 s. The last ring starts at warning + 1, finishes expanding
            // at +1.85 and has faded fully by +2.05.
            if (_age >= _warning + 1f + .85f + .25f) Destroy(gameObject);
        }

        /// <summary>
        /// Each client only hurts its own local, non-disabled players, and each ring hurts a given
        /// player at most once. A player can still take up to three hits, one per ring.
        /// </summary>
        private void ResolveRing(int index, float previous, float current)
        {
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                int id = player.GetInstanceID();
                if (_hits[index].Contains(id)) continue;
                Vector3 position = player.transform.position;
                float relativeY = position.y - _center.y;
                if (!AttackGeometry.ExpandingRingCrossed(
                    WesleyHazardVisuals.HorizontalDistance(position, _center), relativeY,
                    previous, current, .4f, -.6f, .7f)) continue;
                // Line of sight is tested at 0.45 above the centre and the player. The source
                // enemy's transform is passed along with the check, and a blocked line skips the
                // player without marking them as hit.
                if (FusionShared.HasDefaultCover(_center + Vector3.up * .45f, position + Vector3.up * .45f, _source == null ? null : _source.transform, .08f, .18f)) continue;
                _hits[index].Add(id);
                FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            }
        }

        private void OnGUI()
        {
            // The banner disappears once the last wave has finished expanding. The countdown shown
            // is only to the first wave and stops at 0.0.
            if (_age >= _warning + 1.85f) return;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player) &&
                    WesleyHazardVisuals.HorizontalDistance(player.transform.position, _center) <= _radius + 3f)
                {
                    WesleyHazardVisuals.DrawHud(ref _style, 11, Color,
                        "HYDROSHOCK — JUMP THE THREE WAVES  " + Mathf.Max(0f, _warning - _age).ToString("0.0"));
                    break;
                }
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }

    /// <summary>Flashpoint: burns a fixed zone after a warning.</summary>
    public sealed class WesleyFlashpointHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Flashpoint);
        private Enemy _source;
        private Material _material;
        private LineRenderer _boundary;
        private LineRenderer _timer;
        private Vector3 _center;
        private float _age;
        private float _warning;
        private float _radius;
        private int _damage;
        private bool _fired;
        private GUIStyle _style;

        /// <summary>
        /// Creates a coloured boundary at full radius and a white timer ring inside it; both are
        /// built before Update runs.
        /// </summary>
        internal void Initialize(Vector3 center, Enemy source, float warning, float radius, int damage)
        {
            _center = center;
            _source = source;
            _warning = warning;
            _radius = radius;
            _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            _boundary = WesleyHazardVisuals.CreateRing(gameObject, "FlashpointBoundary", _material, center, radius, .09f, Color);
            _timer = WesleyHazardVisuals.CreateRing(gameObject, "FlashpointTimer", _material, center, radius, .06f, Color.white);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Fraction of the warning remaining. With warning 2, radius 4 and age 1, the timer
            // ring scales to 2; it never shrinks below 0.1.
            float fraction = Mathf.Clamp01(1f - _age / _warning);
            if (_timer != null) _timer.transform.localScale = Vector3.one * Mathf.Max(.1f, _radius * fraction);
            if (_boundary != null)
            {
                Color color = _fired ? Color.white : Color;
                // Before firing, alpha pulses between 0.45 and 0.9. After firing, the boundary
                // turns solid white at 0.95 for the remaining 0.35 s.
                color.a = _fired ? .95f : .45f + .45f * Mathf.Abs(Mathf.Sin(_age * 9f));
                WesleyHazardVisuals.SetColor(_boundary, color);
            }
            // _fired makes Fire run exactly once. The object lingers 0.35 s afterwards so the
            // white flash is visible.
            if (!_fired && _age >= _warning) Fire();
            if (_age >= _warning + .35f) Destroy(gameObject);
        }

        /// <summary>
        /// Hurts every local, non-disabled player within _radius on the ground plane, regardless of
        /// height.
        /// </summary>
        private void Fire()
        {
            _fired = true;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                // Deliberately no cover: it is a fixed, flat danger field.
                if (WesleyHazardVisuals.HorizontalDistance(player.transform.position, _center) <= _radius)
                    FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            }
        }

        private void OnGUI()
        {
            // Hides the banner once the burn has happened. It shows within radius + 4 so players
            // near the edge are warned too.
            if (_fired) return;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player) &&
                    WesleyHazardVisuals.HorizontalDistance(player.transform.position, _center) <= _radius + 4f)
                {
                    WesleyHazardVisuals.DrawHud(ref _style, 11, Color,
                        "FLASHPOINT — LEAVE THE BURN ZONE  " + Mathf.Max(0f, _warning - _age).ToString("0.0"));
                    break;
                }
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }

    /// <summary>Scrambler: detonates in its range unless cover breaks line of sight.</summary>
    public sealed class WesleyScramblerHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Scrambler);
        private Enemy _source;
        private Material _material;
        private LineRenderer _ring;
        private Vector3 _center;
        private float _age;
        private float _warning;
        private float _radius;
        private float _force;
        private int _damage;
        private bool _fired;
        private GUIStyle _style;

        /// <summary>
        /// force is the impulse strength applied to hit players in Fire. The ring starts at full
        /// radius.
        /// </summary>
        internal void Initialize(Vector3 center, Enemy source, float warning, float radius, float force, int damage)
        {
            _center = center;
            _source = source;
            _warning = warning;
            _radius = radius;
            _force = force;
            _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            _ring = WesleyHazardVisuals.CreateRing(gameObject, "ScramblerPulse", _material, center, radius, .08f, Color);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_ring != null)
            {
                // The ring contracts from _radius down to 0.2 over the warning, as a visual
                // countdown to detonation.
                float current = Mathf.Lerp(_radius, .2f, Mathf.Clamp01(_age / _warning));
                _ring.transform.localScale = new Vector3(current, 1f, current);
                WesleyHazardVisuals.SetColor(_ring, _fired ? Color.white : Color);
            }
            if (!_fired && _age >= _warning) Fire();
            if (_age >= _warning + .35f) Destroy(gameObject);
        }

        /// <summary>
        /// A player is hit only inside _radius horizontally and only if the line from the centre to
        /// them at 0.7 height is clear. Hit players take damage and are pushed away.
        /// </summary>
        private void Fire()
        {
            _fired = true;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                Vector3 position = player.transform.position;
                if (WesleyHazardVisuals.HorizontalDistance(position, _center) > _radius) continue;
                if (FusionShared.HasDefaultCover(_center + Vector3.up * .7f, position + Vector3.up * .7f, _source == null ? null : _source.transform, .08f, .18f)) continue;
                FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
                // Push points horizontally away from the centre with a fixed upward component of
                // 0.35 before normalising. A player 3 units east gets about (0.993, 0.116, 0)
                // times _force.
                Vector3 push = position - _center; push.y = .35f;
                if (push.sqrMagnitude < .01f) push = Vector3.up;
                // Any exception from ForceImpulse is caught, so the loop still reaches the
                // remaining players.
                try { player.ForceImpulse(push.normalized * _force); } catch { }
            }
        }

        private void OnGUI()
        {
            if (_fired) return;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player) &&
                    WesleyHazardVisuals.HorizontalDistance(player.transform.position, _center) <= _radius + 2f)
                {
                    WesleyHazardVisuals.DrawHud(ref _style, 11, Color,
                        "SCRAMBLER — LEAVE OR BREAK LINE OF SIGHT  " + Mathf.Max(0f, _warning - _age).ToString("0.0"));
                    break;
                }
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
