/*
 * Runs beside a Spewer and reacts on the master each time the Spewer's state enters Puke. At that
 * moment it infects the nearest loose valuables and sends one RPC to every client, which makes a
 * spore cloud (up to three per Spewer) and hangs a green glow mark on each infected valuable. The
 * master then watches its list of infected valuables. When one is grabbed, it sends a backlash
 * RPC, and each client removes the mark, shows a burst and hurts its own player if that player is
 * holding the valuable or standing close. Objects are matched across clients by photon view ID, or
 * by instance ID offline.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Contagion. Each puke of the Spewer leaves a lingering spore cloud (at most three per Spewer),
    // and the master infects the nearest loose valuables around the puke. A player who grabs an
    // infected valuable sets off its toxic backlash, once per infection.
    public class ContagionFusion : MonoBehaviour
    {
        /// <summary>
        /// One colour serves the enemy's aura, the infection glow and the backlash burst, so
        /// players can link all three.
        /// </summary>
        internal static readonly Color AuraColor = new Color(0.45f, 1f, 0.1f);
        /// <summary>
        /// Name of the child object that marks an infection. Every client finds it by this name to
        /// tell whether a valuable is already infected.
        /// </summary>
        private const string InfectionName = "LorratoContagionInfection";

        /// <summary>
        /// Holds the clouds this Spewer made. Destroyed clouds are removed before the count is
        /// checked against the cap.
        /// </summary>
        private readonly List<ContagionSporeCloud> _clouds = new List<ContagionSporeCloud>();
        /// <summary>
        /// Master only: the valuables this Spewer infected that nobody has grabbed yet.
        /// </summary>
        private readonly List<PhysGrabObject> _infected = new List<PhysGrabObject>();
        /// <summary>
        /// Holds the glow marks made on this client, kept so OnDisable can remove them.
        /// </summary>
        private readonly List<GameObject> _marks = new List<GameObject>();
        private EnemySlowMouth _spewer;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        private bool _hpDone;
        /// <summary>
        /// Starts at 0, so the first Update applies the glow again; after that it repeats every 2
        /// s.
        /// </summary>
        private float _glowTimer;
        /// <summary>
        /// Holds last frame's puke state, so a puke counts once on the frame it begins.
        /// </summary>
        private bool _puking;

        private void Awake()
        {
            _spewer = GetComponent<EnemySlowMouth>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            // A Spewer that spawns mid-puke does not count that puke.
            _puking = _spewer != null && _spewer.currentState == EnemySlowMouth.State.Puke;
            // Only the master or a singleplayer game scales maximum health: 100 with a multiplier
            // of 1.5 becomes 150, rounded and never below 1. Current health is matched later by
            // EnsureHealth.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            // Other clients stop here. They only refresh the glow and receive the RPCs.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _spewer == null) return;
            EnsureHealth();
            bool puking = _spewer.currentState == EnemySlowMouth.State.Puke;
            if (puking && !_puking) Puke();
            _puking = puking;

            // An infected valuable that someone grabbed backlashes once and is clean again.
            for (int i = _infected.Count - 1; i >= 0; i--)
            {
                PhysGrabObject item = _infected[i];
                if (item == null) { _infected.RemoveAt(i); continue; }
                if (!item.grabbed) continue;
                _infected.RemoveAt(i);
                int id = ObjectId(item);
                Plugin.Log.LogInfo($"[Contagion] An infected valuable '{item.name}' was grabbed — toxic backlash.");
                // Offline the handler is called directly, with a default PhotonMessageInfo.
                if (SemiFunc.IsMultiplayer() && _pv != null)
                    _pv.RPC(nameof(ContagionBacklashRPC), RpcTarget.All, id, item.transform.position);
                else
                    ContagionBacklashRPC(id, item.transform.position);
            }
        }

        private void Puke()
        {
            Vector3 center = FusionShared.ProjectToGround(transform.position);
            // The nearest loose valuables within InfectRadius are infected, up to InfectCount.
            var loose = new List<PhysGrabObject>();
            // A negative radius from the config is clamped to 0.
            foreach (PhysGrabObject item in FusionShared.PhysObjectsInRadius(center, Mathf.Max(0f, Plugin.ContagionInfectRadius.Value)))
            {
                // Skips held valuables, objects with no ValuableObject, parts of an enemy, and
                // valuables already marked by any Spewer. Duplicates from the radius search are
                // added once.
                if (item == null || item.grabbed || item.GetComponentInParent<ValuableObject>() == null) continue;
                if (item.GetComponentInParent<EnemyParent>() != null || item.transform.Find(InfectionName) != null) continue;
                if (!loose.Contains(item)) loose.Add(item);
            }
            // Sorts by squared distance to the puke's ground point, nearest first.
            loose.Sort((a, b) => (a.transform.position - center).sqrMagnitude.CompareTo((b.transform.position - center).sqrMagnitude));
            // With InfectCount 3 and five loose valuables, three are infected. A negative count
            // infects none.
            int count = Mathf.Min(Mathf.Max(0, Plugin.ContagionInfectCount.Value), loose.Count);
            var ids = new List<int>();
            for (int i = 0; i < count; i++)
            {
                int id = ObjectId(loose[i]);
                // An ID of 0 is never sent or tracked.
                if (id == 0) continue;
                ids.Add(id);
                _infected.Add(loose[i]);
            }
            // The RPC runs here at once; a cloud was made when the count grew.
            _clouds.RemoveAll(cloud => cloud == null);
            int clouds = _clouds.Count;
            if (SemiFunc.IsMultiplayer() && _pv != null)
                _pv.RPC(nameof(ContagionPukeRPC), RpcTarget.All, center, ids.ToArray());
            else
                ContagionPukeRPC(center, ids.ToArray());
            if (_clouds.Count > clouds) Plugin.Log.LogInfo($"[Contagion] Puke left a spore cloud and infected {ids.Count} valuables.");
        }

        [PunRPC]
        private void ContagionPukeRPC(Vector3 center, int[] infected, PhotonMessageInfo info = default)
        {
            // In multiplayer, a call not sent by the master is ignored.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            _clouds.RemoveAll(cloud => cloud == null);
            // No more than three clouds exist per Spewer. A puke beyond that leaves no cloud.
            if (_clouds.Count < 3)
            {
                GameObject go = new GameObject("LorratoContagionSporeCloud");
                ContagionSporeCloud cloud = go.AddComponent<ContagionSporeCloud>();
                // Config values are kept in range: radius at least 0.5, lifetime and exposure at
                // least 0.1 s, damage at least 0.
                cloud.Initialize(center, _enemy,
                    Mathf.Max(0.5f, Plugin.ContagionCloudRadius.Value),
                    Mathf.Max(0.1f, Plugin.ContagionCloudLifetime.Value),
                    Mathf.Max(0.1f, Plugin.ContagionExposureSeconds.Value),
                    Mathf.Max(0, Plugin.ContagionTrapDamage.Value));
                _clouds.Add(cloud);
            }
            if (infected == null) return;
            foreach (int id in infected)
            {
                PhysGrabObject item = FindObject(id);
                // Each client looks up the valuable by its ID. If the valuable is not found or
                // already carries a mark, it is skipped, so a valuable never gets two glows.
                if (item == null || item.transform.Find(InfectionName) != null) continue;
                // The infection shows as a green glow on the valuable.
                GameObject mark = new GameObject(InfectionName);
                mark.transform.SetParent(item.transform, false);
                Light light = mark.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = AuraColor;
                light.range = 2f;
                light.intensity = 3f;
                light.shadows = LightShadows.None;
                _marks.Add(mark);
            }
        }

        [PunRPC]
        private void ContagionBacklashRPC(int id, Vector3 position, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            PhysGrabObject item = FindObject(id);
            Transform mark = item != null ? item.transform.Find(InfectionName) : null;
            // The mark is removed on every client, so the valuable stops glowing and can be
            // infected again. The burst still plays when the valuable is already gone.
            if (mark != null) Destroy(mark.gameObject);
            // The size sets both the burst and the hurt radius, and is at least 0.1. With size 2,
            // a player within 2 m (squared distance 4) is hurt.
            float size = Mathf.Max(0.1f, Plugin.ContagionTrapSize.Value);
            ReworkVisual.Burst(position, AuraColor, size);
            // Each client hurts only its own player: the one holding the valuable, or standing in
            // the backlash.
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
            {
                if (player == null || !FusionShared.IsLocalPlayer(player) || FusionShared.IsPlayerDisabled(player)) continue;
                bool holding = item != null && Holds(item, player);
                if (holding || (player.transform.position - position).sqrMagnitude <= size * size)
                    FusionShared.HurtOwnedPlayer(player, Mathf.Max(0, Plugin.ContagionTrapDamage.Value), position, _enemy);
            }
        }

        /// <summary>
        /// Tells whether any grabber on the valuable belongs to this player.
        /// </summary>
        private static bool Holds(PhysGrabObject item, PlayerAvatar player)
        {
            foreach (PhysGrabber grabber in item.playerGrabbing)
                if (grabber != null && grabber.playerAvatar == player) return true;
            return false;
        }

        /// <summary>
        /// Gives the photon view ID in multiplayer and the instance ID offline, and FindObject
        /// resolves each case the same way. A missing view passes 0 as the view ID.
        /// </summary>
        private static int ObjectId(PhysGrabObject item)
        {
            PhotonView view = item.GetComponent<PhotonView>();
            return ReworkRules.ObjectId(SemiFunc.IsMultiplayer(), view != null ? view.ViewID : 0, item.GetInstanceID());
        }

        /// <summary>
        /// Offline, the scene's PhysGrabObjects are scanned for a matching instance ID, and null is
        /// returned when none matches.
        /// </summary>
        private static PhysGrabObject FindObject(int id)
        {
            if (SemiFunc.IsMultiplayer())
            {
                PhotonView view = PhotonView.Find(id);
                return view != null ? view.GetComponent<PhysGrabObject>() : null;
            }
            foreach (PhysGrabObject item in FindObjectsOfType<PhysGrabObject>())
                if (item.GetInstanceID() == id) return item;
            return null;
        }

        /// <summary>
        /// Sets current health to the scaled maximum once, on the first master Update after Awake
        /// has scaled it.
        /// </summary>
        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        /// <summary>
        /// The clouds and the infections go with the Spewer.
        /// </summary>
        private void OnDisable()
        {
            foreach (ContagionSporeCloud cloud in _clouds)
                if (cloud != null) Destroy(cloud.gameObject);
            _clouds.Clear();
            foreach (GameObject mark in _marks)
                if (mark != null) Destroy(mark);
            _marks.Clear();
            _infected.Clear();
        }
    }
}
