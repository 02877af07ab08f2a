using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>Crossfire: two perpendicular lanes cross at the target's captured ground point.</summary>
    public sealed class WesleyCrossfireHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Crossfire);
        private Enemy _source;
        private Material _material;
        private readonly LineRenderer[] _lanes = new LineRenderer[2];
        /// <summary>Start and end of the lane along the captured direction, then of the one across it.</summary>
        private readonly Vector3[] _ends = new Vector3[4];
        private Vector3 _center;
        private float _age;
        private float _warning;
        private float _length;
        private float _halfWidth;
        private int _damage;
        private bool _fired;
        private GUIStyle _style;

        internal void Initialize(Vector3 center, Vector3 forward, Enemy source, float warning, float length, float halfWidth, int damage)
        {
            _center = center;
            _source = source;
            _warning = warning;
            _length = length;
            _halfWidth = halfWidth;
            _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            forward.y = 0f;
            forward.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, forward);
            Transform ignore = source == null ? null : source.transform;
            // Each lane runs half its length to both sides of the centre. Walls are looked for 0.6
            // above the floor, and the ends are laid back on it.
            Vector3 raised = center + Vector3.up * .6f;
            Vector3[] directions = { forward, -forward, across, -across };
            for (int i = 0; i < 4; i++)
                _ends[i] = FusionShared.ClipToDefaultCover(raised, directions[i], length * .5f, ignore, .08f, .18f) - Vector3.up * .55f;
            for (int lane = 0; lane < 2; lane++)
            {
                var owner = new GameObject("CrossfireLane" + (lane + 1));
                owner.transform.SetParent(transform, false);
                _lanes[lane] = WesleyHazardVisuals.CreateLine(owner, _material, halfWidth * .5f);
                _lanes[lane].SetPosition(0, _ends[lane * 2]);
                _lanes[lane].SetPosition(1, _ends[lane * 2 + 1]);
                WesleyHazardVisuals.SetColor(_lanes[lane], Color);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            foreach (LineRenderer lane in _lanes)
            {
                if (lane == null) continue;
                // The lanes pulse thin until firing, then flash white at their full damaging width.
                Color color = _fired ? Color.white : Color;
                color.a = _fired ? .95f : .45f + .45f * Mathf.Abs(Mathf.Sin(_age * 9f));
                WesleyHazardVisuals.SetColor(lane, color);
                lane.widthMultiplier = _fired ? _halfWidth * 2f : _halfWidth * .5f;
            }
            if (!_fired && _age >= _warning) Fire();
            if (_age >= _warning + .35f) Destroy(gameObject);
        }

        private void Fire()
        {
            _fired = true;
            // Damage is applied once, at firing. Only horizontal distance to a lane counts, as for
            // Flashpoint.
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                if (InLane(player.transform.position, 0) || InLane(player.transform.position, 2))
                    FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            }
        }

        private bool InLane(Vector3 position, int first)
        {
            position.y = _ends[first].y;
            Vector3 end = _ends[first + 1];
            end.y = _ends[first].y;
            return FusionShared.DistanceToSegment(position, _ends[first], end) <= _halfWidth;
        }

        private void OnGUI()
        {
            // The HUD disappears once fired and shows within half the lane length + 2.
            if (_fired) return;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player) &&
                    WesleyHazardVisuals.HorizontalDistance(player.transform.position, _center) <= _length * .5f + 2f)
                {
                    WesleyHazardVisuals.DrawHud(ref _style, 11, Color,
                        "CROSSFIRE — GET OUT OF BOTH LANES  " + Mathf.Max(0f, _warning - _age).ToString("0.0"));
                    break;
                }
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }

    /// <summary>Barrage: three shots fired one after another from the enemy along the captured aim.</summary>
    public sealed class WesleyBarrageHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Barrage);
        private Enemy _source;
        private Material _material;
        private LineRenderer _tell;
        private readonly LineRenderer[] _shots = new LineRenderer[3];
        /// <summary>
        /// One hit per barrage: a player caught by several shots is hurt once.
        /// </summary>
        private readonly HashSet<int> _hits = new HashSet<int>();
        private Vector3 _origin;
        private Vector3 _forward;
        private float _age;
        private float _warning;
        private float _length;
        private float _halfWidth;
        private int _damage;
        private int _shotsFired;
        private GUIStyle _style;

        internal void Initialize(Vector3 origin, Vector3 forward, Enemy source, float warning, float length, float halfWidth, int damage)
        {
            _origin = origin;
            _forward = forward.normalized;
            _source = source;
            _warning = warning;
            _length = length;
            _halfWidth = halfWidth;
            _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            _tell = WesleyHazardVisuals.CreateLine(gameObject, _material, .06f);
            _tell.SetPosition(0, origin);
            _tell.SetPosition(1, Clip());
            WesleyHazardVisuals.SetColor(_tell, Color);
        }

        /// <summary>
        /// Each shot is clipped by the walls in its way when it fires.
        /// </summary>
        private Vector3 Clip()
        {
            return FusionShared.ClipToDefaultCover(_origin, _forward, _length, _source == null ? null : _source.transform, .08f, .18f);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            Color color = Color;
            color.a = .45f + .45f * Mathf.Abs(Mathf.Sin(_age * 9f));
            WesleyHazardVisuals.SetColor(_tell, color);
            // Shots fire at the end of the warning and 0.3 s apart.
            while (_shotsFired < 3 && _age >= _warning + _shotsFired * .3f) Fire(_shotsFired++);
            for (int i = 0; i < _shotsFired; i++)
                if (_shots[i] != null) _shots[i].gameObject.SetActive(_age < _warning + i * .3f + .2f);
            if (_age >= _warning + .6f + .35f) Destroy(gameObject);
        }

        private void Fire(int shot)
        {
            Vector3 end = Clip();
            var owner = new GameObject("BarrageShot" + (shot + 1));
            owner.transform.SetParent(transform, false);
            _shots[shot] = WesleyHazardVisuals.CreateLine(owner, _material, _halfWidth * 2f);
            _shots[shot].SetPosition(0, _origin);
            _shots[shot].SetPosition(1, end);
            WesleyHazardVisuals.SetColor(_shots[shot], Color.white);
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                int id = player.GetInstanceID();
                if (_hits.Contains(id)) continue;
                // The aim was taken at 0.8 above the target's feet, so that point is tested.
                if (FusionShared.DistanceToSegment(player.transform.position + Vector3.up * .8f, _origin, end) > _halfWidth) continue;
                _hits.Add(id);
                FusionShared.HurtOwnedPlayer(player, _damage, _origin, _source);
            }
        }

        private void OnGUI()
        {
            // Shown until the last shot, within the lane length + 2 of the enemy.
            if (_shotsFired >= 3) return;
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player) &&
                    WesleyHazardVisuals.HorizontalDistance(player.transform.position, _origin) <= _length + 2f)
                {
                    WesleyHazardVisuals.DrawHud(ref _style, 11, Color,
                        "BARRAGE — STEP OUT OF THE FIRING LINE  " + Mathf.Max(0f, _warning - _age).ToString("0.0"));
                    break;
                }
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }

    /// <summary>Effigy: curses the target at their captured position; they must get far enough away.</summary>
    public sealed class WesleyEffigyHazard : MonoBehaviour
    {
        private static readonly Color Color = WesleyMutationFusion.AuraColor(WesleyMutationKind.Effigy);
        private Enemy _source;
        private Material _material;
        private LineRenderer _boundary;
        private LineRenderer _tether;
        private PlayerAvatar _target;
        private Vector3 _center;
        private float _age;
        private float _warning;
        private float _escape;
        private int _damage;
        private bool _fired;
        private GUIStyle _style;

        internal void Initialize(int targetViewId, Vector3 center, Enemy source, float warning, float escapeDistance, int damage)
        {
            _target = WesleyHazardVisuals.FindPlayer(targetViewId);
            _center = center;
            _source = source;
            _warning = warning;
            _escape = escapeDistance;
            _damage = damage;
            _material = WesleyHazardVisuals.CreateMaterial();
            // The circle marks the escape distance; the tether ties the cursed player to its centre.
            _boundary = WesleyHazardVisuals.CreateRing(gameObject, "EffigyCurseCircle", _material, center, escapeDistance, .08f, Color);
            _tether = WesleyHazardVisuals.CreateLine(gameObject, _material, .05f);
            WesleyHazardVisuals.SetColor(_tether, Color);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (_tether != null)
            {
                _tether.SetPosition(0, _center + Vector3.up * .05f);
                _tether.SetPosition(1, _target != null ? _target.transform.position + Vector3.up * .8f : _center);
            }
            if (!_fired && _age >= _warning) Fire();
            if (_age >= _warning + .35f) Destroy(gameObject);
        }

        private void Fire()
        {
            _fired = true;
            WesleyHazardVisuals.SetColor(_boundary, Color.white);
            // Only the cursed player, and only on the client that owns them.
            if (_target == null || !FusionShared.IsLocalPlayer(_target) || FusionShared.IsPlayerDisabled(_target)) return;
            if (WesleyHazardVisuals.HorizontalDistance(_target.transform.position, _center) < _escape)
                FusionShared.HurtOwnedPlayer(_target, _damage, _center, _source);
        }

        private void OnGUI()
        {
            // Only the cursed player sees the countdown, with the distance still to go.
            if (_fired || _target == null || !FusionShared.IsLocalPlayer(_target) || FusionShared.IsPlayerDisabled(_target)) return;
            float left = Mathf.Max(0f, _escape - WesleyHazardVisuals.HorizontalDistance(_target.transform.position, _center));
            WesleyHazardVisuals.DrawHud(ref _style, 11, Color,
                (left > 0f ? "EFFIGY — YOU ARE CURSED, RUN " + left.ToString("0.0") + " M  " : "EFFIGY — ESCAPED, STAY OUT  ") + Mathf.Max(0f, _warning - _age).ToString("0.0"));
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
