/*
 * Puts a colored point light and a fading trail on a thrown object for a set time. Attach reuses
 * an existing component on the object. Initialize only extends the remaining time and builds the
 * effect once. When the time runs out the component removes itself, and OnDestroy deletes the
 * effect object and its material.
 */
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

public class RailgunProjectileVisual : MonoBehaviour
{
    private GameObject? _effect;
    private Material? _material;
    private float _remaining;

    public static void Attach(PhysGrabObject projectile, float seconds, Color color)
    {
        if (projectile == null)
        {
            return;
        }
        RailgunProjectileVisual visual = projectile.GetComponent<RailgunProjectileVisual>() ?? projectile.gameObject.AddComponent<RailgunProjectileVisual>();
        visual.Initialize(seconds, color);
    }

    private void Initialize(float seconds, Color color)
    {
        // Keeps the longer time; for example, 0.5 seconds remaining and a new call with 2 gives 2.
        _remaining = Mathf.Max(_remaining, seconds);
        // A repeat Attach only extends the timer; the light and trail are not rebuilt.
        if (_effect != null)
        {
            return;
        }
        _effect = new GameObject("LorratoRailgunCharge");
        _effect.transform.SetParent(transform, false);
        _effect.transform.localPosition = Vector3.zero;
        Light light = _effect.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 3.5f;
        light.intensity = 7f;
        light.shadows = LightShadows.None;
        TrailRenderer trail = _effect.AddComponent<TrailRenderer>();
        trail.time = 0.45f;
        trail.startWidth = 0.14f;
        trail.endWidth = 0.015f;
        trail.startColor = new Color(color.r, color.g, color.b, 0.95f);
        trail.endColor = new Color(color.r, color.g, color.b, 0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        trail.receiveShadows = false;
        Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Unlit/Color");
        if (shader != null)
        {
            _material = new Material(shader);
            trail.material = _material;
        }
    }

    private void Update()
    {
        _remaining -= Time.deltaTime;
        if (_remaining <= 0f)
        {
            // Destroys only this component, not the projectile; OnDestroy then cleans up the
            // effect and material.
            Destroy(this);
        }
    }

    private void OnDestroy()
    {
        if (_effect != null)
        {
            Destroy(_effect);
        }
        if (_material != null)
        {
            Destroy(_material);
        }
    }
}
