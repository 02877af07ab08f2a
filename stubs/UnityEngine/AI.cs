// Stand-in for the Unity engine (UnityEngine.AI): NavMesh sampling on the floor colliders, NavMeshAgent data.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
    }

    public static class NavMesh
    {
        // The nav mesh is the floor: the first Default-layer surface below the point (starting up to 1 m above it);
        // with nothing below, the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 p = sourcePosition;
            float lift = Mathf.Min(maxDistance, 1f);
            if (Physics.Raycast(sourcePosition + Vector3.up * lift, Vector3.down, out RaycastHit ground, maxDistance + lift, 1, QueryTriggerInteraction.Ignore))
                p = ground.point;
            hit = new NavMeshHit { position = p, distance = (p - sourcePosition).magnitude };
            return hit.distance <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public Vector3 velocity { get; set; }
        public void ResetPath() { }
    }
}
