/*
 * Three enemy add-on behaviours share one pattern: on the master or in singleplayer, Awake scales
 * the enemy's health by a configured multiplier, the first master Update copies that value into
 * current health, and every client reapplies a coloured glow every 2 seconds. BangFusion doubles
 * its enemy's size. On its first master Update it tops up nearby Bang enemies to a configured pack
 * size, recording the spawn positions in a shared expiring list that other clients receive by RPC
 * and that ConsumePackSpawn matches against real spawns. AnimalFusion swallows nearby valuables,
 * hides them, and grows stronger per swallowed item through an RPC run on every client; it drops
 * them again when disabled after a kill or when destroyed. DuckFusion runs a countdown while its
 * duck is in an alert state, then swaps places with another enemy, a valuable or a safe floor
 * point, and keeps pointing other enemies at the nearest player for a configured time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Big Bang pack announcement: the master picks the summon positions and
    // publishes them, so every client accepts the same pack spawns.
    public class BangFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1f, 0.05f, 0.55f);
        /// <summary>
        /// Static, so it is shared by every BangFusion instance on this client; each entry is one
        /// announced spawn position that ConsumePackSpawn can claim once before it expires.
        /// </summary>
        private static readonly List<PendingPackSpawn> PendingPackSpawns = new List<PendingPackSpawn>();

        /// <summary>
        /// Expires is an absolute Time.time value, not a duration.
        /// </summary>
        private sealed class PendingPackSpawn
        {
            internal Vector3 Position;
            internal float Expires;
        }

        private EnemyHealth _health;
        private PhotonView _pv;
        /// <summary>
        /// One-shot flags: the health sync, the size change and the pack top-up each run at most
        /// once per component.
        /// </summary>
        private bool _hpDone, _scaled, _packDone;
        private float _glowTimer;

        private void Awake()
        {
            // The parent lookup also checks this object itself; children are only searched when no
            // EnemyHealth is found there.
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            // Only the master scales health, and Mathf.Max keeps at least 1 HP. For example 100 HP
            // at a 1.5 multiplier gives 150, while 1 HP at 0.2 rounds to 0 and is raised to 1.
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
            ApplyScale();
        }

        /// <summary>
        /// Scales the EnemyParent's EnableObject to twice its unit size, or this transform when
        /// there is none. _scaled is set before the try, so a failed attempt is not retried.
        /// </summary>
        private void ApplyScale()
        {
            if (_scaled) return;
            _scaled = true; // scale once only
            try
            {
                var ep = GetComponentInParent<EnemyParent>();
                var go = ep != null ? ep.EnableObject : null;
                if (go != null) go.transform.localScale = Vector3.one * 2f; else transform.localScale = Vector3.one * 2f;
            }
            catch { }
        }

        private void Update()
        {
            // _glowTimer starts at 0, so the first Update reapplies the glow at once and then
            // every 2 seconds after that.
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }
            // Everything below runs only on the master or in singleplayer.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHealth();
            if (!_packDone)
            {
                // The flag is set before any work, so the top-up is tried once even if nothing
                // ends up being spawned.
                _packDone = true;
                // partial packs fill only the squad's remaining capacity — no dilution, no waste
                if (GetComponent<BangSquadMemberMarker>() == null)
                {
                    // Counts every listed enemy with an active EnemyBang within 25 m, which
                    // includes this enemy when it is itself one.
                    int nearby = CountNearbyLiveBangers(transform.position, 25f);
                    int target = Mathf.Clamp(Plugin.BigBangPackSize.Value, 1, 12);
                    // The shortfall is capped by the free mutation slots. For example a target of
                    // 4 with 1 nearby needs 3, but only 2 free slots make it 2; with 6 nearby the
                    // shortfall is clamped to 0.
                    int needed = Mathf.Min(Mathf.Max(0, target - nearby), MutationAttach.RemainingMutationSlots());
                    if (needed > 0)
                    {
                        var spawnPositions = new Vector3[needed];
                        for (int i = 0; i < needed; i++)
                        {
                            // The normalized random direction puts each spawn on a 2 m ring around
                            // this enemy, raised 0.3 m.
                            Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * 2f;
                            spawnPositions[i] = transform.position + new Vector3(off.x, 0.3f, off.y);
                        }
                        // Positions are recorded locally and sent out before anything spawns, so
                        // each spawn can be matched against an entry; if the announcement fails,
                        // nothing spawns.
                        if (AnnouncePackSpawns(spawnPositions))
                        {
                            foreach (Vector3 p in spawnPositions) Plugin.SpawnPackBanger(p);
                            Plugin.Log.LogInfo($"[BigBang] {nearby} Bangers alive nearby — summoned {needed} to reach the squad of {target}.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for an empty batch, or in multiplayer when there is no PhotonView to send
        /// with. Otherwise it stores the batch locally, sends it to the other clients in
        /// multiplayer, and returns true.
        /// </summary>
        private bool AnnouncePackSpawns(Vector3[] positions)
        {
            if (positions == null || positions.Length == 0)
                return false;
            if (SemiFunc.IsMultiplayer() && _pv == null)
            {
                Plugin.Log.LogWarning("[BigBang] No PhotonView for pack announcement; squad top-up skipped.");
                return false;
            }
            AddPendingPackSpawns(positions);
            if (SemiFunc.IsMultiplayer())
                _pv.RPC("ArmPackSpawnsRPC", RpcTarget.Others, new object[] { positions });
            return true;
        }

        /// <summary>
        /// Runs on the other clients. In multiplayer the batch is dropped unless
        /// SemiFunc.MasterOnlyRPC accepts the sender info; the default info parameter lets it be
        /// called locally.
        /// </summary>
        [PunRPC]
        private void ArmPackSpawnsRPC(Vector3[] positions, PhotonMessageInfo info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info))
                return;
            AddPendingPackSpawns(positions);
        }

        /// <summary>
        /// A null or empty batch, or one with more than 32 positions, is dropped whole. Every entry
        /// in a batch shares one expiry, 8 seconds from now. Pack sizes are clamped to 12, so
        /// normal batches fit.
        /// </summary>
        private static void AddPendingPackSpawns(Vector3[] positions)
        {
            if (positions == null || positions.Length == 0 || positions.Length > 32)
                return;
            float expires = Time.time + 8f;
            foreach (Vector3 p in positions)
                PendingPackSpawns.Add(new PendingPackSpawn { Position = p, Expires = expires });
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries, and prunes expired entries
        /// on the way. It claims the closest remaining entry within 3.5 m and removes it, so each
        /// announced position accepts only one spawn. For example, entries 1 m and 3 m away compare
        /// as 1 and 9 against 12.25, and the 1 m entry wins.
        /// </summary>
        internal static bool ConsumePackSpawn(Vector3 actualPosition)
        {
            int bestIndex = -1;
            // Squared distances avoid a square root. Because the comparison uses <=, on a tie the
            // entry at the lower index wins.
            float bestDistance = 3.5f * 3.5f; // tolerate NavMesh/ground placement adjustment
            for (int i = PendingPackSpawns.Count - 1; i >= 0; i--)
            {
                PendingPackSpawn candidate = PendingPackSpawns[i];
                if (Time.time > candidate.Expires)
                {
                    PendingPackSpawns.RemoveAt(i);
                    continue;
                }
                float distance = (candidate.Position - actualPosition).sqrMagnitude;
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }
            if (bestIndex < 0) return false;
            PendingPackSpawns.RemoveAt(bestIndex);
            return true;
        }

        private static int CountNearbyLiveBangers(Vector3 origin, float radius)
        {
            int count = 0;
            var director = EnemyDirector.instance;
            if (director != null && director.enemiesSpawned != null)
            {
                float r2 = radius * radius;
                foreach (var ep in director.enemiesSpawned)
                {
                    if (ep == null) continue;
                    // The search includes inactive children; the next line then skips any Bang
                    // that is not active in the hierarchy.
                    var bang = ep.GetComponentInChildren<EnemyBang>(true);
                    if (bang == null || !bang.gameObject.activeInHierarchy) continue;
                    if ((bang.transform.position - origin).sqrMagnitude <= r2) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Sets current health to the value scaled in Awake. It runs only once, from the master's
        /// Update.
        /// </summary>
        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    /// <summary>
    /// Carries no data. Its presence on an object stops that Bang from starting a pack top-up.
    /// </summary>
    public class BangSquadMemberMarker : MonoBehaviour { }

    // ══════════════════════════════════════════════════════════════════════
    // The Glutton
    //   Swallows valuables around it: every valuable it gulps in makes it
    //   STRONGER (+damage, +mass, +HP). When it is killed it coughs
    //   everything up and its growth is reset.
    public class AnimalFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1f, 0.8f, 0.15f);

        private EnemyHealth _health;
        private PhotonView _pv;
        private bool _hpDone;
        private bool _killed, _deathHooked;
        private float _glowTimer, _eatTimer;
        /// <summary>
        /// Running totals of everything added by buffs, so ResetGrowth can subtract exactly those
        /// amounts.
        /// </summary>
        private int _totalPoints, _totalDamageAdded, _totalHpAdded;
        private float _totalMassAdded;

        private void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        /// <summary>
        /// Called from every Update, on every client, but it attaches the death listener only once.
        /// The listener sets _killed, which OnDisable reads to tell a kill from a plain disable.
        /// </summary>
        private void HookDeath()
        {
            if (_deathHooked || _health == null) return;
            _deathHooked = true;
            try { _health.onDeath.AddListener(new UnityEngine.Events.UnityAction(() => { _killed = true; })); }
            catch { }
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, AuraColor);
            }
            HookDeath();
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHealth();

            // keep the belly's contents bodily gone (nothing physics-dragged can escape)
            for (int i = _belly.Count - 1; i >= 0; i--)
            {
                PhysGrabObject p = _belly[i];
                if (p == null) { _belly.RemoveAt(i); continue; }
                try { p.OverrideDeactivate(0.5f); }
                catch { }
            }
            // Valuables are checked for eating every 0.6 seconds.
            _eatTimer -= Time.deltaTime;
            if (_eatTimer > 0f) return;
            _eatTimer = 0.6f;
            TryEat();
        }

        private void TryEat()
        {
            // Returns early when the belly is already full, before running the sphere query.
            if (_belly.Count >= Plugin.GluttonMaxSwallowed.Value) return;
            try
            {
                // A valuable with several colliders shows up more than once here; the
                // _belly.Contains check skips it after the first time it is eaten.
                Collider[] hits = Physics.OverlapSphere(transform.position, Plugin.GluttonEatRadius.Value);
                foreach (Collider hit in hits)
                {
                    ValuableObject valuable = hit.GetComponentInParent<ValuableObject>();
                    if (valuable == null) continue;
                    PhysGrabObject pgo = valuable.GetComponent<PhysGrabObject>();
                    // Valuables that are currently being grabbed are not eaten.
                    if (pgo == null || _belly.Contains(pgo) || pgo.grabbed) continue;
                    if (valuable.GetComponentInParent<EnemyParent>() != null) continue; // never eat a mimic

                    _belly.Add(pgo);
                    // gone: no physics, no rendering — it can never escape or jump
                    try { pgo.OverrideDeactivate(0.5f); }
                    catch { }
                    // Sends the object far below the level while keeping its x and z.
                    try { pgo.Teleport(new Vector3(pgo.transform.position.x, -3000f, pgo.transform.position.z), Quaternion.identity); }
                    catch { }

                    int points = SizePoints(valuable);
                    // The RPC goes to All, the master included, so the buff runs exactly once on
                    // each client; singleplayer calls the method directly.
                    if (SemiFunc.IsMultiplayer() && _pv != null)
                        _pv.RPC(nameof(GluttonBuffRPC), RpcTarget.All, points);
                    else
                        GluttonBuffRPC(points);
                    Plugin.Log.LogInfo($"[Glutton] Swallowed '{valuable.name}' (+{points}pt, {_belly.Count} in the belly).");
                    if (_belly.Count >= Plugin.GluttonMaxSwallowed.Value) break; // belly is full; stop this sweep
                }
            }
            catch { }
        }

        /// <summary>
        /// Scores size from the union of all child collider bounds, using the largest side. For
        /// example a 0.5 m side scores 2, and exactly 1.6 m scores 4 because the checks use &lt;.
        /// No colliders, or an exception, scores 1.
        /// </summary>
        private static int SizePoints(ValuableObject valuable)
        {
            try
            {
                Collider[] cols = valuable.GetComponentsInChildren<Collider>();
                if (cols.Length == 0) return 1;
                var bounds = cols[0].bounds;
                foreach (Collider c in cols) bounds.Encapsulate(c.bounds);
                float largestSide = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                if (largestSide < 0.4f) return 1;
                if (largestSide < 0.9f) return 2;
                if (largestSide < 1.6f) return 3;
                return 4;
            }
            catch { return 1; }
        }

        /// <summary>
        /// In multiplayer, calls that SemiFunc.MasterOnlyRPC rejects are ignored. Damage and mass
        /// are applied on every client that runs this, but HP only on the master. For example, 5
        /// damage per point times 3 points adds 15 to each HurtCollider's playerDamage.
        /// </summary>
        [PunRPC]
        private void GluttonBuffRPC(int points, PhotonMessageInfo _info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
            try
            {
                _totalPoints += points;
                var ep = GetComponentInParent<EnemyParent>();
                int dmg = Plugin.GluttonDamagePerPoint.Value * points;
                if (ep != null)
                    foreach (HurtCollider hc in ep.GetComponentsInChildren<HurtCollider>(true)) hc.playerDamage += dmg;
                _totalDamageAdded += dmg;

                float mass = Plugin.GluttonMassPerPoint.Value * points;
                // Uses the first Rigidbody under the EnemyParent, or one found in this object's
                // parents when there is no EnemyParent.
                Rigidbody rb = ep != null ? ep.GetComponentInChildren<Rigidbody>() : GetComponentInParent<Rigidbody>();
                if (rb != null) rb.mass += mass;
                _totalMassAdded += mass;

                // extra HP (master owns the health logic; the value replicates)
                if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                {
                    int hp = Plugin.GluttonHpPerPoint.Value * points;
                    _health.health += hp;
                    // Current health is raised only while it is above 0, so a dead enemy is not
                    // revived.
                    int cur = FusionShared.GetHealthCurrent(_health);
                    if (cur > 0) FusionShared.SetHealthCurrent(_health, cur + hp);
                    _totalHpAdded += hp;
                }
                Plugin.Log.LogInfo($"[Glutton#{GetInstanceID()}] Grew stronger (+{points}pt, total {_totalPoints}) — this individual only.");
            }
            catch (Exception e) { Plugin.Log.LogError($"[Glutton] buff error: {e}"); }
        }

        // When killed (OnDisable fires), everything swallowed is coughed up around it.
        private void OnDisable()
        {
            if (_killed)
            {
                Regurgitate(true);
                ResetGrowth(); // killed: it starts small again
                _killed = false;
            }
            // not killed: it keeps its belly and its growth
        }

        /// <summary>
        /// Drops whatever is still swallowed, without protection; after a kill the belly is already
        /// empty.
        /// </summary>
        private void OnDestroy() { Regurgitate(false); }

        /// <summary>
        /// Filled only by TryEat on the master, and emptied by Regurgitate.
        /// </summary>
        private readonly List<PhysGrabObject> _belly = new List<PhysGrabObject>();

        // Undo this fusion's growth when it dies, so it starts back at normal
        // strength. The buffs were applied on every client through the RPC, so
        // subtracting our own tracked amounts restores it on EVERY client.
        private void ResetGrowth()
        {
            if (_totalPoints == 0) return;
            try
            {
                var ep = GetComponentInParent<EnemyParent>();
                if (_totalDamageAdded != 0 && ep != null)
                    foreach (HurtCollider hc in ep.GetComponentsInChildren<HurtCollider>(true)) hc.playerDamage -= _totalDamageAdded;
                if (_totalMassAdded != 0f)
                {
                    Rigidbody r = ep != null ? ep.GetComponentInChildren<Rigidbody>() : GetComponentInParent<Rigidbody>();
                    if (r != null) r.mass = Mathf.Max(0.1f, r.mass - _totalMassAdded);
                }
                // health: the master owns it; subtracting the replicated bonus reverts it everywhere
                if (_totalHpAdded != 0 && SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                    _health.health = Mathf.Max(1, _health.health - _totalHpAdded);
                Plugin.Log.LogInfo($"[Glutton#{GetInstanceID()}] Killed — growth reset (-{_totalPoints}pt undone).");
            }
            catch (Exception e) { Plugin.Log.LogError($"[Glutton] growth reset error: {e}"); }
            finally
            {
                _totalPoints = 0; _totalDamageAdded = 0; _totalMassAdded = 0f; _totalHpAdded = 0;
            }
        }

        // on re-enable: re-apply the invisible-gone state to the belly's contents
        private void OnEnable()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (PhysGrabObject p in _belly)
            {
                if (p == null) continue;
                try
                {
                    p.OverrideDeactivate(0.5f);
                    p.Teleport(new Vector3(p.transform.position.x, -3000f, p.transform.position.z), Quaternion.identity);
                }
                catch { }
            }
        }

        /// <summary>
        /// Master only. It undoes each object's deactivation and places it at a random point within
        /// a 1.2 m disc around a spot 0.5 m above this enemy, plus 0.2 m of height. It counts the
        /// objects placed and empties the belly even when some placements fail.
        /// </summary>
        private void Regurgitate(bool withInvincibility)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _belly.Count == 0) return;
            Vector3 origin = transform.position + Vector3.up * 0.5f;
            int n = 0;
            foreach (PhysGrabObject p in _belly)
            {
                if (p == null) continue;
                try
                {
                    p.OverrideDeactivateReset();
                    Vector2 r = UnityEngine.Random.insideUnitCircle * 1.2f;
                    p.Teleport(origin + new Vector3(r.x, 0.2f, r.y), Quaternion.identity);
                    if (withInvincibility) FusionShared.ProtectValuable(p, Plugin.GluttonDropInvincibleSeconds.Value);
                    n++;
                }
                catch { }
            }
            _belly.Clear();
            // On the kill path, _killed is still true here because OnDisable clears it only after
            // this call.
            if (n > 0) Plugin.Log.LogInfo($"[Glutton] Coughed up {n} valuables (killed={_killed}).");
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // The Alpha Duck
    //   A countdown starts once the Duck notices a player. When it runs out the
    //   Duck swaps places with another enemy (or a nearby valuable, or relocates
    //   to a safe floor point) and transforms. After a successful swap, every
    //   other enemy is sent to investigate the nearest player for the hunt's duration.
    public class DuckFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1f, 0.85f, 0.3f);
        /// <summary>
        /// Static and looked up lazily on first use, then shared by every DuckFusion instance.
        /// </summary>
        private static System.Reflection.MethodInfo _updateStateMethod;

        private EnemyHealth _health;
        private EnemyDuck _duck;
        private bool _hpDone;
        private float _glowTimer;
        private bool _counting;
        private float _countdown;
        private bool _transformed;
        /// <summary>
        /// _huntUntil is an absolute Time.time; until then the nearest player captured at the swap
        /// is _prey.
        /// </summary>
        private float _huntUntil;
        private float _relureTimer;
        private PlayerAvatar _prey;

        private void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            // Without an EnemyDuck on this object, Update stops right after the glow refresh.
            _duck = GetComponent<EnemyDuck>();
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
            if (_duck == null) return;

            var st = _duck.currentState;
            bool inAlert = st == EnemyDuck.State.Notice || st == EnemyDuck.State.GoToPlayer
                        || st == EnemyDuck.State.GoToPlayerOver || st == EnemyDuck.State.GoToPlayerUnder
                        || st == EnemyDuck.State.AttackStart || st == EnemyDuck.State.Transform
                        || st == EnemyDuck.State.ChaseNavmesh || st == EnemyDuck.State.ChaseTowards
                        || st == EnemyDuck.State.ChaseMoveBack;

            // The countdown runs on every client so OnGUI can draw it; only the master acts when
            // it runs out.
            if (inAlert && !_transformed)
            {
                // The countdown starts from the configured seconds on the first alert frame.
                if (!_counting) { _counting = true; _countdown = Plugin.AlphaCountdownSeconds.Value; }
                _countdown -= Time.deltaTime;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // The master freezes the duck's agent every frame while counting, and forces
                    // any later attack state back to AttackStart.
                    FusionShared.FreezeAgent(_duck.enemy);
                    // hold them at the attack start until the transformation
                    if (st == EnemyDuck.State.Transform || st == EnemyDuck.State.ChaseNavmesh
                        || st == EnemyDuck.State.ChaseTowards || st == EnemyDuck.State.ChaseMoveBack)
                        InvokeUpdateState(EnemyDuck.State.AttackStart);
                    if (_countdown <= 0f)
                    {
                        // _transformed is set before the swap so that reaching zero cannot trigger
                        // again. Transform is forced whether or not the swap worked.
                        _transformed = true;
                        _counting = false;
                        bool swapped = SwapWithRandomAnchor();
                        InvokeUpdateState(EnemyDuck.State.Transform);
                        if (swapped)
                        {
                            try { SemiFunc.UIFocusText("The Alpha howls — the hunt is on!", Color.white, new Color(1f, 0.3f, 0.1f), 3f); }
                            catch { }

                            // May be null when no player is within 60 m, in which case the hunt
                            // loop below does nothing.
                            _prey = FusionShared.NearestPlayer(transform.position, 60f);
                            _huntUntil = Time.time + Plugin.AlphaHuntSeconds.Value;
                            _relureTimer = 0f;

                            Plugin.Log.LogInfo("[Alpha] Howl — swapped places and summoned the map to the hunt.");
                        }
                        else Plugin.Log.LogInfo("[Alpha] No safe swap or relocation anchor — normal transform attack.");
                    }
                }
                // A client's countdown ends with the master's transformation, so it does not restart.
                else if (_countdown <= 0f) { _counting = false; _transformed = true; }
            }
            else if (!inAlert && st != EnemyDuck.State.DeTransform)
            {
                _counting = false;
                _transformed = false;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHealth();

            // While the Alpha hunt runs: keep the other enemies coming to the prey.
            if (Time.time < _huntUntil && _prey != null && _prey.playerTransform != null)
            {
                // _relureTimer starts at 0, so the first lure happens on the next master frame and
                // then every 2 seconds.
                _relureTimer -= Time.deltaTime;
                if (_relureTimer <= 0f)
                {
                    _relureTimer = 2f;
                    SummonPack(_prey.playerTransform.position);
                }
            }
        }

        /// <summary>
        /// Runs on every client while counting. A screen z at or below 0 means the duck is behind
        /// the camera. GUI y runs top-down, so it is flipped from the screen point. For example 2.3
        /// seconds left shows "3", and the label turns red at 2 seconds or less.
        /// </summary>
        private void OnGUI()
        {
            if (!_counting || _duck == null) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            Vector3 world = transform.position + Vector3.up * 1.2f;
            Vector3 sp = cam.WorldToScreenPoint(world);
            if (sp.z <= 0f) return;

            int seconds = Mathf.Max(0, Mathf.CeilToInt(_countdown));
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 40,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            style.normal.textColor = _countdown <= 2f ? Color.red : Color.white;

            GUI.Label(new Rect(sp.x - 40f, Screen.height - sp.y - 40f, 80f, 80f), seconds.ToString(), style);
        }

        // Swap places with a random other enemy (or a nearby valuable); with
        // neither available, relocate to a safe floor point.
        private bool SwapWithRandomAnchor()
        {
            try
            {
                var director = EnemyDirector.instance;
                var me = GetComponentInParent<EnemyParent>();
                var myPgo = me != null ? me.GetComponentInChildren<PhysGrabObject>() : null;
                if (director == null || director.enemiesSpawned == null || myPgo == null) return false;
                var pool = new List<PhysGrabObject>();
                foreach (var ep in director.enemiesSpawned)
                {
                    if (ep == null || ep == me) continue;
                    var p = ep.GetComponentInChildren<PhysGrabObject>();
                    if (p != null && p.gameObject.activeInHierarchy) pool.Add(p);
                }
                // prefer ANOTHER MONSTER to exchange places with (that creature
                // then takes the Duck's natural spot); fall back to valuables,
                // then to a relocation when nothing is available at all
                PhysGrabObject target = pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
                bool victimIsEnemy = target != null;
                if (target == null)
                {
                    // no other enemy — fall back to a valuable within 35 m
                    var nearbyValuables = FusionShared.PhysObjectsInRadius(transform.position, 35f);
                    nearbyValuables.RemoveAll(p => p == null || p == myPgo || p.GetComponentInParent<ValuableObject>() == null);
                    if (nearbyValuables.Count > 0) target = nearbyValuables[UnityEngine.Random.Range(0, nearbyValuables.Count)];
                }
                if (target == null)
                {
                    // nothing at all — the Alpha materializes at a safe floor point
                    if (!FusionShared.TryGetSafeRandomPoint(transform.position, out Vector3 anchor)) return false;
                    myPgo.Teleport(anchor, myPgo.transform.rotation);
                    Plugin.Log.LogInfo("[Alpha] Transformed alone — relocated to a verified floor point.");
                    return true;
                }
                // Both positions are captured before either teleport, so the two objects trade
                // places exactly and each keeps its own rotation.
                Vector3 spotB = target.transform.position, spotA = myPgo.transform.position;
                target.Teleport(spotA, target.transform.rotation);
                myPgo.Teleport(spotB, myPgo.transform.rotation);
                Plugin.Log.LogInfo(victimIsEnemy
                    ? $"[Alpha] Transformed — swapped places with enemy '{target.name}'."
                    : $"[Alpha] Transformed alone — swapped places with valuable '{target.name}'.");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogError($"[Alpha] swap error: {e}"); return false; }
        }

        /// <summary>
        /// Calls EnemyDuck's UpdateState through reflection, matching either visibility. If the
        /// method is not found, the call is skipped.
        /// </summary>
        private void InvokeUpdateState(EnemyDuck.State state)
        {
            try
            {
                if (_updateStateMethod == null)
                    _updateStateMethod = typeof(EnemyDuck).GetMethod("UpdateState",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                _updateStateMethod?.Invoke(_duck, new object[] { state });
            }
            catch (Exception e) { Plugin.Log.LogError($"[Alpha] UpdateState error: {e}"); }
        }

        // the hunt: every other enemy investigates the prey's position right now
        private void SummonPack(Vector3 pos)
        {
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null) return;
            EnemyParent me = GetComponentInParent<EnemyParent>();
            foreach (var ep in director.enemiesSpawned)
            {
                if (ep == null || ep == me) continue;
                var inv = ep.GetComponentInChildren<EnemyStateInvestigate>();
                if (inv != null)
                {
                    try { inv.Set(pos, false); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs once, from the master's Update, copying the scaled health from Awake into current
        /// health.
        /// </summary>
        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }
}
