/*
 * Builds a ground hazard of straight cracks running from one origin to each end point. Initialize
 * creates one LineRenderer per end. Update ages the field, flickering it during the warning
 * period, then turning it hot and fading it over the last 1.2 seconds of its lifetime. While hot,
 * each client tests only its own local player against every segment, skips the player if cover
 * blocks the line from the origin, and hurts at most once per cooldown. The object destroys itself
 * at the end of its lifetime and frees the materials it created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class FaultlineCrackField : MonoBehaviour
{
    private readonly List<LineRenderer> _lines = [];
    private readonly List<Material> _materials = [];
    private Vector3 _origin;
    /// <summary>
    /// Holds the caller's array reference, and is used for both drawing and hit tests.
    /// </summary>
    private Vector3[] _ends = [];
    /// <summary>
    /// Seconds of harmless warning before the cracks start to hurt.
    /// </summary>
    private float _warning;
    private float _lifetime;
    /// <summary>
    /// The hit distance from a segment; the drawn line uses 30% of it.
    /// </summary>
    private float _width;
    private int _damage;
    private Enemy? _source;
    private float _age;
    /// <summary>
    /// Starts at zero, so the first hot frame can already hit.
    /// </summary>
    private float _nextHit;

    public void Initialize(Vector3 origin, Vector3[] ends, float warning, float lifetime, float width, int damage, Enemy? source)
    {
        _origin = origin;
        _ends = ends;
        _warning = warning;
        _lifetime = lifetime;
        _width = width;
        _damage = damage;
        _source = source;
        // If neither shader is found, the lines keep their default material and nothing is added
        // to _materials.
        Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        foreach (Vector3 end in ends)
        {
            GameObject go = new("CrackBranch");
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            // Both points are raised 0.07 units so the line sits just above the given ground
            // points.
            line.SetPosition(0, origin + Vector3.up * 0.07f);
            line.SetPosition(1, end + Vector3.up * 0.07f);
            // For example, a width of 1 draws 0.3, while a width of 0.1 gives 0.03 and is floored
            // to 0.07.
            line.widthMultiplier = Mathf.Max(0.07f, width * 0.3f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (shader != null)
            {
                Material material = new(shader);
                line.material = material;
                _materials.Add(material);
            }
            _lines.Add(line);
        }
    }

    private void Update()
    {
        _age += Time.deltaTime;
        bool hot = _age >= _warning;
        // For example, with a lifetime of 5 and an age of 4.4, the fade is 0.6 / 1.2 = 0.5.
        float fade = Mathf.Clamp01((_lifetime - _age) / 1.2f);
        // While warning, green is 0.7 and alpha pulses between 0.35 and 0.95 through |sin(age ×
        // 11)|; once hot, green drops to 0.28 and alpha follows the fade, floored at 0.1.
        Color color = new(1f, hot ? 0.28f : 0.7f, 0.02f, hot ? Mathf.Max(0.1f, fade) : 0.35f + Mathf.Abs(Mathf.Sin(_age * 11f)) * 0.6f);
        foreach (LineRenderer line in _lines)
        {
            if (line != null)
            {
                line.startColor = line.endColor = color;
            }
        }
        if (hot && Time.time >= _nextHit)
        {
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                // Only the local player is tested, so each client applies damage to its own
                // player.
                if (!FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player))
                {
                    continue;
                }
                bool onCrack = false;
                foreach (Vector3 end in _ends)
                {
                    if (FusionShared.DistanceToSegment(player.transform.position, _origin, end) <= _width)
                    {
                        onCrack = true;
                        break;
                    }
                }
                if (!onCrack)
                {
                    continue;
                }
                // The enemy's EnemyParent transform is passed to the cover test together with the
                // origin and the player position, both raised 0.35 units.
                Transform? sourceTransform = _source != null ? _source.GetComponentInParent<EnemyParent>()?.transform : null;
                if (FusionShared.HasDefaultCover(_origin + Vector3.up * 0.35f, player.transform.position + Vector3.up * 0.35f, sourceTransform, 0.08f, 0.18f))
                {
                    continue;
                }
                // The cooldown is set before damage is applied and is floored at 0.25 seconds.
                _nextHit = Time.time + Mathf.Max(0.25f, Plugin.FaultlineHitCooldown.Value);
                FusionShared.HurtOwnedPlayer(player, _damage, _origin, _source);
                try
                {
                    player.ForceImpulse(Vector3.up * 5f);
                }
                catch
                {
                    // The damage RPC is authoritative if direct physics APIs differ.
                }
                // Stops after the first player hurt this frame.
                break;
            }
        }
        if (_age >= _lifetime)
        {
            // Destroying the GameObject triggers OnDestroy, which frees the line materials.
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        foreach (Material material in _materials)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
