/*
 * Adds a countdown to the Elsa enemy. When its state enters Notice, Transform or Attack, every
 * client starts a countdown from the config value so that OnGUI can draw "FLEE N" above it. The
 * master freezes the agent and holds it in Notice. At zero it sends one blast RPC that hurts only
 * players and forces the Transform state. _transformed stops a second countdown until Elsa leaves
 * those states. Health is scaled in Awake and matched once in the master's Update, as in the other
 * fusions.
 */
using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Fenrir: once the dog form spots a player it freezes with a countdown, a
    // warning to flee. At zero it releases an enemy-safe shockwave and
    // transforms, then attacks as normal.
    public class ElsaFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(0.55f, 0.85f, 1f);
        /// <summary>
        /// Found once by reflection and shared by every instance; it stays null if EnemyElsa has no
        /// UpdateState.
        /// </summary>
        private static MethodInfo _updateStateMethod;

        private EnemyHealth _health;
        private EnemyElsa _elsa;
        private PhotonView _pv;
        private bool _hpDone;
        private float _glowTimer;
        /// <summary>
        /// Also decides whether OnGUI draws the countdown.
        /// </summary>
        private bool _counting;
        private float _countdown;
        private bool _transformed;

        private void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _elsa = GetComponent<EnemyElsa>();
            _pv = GetComponent<PhotonView>();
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
            if (_elsa == null) return;

            var st = _elsa.currentState;
            bool inAlert = st == EnemyElsa.State.Notice || st == EnemyElsa.State.Transform || st == EnemyElsa.State.Attack;

            if (inAlert && !_transformed)
            {
                // The countdown runs on every client so each can draw the number, but only the
                // master acts when it reaches zero.
                if (!_counting) { _counting = true; _countdown = Plugin.ElsaCountdownSeconds.Value; }
                _countdown -= Time.deltaTime;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    // The agent is frozen on every frame of the countdown, not only once.
                    FusionShared.FreezeAgent(_elsa.enemy);
                    // The dog form is held in Notice until the countdown ends.
                    if (st != EnemyElsa.State.Notice) InvokeUpdateState(EnemyElsa.State.Notice);
                    if (_countdown <= 0f)
                    {
                        // _transformed blocks a new countdown until Elsa leaves the alert states.
                        _transformed = true;
                        _counting = false;
                        Vector3 pos = transform.position;
                        if (SemiFunc.IsMultiplayer() && _pv != null)
                            _pv.RPC(nameof(FenrirBlastRPC), RpcTarget.All, pos);
                        else
                            FenrirBlastRPC(pos);
                        // The blast is sent before Elsa is forced into Transform, so the shockwave
                        // goes off as the form changes.
                        InvokeUpdateState(EnemyElsa.State.Transform);
                        Plugin.Log.LogInfo("[Fenrir] Countdown over — shockwave released, transforming.");
                    }
                }
                else if (_countdown <= 0f) _counting = false; // visual sync finished regardless
            }
            else if (!inAlert)
            {
                // Leaving the alert states clears both flags, so the next sighting starts a fresh
                // countdown.
                _counting = false;
                _transformed = false;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            EnsureHealth();
        }

        [PunRPC]
        private void FenrirBlastRPC(Vector3 pos, PhotonMessageInfo _info = default)
        {
            // In multiplayer, a call not sent by the master is ignored.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(_info)) return;
            // Enemy damage 0: the shockwave hurts players only.
            FusionShared.ExplodeAuthoritative(pos, Plugin.ElsaTransformBlastSize.Value, Plugin.ElsaTransformBlastDamage.Value, 0, null, null, 1f);
        }

        private void OnGUI()
        {
            if (!_counting || _elsa == null) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            // The number is placed 1.2 m above the enemy. A point behind the camera has z ≤ 0 and
            // is not drawn.
            Vector3 sp = cam.WorldToScreenPoint(transform.position + Vector3.up * 1.2f);
            if (sp.z <= 0f) return;

            // Rounded up, so 0.3 s remaining shows as 1.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(_countdown));
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 40,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            // The text turns red for the last 2 s.
            style.normal.textColor = _countdown <= 2f ? Color.red : Color.white;
            // GUI y runs down from the top, so the screen y is flipped. The 160×80 box is centred
            // on the point.
            GUI.Label(new Rect(sp.x - 80f, Screen.height - sp.y - 40f, 160f, 80f), "FLEE " + seconds, style);
        }

        private void InvokeUpdateState(EnemyElsa.State state)
        {
            try
            {
                if (_updateStateMethod == null)
                    _updateStateMethod = typeof(EnemyElsa).GetMethod("UpdateState",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // Does nothing if the method was not found. Any exception the call throws is
                // logged, not passed on.
                _updateStateMethod?.Invoke(_elsa, new object[] { state });
            }
            catch (Exception e) { Plugin.Log.LogError($"[Fenrir] UpdateState error: {e}"); }
        }

        /// <summary>
        /// Sets current health to the scaled maximum once, on the master's first Update.
        /// </summary>
        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }
}
