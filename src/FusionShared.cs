using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Helpers shared by the fusions: players, cover, floor, HUD lanes, the aura glow and the
    /// timed shields and boosts that the Harmony patches below apply to the game's own hit paths.
    /// </summary>
    internal static class FusionShared
    {
        private const string GlowName = "Lorrato mutation glow";
        private static readonly Dictionary<EnemyHealth, KeyValuePair<float, float>> Resistances = new Dictionary<EnemyHealth, KeyValuePair<float, float>>();
        private static ParticleScriptExplosion _explosion;

        internal static List<PlayerAvatar> AllPlayers()
        {
            var players = new List<PlayerAvatar>();
            foreach (PlayerAvatar player in PlayerAvatar.all) if (player != null) players.Add(player);
            return players;
        }

        /// <summary>
        /// In multiplayer only the avatar this client owns is local; single player has only its own.
        /// </summary>
        internal static bool IsLocalPlayer(PlayerAvatar player) =>
            player != null && (!SemiFunc.IsMultiplayer() || (player.photonView != null && player.photonView.IsMine));

        internal static bool IsPlayerDisabled(PlayerAvatar player) =>
            player == null || player.isDisabled || !player.gameObject.activeInHierarchy;

        internal static PlayerAvatar NearestPlayer(Vector3 position, float maxDistance)
        {
            PlayerAvatar best = null;
            float bestSqr = maxDistance * maxDistance;
            foreach (PlayerAvatar player in AllPlayers())
            {
                if (IsPlayerDisabled(player)) continue;
                float sqr = (player.transform.position - position).sqrMagnitude;
                if (sqr <= bestSqr) { bestSqr = sqr; best = player; }
            }
            return best;
        }

        internal static List<PlayerAvatar> PlayersInRadius(Vector3 position, float radius)
        {
            var players = AllPlayers();
            players.RemoveAll(player => IsPlayerDisabled(player) || (player.transform.position - position).sqrMagnitude > radius * radius);
            return players;
        }

        /// <summary>
        /// Only the client that owns the player applies the hit, through the game's player health,
        /// so each hit lands once.
        /// </summary>
        internal static void HurtOwnedPlayer(PlayerAvatar player, int damage, Vector3 from, Enemy source)
        {
            if (damage <= 0 || !IsLocalPlayer(player) || IsPlayerDisabled(player) || player.playerHealth == null) return;
            player.playerHealth.Hurt(damage, false, source != null ? source.EnemyIndex : -1);
        }

        internal static int GetHealthCurrent(EnemyHealth health) => ReworkAccess.Read(health, "healthCurrent", 0);

        internal static void SetHealthCurrent(EnemyHealth health, int value) => ReworkAccess.Write(health, "healthCurrent", value);

        /// <summary>
        /// One light per enemy, kept under the given transform and refreshed from the config on each
        /// call.
        /// </summary>
        internal static void ApplyMutationGlow(Transform target, Color color)
        {
            if (target == null) return;
            Transform glow = target.Find(GlowName);
            if (glow == null)
            {
                glow = new GameObject(GlowName).transform;
                glow.SetParent(target, false);
                glow.localPosition = Vector3.up;
            }
            Light light = glow.GetComponent<Light>() ?? glow.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = Plugin.MutationAuraRange.Value;
            light.intensity = Plugin.MutationAuraIntensity.Value;
        }

        internal static bool IsMutationGlow(Light light) => light != null && light.name == GlowName;

        internal static void SpawnWarningRing(Vector3 center, Color color, float fromRadius, float toRadius, float seconds)
        {
            new GameObject("Lorrato warning ring").AddComponent<WarningRing>().Initialize(center, color, fromRadius, toRadius, seconds);
        }

        internal static Vector3 ProjectToGround(Vector3 position)
        {
            return Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 6f, LayerMask.GetMask("Default"),
                QueryTriggerInteraction.Ignore) ? hit.point + Vector3.up * 0.05f : position;
        }

        /// <summary>
        /// Sweeps a sphere of the given radius along the direction and stops margin short of the
        /// first Default-layer collider that is not part of ignore.
        /// </summary>
        internal static Vector3 ClipToDefaultCover(Vector3 from, Vector3 direction, float length, Transform ignore, float radius, float margin)
        {
            float distance = FirstCover(from, direction, length, ignore, radius);
            return from + direction * (distance < length ? Mathf.Max(0f, distance - margin) : length);
        }

        /// <summary>
        /// True when Default-layer cover lies between a and b; the last margin before b is not
        /// tested, so the surface b stands on does not count.
        /// </summary>
        internal static bool HasDefaultCover(Vector3 a, Vector3 b, Transform ignore, float radius, float margin)
        {
            Vector3 delta = b - a;
            float length = delta.magnitude - margin;
            return length > 0f && FirstCover(a, delta.normalized, length, ignore, radius) < length;
        }

        private static float FirstCover(Vector3 from, Vector3 direction, float length, Transform ignore, float radius)
        {
            float best = length;
            foreach (RaycastHit hit in Physics.SphereCastAll(from, radius, direction, length, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                if (hit.collider != null && (ignore == null || !hit.collider.transform.IsChildOf(ignore)) && hit.distance < best) best = hit.distance;
            return best;
        }

        internal static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            float fraction = AttackGeometry.ClosestFraction(point.x, point.y, point.z, a.x, a.y, a.z, b.x, b.y, b.z);
            return Vector3.Distance(point, Vector3.Lerp(a, b, fraction));
        }

        /// <summary>
        /// HUD lines stack down from the top centre of the screen, one lane per line.
        /// </summary>
        internal static Rect HudRect(int lane, float width) => new Rect((Screen.width - width) * 0.5f, 60f + lane * 34f, width, 34f);

        internal static List<PhysGrabObject> PhysObjectsInRadius(Vector3 center, float radius)
        {
            var found = new List<PhysGrabObject>();
            foreach (Collider collider in Physics.OverlapSphere(center, radius))
            {
                PhysGrabObject item = collider.GetComponentInParent<PhysGrabObject>();
                if (item != null && !found.Contains(item)) found.Add(item);
            }
            return found;
        }

        /// <summary>
        /// Drops the navigation path and speed for this frame; callers renew it every frame.
        /// </summary>
        internal static void FreezeAgent(Enemy enemy)
        {
            NavMeshAgent agent = enemy != null ? enemy.GetComponentInChildren<NavMeshAgent>() : null;
            if (agent == null) return;
            agent.ResetPath();
            agent.velocity = Vector3.zero;
        }

        internal static PhysGrabObject GetPlayerPhysGrabObject(PlayerAvatar player) =>
            ReworkAccess.Read<PlayerTumble>(player, "tumble")?.physGrabObject;

        /// <summary>
        /// For the given seconds, a hit of this object on a player deals multiplier times its
        /// damage (0 makes it harmless).
        /// </summary>
        internal static void BoostThrownImpact(PhysGrabObject item, float multiplier, float seconds)
        {
            if (item != null) item.OverrideImpactHurt(multiplier, seconds);
        }

        /// <summary>
        /// The game's indestructible override: the valuable loses no value from hits meanwhile.
        /// </summary>
        internal static void ProtectValuable(PhysGrabObject item, float seconds)
        {
            if (item != null) item.OverrideIndestructible(seconds);
        }

        internal static bool TryGetSafeRandomPoint(Vector3 origin, out Vector3 point)
        {
            int mask = LayerMask.GetMask("Default");
            for (int i = 0; i < 12; i++)
            {
                Vector2 offset = Random.insideUnitCircle * 20f;
                if (!NavMesh.SamplePosition(origin + new Vector3(offset.x, 0f, offset.y), out NavMeshHit hit, 3f, -1)) continue;
                // A verified point has a floor under it and room for a body above it.
                if (!Physics.Raycast(hit.position + Vector3.up * 0.5f, Vector3.down, 2f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckSphere(hit.position + Vector3.up * 0.9f, 0.4f, mask, QueryTriggerInteraction.Ignore)) continue;
                point = hit.position;
                return true;
            }
            point = origin;
            return false;
        }

        /// <summary>
        /// The game's explosion, run on every client that is told about the blast: its hurt
        /// volume hurts only the players this client owns, and enemies only on the master. The
        /// source enemy, if given, is not hurt by it.
        /// </summary>
        internal static void ExplodeAuthoritative(Vector3 position, float size, int playerDamage, int enemyDamage, ParticleScriptExplosion explosion, Enemy source, float forceMultiplier)
        {
            ParticlePrefabExplosion blast = Explosion(explosion).Spawn(position, size, playerDamage, enemyDamage, forceMultiplier);
            if (source != null && blast != null && blast.HurtCollider != null) blast.HurtCollider.enemyHost = source;
        }

        /// <summary>
        /// The given explosion script, or one kept for the plug-in's own blasts.
        /// </summary>
        internal static ParticleScriptExplosion Explosion(ParticleScriptExplosion explosion = null)
        {
            if (explosion != null) return explosion;
            if (_explosion == null) _explosion = new GameObject("Lorrato explosions").AddComponent<ParticleScriptExplosion>();
            return _explosion;
        }

        /// <summary>
        /// The stronger of the current and the new shield holds, for the later of their ends.
        /// </summary>
        internal static void ApplyDamageResistanceAtLeast(EnemyHealth health, float fraction, float seconds)
        {
            if (health == null) return;
            float until = Time.time + seconds;
            if (Resistances.TryGetValue(health, out var current) && current.Value > Time.time)
            {
                fraction = Mathf.Max(fraction, current.Key);
                until = Mathf.Max(until, current.Value);
            }
            Resistances[health] = new KeyValuePair<float, float>(Mathf.Clamp01(fraction), until);
        }

        internal static float Resistance(EnemyHealth health) =>
            Resistances.TryGetValue(health, out var shield) && shield.Value > Time.time ? shield.Key : 0f;
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    internal static class DamageResistancePatch
    {
        /// <summary>
        /// Blood Bank's shield: the damage shrinks by the active fraction, rounded to the nearest
        /// point.
        /// </summary>
        private static void Prefix(EnemyHealth __instance, ref int _damage)
        {
            float resistance = FusionShared.Resistance(__instance);
            if (resistance > 0f) _damage = Mathf.RoundToInt(_damage * (1f - resistance));
        }
    }

    public sealed class WarningRing : MonoBehaviour
    {
        private const int Segments = 48;
        private LineRenderer _line;
        private Vector3 _center;
        private float _from, _to, _seconds, _age;

        internal void Initialize(Vector3 center, Color color, float fromRadius, float toRadius, float seconds)
        {
            _center = center; _from = fromRadius; _to = toRadius; _seconds = Mathf.Max(0.01f, seconds);
            _line = ReworkVisual.Line(transform, color, 0.06f, new Vector3[Segments + 1]);
            Draw(_from);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            Draw(Mathf.Lerp(_from, _to, _age / _seconds));
            if (_age >= _seconds) Destroy(gameObject);
        }

        private void Draw(float radius)
        {
            for (int i = 0; i <= Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                _line.SetPosition(i, _center + new Vector3(Mathf.Cos(angle) * radius, 0.05f, Mathf.Sin(angle) * radius));
            }
        }
    }
}
