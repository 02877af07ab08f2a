using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Visuals for the reworked attacks. Every object made here owns its material through a
    /// ReworkMaterial, so destroying the object frees the material too.
    /// </summary>
    internal static class ReworkVisual
    {
        internal static LineRenderer Line(Transform parent, Color color, float width, params Vector3[] points)
        {
            var go = new GameObject("Rework line");
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.startWidth = line.endWidth = 1f;
            line.widthMultiplier = width;
            line.startColor = line.endColor = color;
            line.material = Own(go, color);
            line.positionCount = points.Length;
            line.SetPositions(points);
            return line;
        }

        /// <summary>
        /// A short flash: a ring that opens to the given size in a quarter of a second.
        /// </summary>
        internal static void Burst(Vector3 position, Color color, float size)
        {
            FusionShared.SpawnWarningRing(position, color, 0.1f, size, 0.25f);
        }

        /// <summary>
        /// A primitive without its collider, so it never counts as cover or blocks a body.
        /// </summary>
        internal static GameObject Shape(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            Collider collider = go.GetComponent<Collider>();
            if (collider != null) Object.DestroyImmediate(collider);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.localScale = scale;
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.material = Own(go, color);
            return go;
        }

        /// <summary>
        /// Plays the game's Sound held in the owner's field of that name, if it has one.
        /// </summary>
        internal static void Sound(object owner, string soundField, Vector3 position)
        {
            ReworkAccess.Read<Sound>(owner, soundField)?.Play(position, 1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// The game's explosion effect with no damage; only the first of a series is heard and
        /// shakes the camera.
        /// </summary>
        internal static void HarmlessExplosion(Vector3 position, bool first)
        {
            FusionShared.Explosion().Spawn(position, 1f, 0, 0, 0f, true, !first, first ? 1f : 0f);
        }

        private static Material Own(GameObject go, Color color)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return null;
            var material = new Material(shader) { color = color };
            go.AddComponent<ReworkMaterial>().Material = material;
            return material;
        }
    }

    /// <summary>
    /// Frees the material made for its object. With no material it is a plain parent for effect
    /// visuals (see ReworkedMutation.Effect).
    /// </summary>
    public sealed class ReworkMaterial : MonoBehaviour
    {
        internal Material Material;

        private void OnDestroy()
        {
            if (Material != null) Destroy(Material);
        }
    }
}
