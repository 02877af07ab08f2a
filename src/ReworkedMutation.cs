using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// Base of the reworked fusions. The master decides and calls Send; every client, the master
    /// included, gets the event once through Receive with the one send time, and builds the attack
    /// from it. Health is scaled once by the master and filled on its first Update, and the aura
    /// glow is re-applied every 2 s, as in the other fusions.
    /// </summary>
    public abstract class ReworkedMutation : MonoBehaviour
    {
        private readonly ReworkSequence _serials = new ReworkSequence();
        private int _received;
        private Color _color;
        private bool _hpDone;
        private float _glowTimer;

        internal Enemy Enemy { get; private set; }
        internal EnemyHealth Health { get; private set; }
        internal PhysGrabObject Body { get; private set; }
        internal PhotonView View { get; private set; }
        internal Transform Root { get; private set; }
        internal readonly List<GameObject> Effects = new List<GameObject>();

        internal bool Host => SemiFunc.IsMasterClientOrSingleplayer();
        internal bool Living => Enemy != null && Enemy.isActiveAndEnabled && Enemy.CurrentState != EnemyState.Despawn &&
            (Health == null || (FusionShared.GetHealthCurrent(Health) > 0 && !ReworkAccess.Read(Health, "dead", false)));
        internal bool Stunned => Enemy != null && Enemy.IsStunned();

        protected void Setup(Color color)
        {
            _color = color;
            Root = GetComponentInParent<EnemyParent>()?.transform ?? transform;
            Enemy = Root.GetComponentInChildren<Enemy>(true);
            Health = Root.GetComponentInChildren<EnemyHealth>(true);
            Body = Root.GetComponentInChildren<PhysGrabObject>(true);
            View = GetComponent<PhotonView>();
            if (Host && Health != null)
                Health.health = Mathf.Max(1, Mathf.RoundToInt(Health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, _color);
        }

        protected virtual void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f)
            {
                _glowTimer = 2f;
                FusionShared.ApplyMutationGlow(transform, _color);
            }
            if (_hpDone || !Host || Health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(Health, Health.health);
        }

        protected virtual void OnDisable() => ClearEffects();

        internal void ClearEffects()
        {
            foreach (GameObject effect in Effects) if (effect != null) Destroy(effect);
            Effects.Clear();
        }

        /// <summary>
        /// A new world-space effect object owned by this mutation, removed by ClearEffects.
        /// </summary>
        protected T Effect<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            Effects.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Master only. One event with one shared time: by RPC to every client in a room, directly
        /// in single player.
        /// </summary>
        protected void Send(int kind, Vector3[] points = null, int[] ids = null, float value = 0f)
        {
            if (!Host) return;
            object[] args = { kind, _serials.Next(), points ?? Array.Empty<Vector3>(), ids ?? Array.Empty<int>(), ReworkAccess.Now, value };
            if (SemiFunc.IsMultiplayer() && View != null) View.RPC(nameof(ReworkEventRPC), RpcTarget.All, args);
            else ReworkEventRPC(kind, (int)args[1], (Vector3[])args[2], (int[])args[3], (double)args[4], value);
        }

        [PunRPC]
        private void ReworkEventRPC(int kind, int serial, Vector3[] points, int[] ids, double time, float value, PhotonMessageInfo _info = default)
        {
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
            points ??= Array.Empty<Vector3>();
            ids ??= Array.Empty<int>();
            if (!ReworkRules.ValidEvent(serial, _received, points.Length, ids.Length)) return;
            // A new master goes on numbering above every event seen here.
            _received = serial;
            _serials.Observe(serial);
            Receive(kind, points, ids, time, value);
        }

        protected abstract void Receive(int kind, Vector3[] points, int[] ids, double time, float value);
    }

    /// <summary>
    /// Lets players break an effect object the way they hurt things in the game: a thrown or swung
    /// object hitting it, or a player weapon's hurt collider touching it. The master counts the
    /// hits and calls Broken once.
    /// </summary>
    public sealed class ReworkTarget : MonoBehaviour
    {
        internal int HitPoints = 1;
        internal float Radius = 0.5f;
        internal Action Broken;
        internal Collider Hitbox;
        private ReworkDurability _durability;
        private bool _broken;

        private void Update()
        {
            if (_broken || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            _durability ??= new ReworkDurability(HitPoints);
            Vector3 center = Hitbox != null ? Hitbox.bounds.center : transform.position;
            foreach (Collider collider in Physics.OverlapSphere(center, Radius, -1, QueryTriggerInteraction.Collide))
            {
                if (collider == Hitbox || collider.transform.IsChildOf(transform)) continue;
                int damage = 0;
                HurtCollider weapon = collider.GetComponentInParent<HurtCollider>();
                PhysGrabObject item = collider.GetComponentInParent<PhysGrabObject>();
                if (weapon != null && weapon.isActiveAndEnabled && weapon.enemyHost == null) damage = weapon.enemyDamage;
                else if (item != null && item.rb != null && item.GetComponentInParent<EnemyParent>() == null &&
                    item.GetComponentInParent<PlayerAvatar>() == null && item.GetComponentInParent<PlayerTumble>() == null)
                    // Only a moving object hits: 2.5 m/s or more, and harder the faster it goes.
                    damage = item.rb.velocity.magnitude >= 2.5f ? Mathf.RoundToInt(item.rb.velocity.magnitude * 4f) : 0;
                if (damage <= 0) continue;
                int source = weapon != null ? weapon.GetInstanceID() : item.GetInstanceID();
                if (_durability.Hit(true, source, damage, ReworkAccess.Now, 0.5) && _durability.Remaining == 0)
                {
                    _broken = true;
                    Broken?.Invoke();
                    return;
                }
            }
        }
    }
}
