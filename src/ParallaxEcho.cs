using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// An echo of the Shadow Child left where it teleported away. After a 1.1 s telegraph it strikes
    /// 14 units along the captured direction, stopped by cover.
    /// </summary>
    public sealed class ParallaxEcho : MonoBehaviour
    {
        private ParallaxFusion _source;
        private Vector3 _start, _end;
        private double _time;
        private bool _struck;
        private LineRenderer _lane;

        internal void Initialize(ParallaxFusion source, Vector3 departure, Vector3 direction, double time)
        {
            _source = source; _time = time;
            direction.y = 0f;
            _start = ReworkAccess.Floor(departure);
            // The lane is clipped at chest height and laid back on the floor.
            _end = FusionShared.ClipToDefaultCover(_start + Vector3.up * 0.9f, direction.normalized, 14f, source.Root, 0.08f, 0.18f) - Vector3.up * 0.9f;
            ReworkVisual.Shape(transform, PrimitiveType.Capsule, _start + Vector3.up * 0.9f, new Vector3(0.6f, 0.9f, 0.6f), ParallaxFusion.AuraColor);
            _lane = ReworkVisual.Line(transform, ParallaxFusion.AuraColor, 0.1f, _start, _end);
        }

        private void Update()
        {
            // Removed with its source.
            if (_source == null || !_source.Living) { Destroy(gameObject); return; }
            double age = ReworkAccess.Now - _time;
            if (age < 0.0) return;
            if (!_struck && age >= 1.1)
            {
                _struck = true;
                _lane.widthMultiplier = 2.2f;
                ReworkVisual.Burst(_end, ParallaxFusion.AuraColor, 1.5f);
                // One strike, so a player is hurt at most once. Each client tests only its own
                // local player.
                foreach (PlayerAvatar player in FusionShared.AllPlayers())
                    if (ReworkAccess.Alive(player) && FusionShared.IsLocalPlayer(player) &&
                        FusionShared.DistanceToSegment(player.transform.position, _start, _end) <= 1.1f &&
                        ReworkAccess.Clear(_start + Vector3.up * 0.9f, ReworkAccess.Chest(player), _source.Root))
                        FusionShared.HurtOwnedPlayer(player, ReworkRules.EchoDamage, _start, _source.Enemy);
            }
            if (age >= 1.5) Destroy(gameObject);
        }
    }
}
