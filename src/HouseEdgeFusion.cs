using System;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // House Edge. When the Gambit's spin settles, the master picks one of five colours and every
    // client lays that colour's house rule over the players within the rule radius. Walls block
    // the rule, and each client applies it only to its own player.
    public class HouseEdgeFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1f, 0.2f, 0.35f);

        private EnemySpinny _spinny;
        private Enemy _enemy;
        private EnemyHealth _health;
        private PhotonView _pv;
        private HouseEdgeRule _rule;
        private bool _hpDone;
        private float _glowTimer;
        private bool _settled;

        private void Awake()
        {
            _spinny = GetComponent<EnemySpinny>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _pv = GetComponent<PhotonView>();
            // A Gambit that spawns already settled does not deal a rule on its first frame.
            _settled = _spinny != null && _spinny.currentState == EnemySpinny.State.Result;
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        private void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (!SemiFunc.IsMasterClientOrSingleplayer() || _spinny == null) return;
            EnsureHealth();
            // The rule is dealt on the frame the spin settles. A settle while the last rule still
            // runs is let go, not queued.
            bool settled = _spinny.currentState == EnemySpinny.State.Result;
            if (settled && !_settled && _rule == null)
            {
                int colour = UnityEngine.Random.Range(0, HouseEdgeRule.Names.Length);
                Vector3 center = FusionShared.ProjectToGround(transform.position);
                if (SemiFunc.IsMultiplayer() && _pv != null)
                    _pv.RPC(nameof(HouseRuleRPC), RpcTarget.All, colour, center);
                else
                    HouseRuleRPC(colour, center);
                Plugin.Log.LogInfo("[HouseEdge] The spin settled on " + HouseEdgeRule.Names[colour] + ".");
            }
            _settled = settled;
        }

        [PunRPC]
        private void HouseRuleRPC(int colour, Vector3 center, PhotonMessageInfo info = default)
        {
            // Any rule not sent by the master is dropped, and so is an unknown colour.
            if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
            if (colour < 0 || colour >= HouseEdgeRule.Names.Length) return;
            if (_rule != null) Destroy(_rule.gameObject);
            GameObject go = new GameObject("LorratoHouseEdgeRule");
            _rule = go.AddComponent<HouseEdgeRule>();
            _rule.Initialize(colour, center, _enemy);
        }

        private void EnsureHealth()
        {
            if (_hpDone || _health == null) return;
            _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }

        /// <summary>
        /// The rule goes with the Gambit, so it never bites once the Gambit is gone.
        /// </summary>
        private void OnDisable()
        {
            if (_rule != null) Destroy(_rule.gameObject);
            _rule = null;
        }
    }

    /// <summary>
    /// One house rule around a fixed centre. The first ReworkRules.HouseWarning seconds are grace.
    /// Red Light then checks horizontal movement for 3.2 s and Green Light asks for it; Black
    /// hits once; White launches the player out and Gold pulls the player in, HouseStrength times,
    /// HouseStepDelay apart. A player counts only within HouseRadius and with no wall in between.
    /// </summary>
    public class HouseEdgeRule : MonoBehaviour
    {
        internal const int Red = 0, Green = 1, Black = 2, White = 3, Gold = 4;
        internal const float CheckSeconds = 3.2f;
        internal static readonly string[] Names = { "Red Light", "Green Light", "Black", "White", "Gold" };
        internal static readonly Color[] Colors =
        {
            new Color(1f, 0.08f, 0.08f), new Color(0.1f, 1f, 0.2f), new Color(0.12f, 0.12f, 0.12f),
            Color.white, new Color(1f, 0.78f, 0.1f)
        };
        private static readonly string[] Orders =
        {
            "DON'T MOVE", "KEEP MOVING", "LEAVE THE RING OR TAKE COVER", "BRACE — YOU WILL BE LAUNCHED", "BRACE — YOU WILL BE PULLED IN"
        };

        private int _colour;
        private Vector3 _center;
        private Enemy _source;
        private Transform _sourceRoot;
        private float _radius, _warning, _tolerance, _stepDelay, _duration;
        private int _damage, _strength;
        private float _age;
        private float _moved;
        private Vector3 _lastPosition;
        private bool _checking, _done;
        private int _steps;
        private LineRenderer _ring;
        private Material _material;
        private GUIStyle _style;

        public void Initialize(int colour, Vector3 center, Enemy source)
        {
            _colour = colour;
            _center = center;
            _source = source;
            _sourceRoot = source != null ? source.GetComponentInParent<EnemyParent>()?.transform : null;
            // Every client reads the synchronized rework values, so the rule is the same everywhere.
            _radius = ReworkRules.HouseRadius;
            _warning = ReworkRules.HouseWarning;
            _tolerance = ReworkRules.HouseTolerance;
            _damage = ReworkRules.HouseDamage;
            _strength = ReworkRules.HouseStrength;
            _stepDelay = ReworkRules.HouseStepDelay;
            _duration = Duration(colour, _warning, _strength, _stepDelay);
            transform.position = center;

            _ring = gameObject.AddComponent<LineRenderer>();
            _ring.useWorldSpace = false;
            _ring.loop = true;
            _ring.positionCount = 48;
            _ring.widthMultiplier = 0.12f;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader != null)
            {
                _material = new Material(shader);
                _ring.material = _material;
            }
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                _ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * _radius, 0.1f, Mathf.Sin(angle) * _radius));
            }
            _ring.startColor = _ring.endColor = Colors[colour];
            FusionShared.SpawnWarningRing(center, Colors[colour], 0.3f, _radius, Mathf.Min(0.8f, _warning));
        }

        /// <summary>
        /// Red and Green end with the 3.2 s check, Black with its one hit, White and Gold with
        /// their last step.
        /// </summary>
        internal static float Duration(int colour, float warning, int strength, float stepDelay)
        {
            if (colour == Red || colour == Green) return warning + CheckSeconds;
            if (colour == Black) return warning;
            return warning + (strength - 1) * stepDelay;
        }

        /// <summary>
        /// Red Light is broken by moving more than the tolerance, Green Light by moving less than
        /// it over the whole check.
        /// </summary>
        internal static bool Broken(int colour, float moved, float tolerance, bool checkOver)
        {
            if (colour == Red) return moved > tolerance;
            return colour == Green && checkOver && moved < tolerance;
        }

        /// <summary>
        /// White throws the player away from the centre, Gold towards it, both with a lift. A
        /// player on the centre is thrown along world forward.
        /// </summary>
        internal static Vector3 Launch(int colour, Vector3 center, Vector3 player)
        {
            Vector3 away = player - center;
            away.y = 0f;
            away = away.sqrMagnitude < 0.01f ? Vector3.forward : away.normalized;
            return colour == White ? away * 2f + Vector3.up * 2.5f : -away * 2f + Vector3.up * 1f;
        }

        private bool Applies(PlayerAvatar player)
        {
            Vector3 position = player.transform.position;
            if ((position - _center).sqrMagnitude > _radius * _radius) return false;
            return !FusionShared.HasDefaultCover(_center + Vector3.up * 0.7f, position + Vector3.up * 0.7f, _sourceRoot, 0.08f, 0.18f);
        }

        private PlayerAvatar LocalPlayer()
        {
            foreach (PlayerAvatar player in FusionShared.AllPlayers())
                if (player != null && FusionShared.IsLocalPlayer(player) && !FusionShared.IsPlayerDisabled(player)) return player;
            return null;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float pulse = 0.5f + Mathf.Abs(Mathf.Sin(_age * 8f)) * 0.5f;
            Color color = Colors[_colour];
            color.a = _age < _warning ? pulse : 1f;
            if (_ring != null) _ring.startColor = _ring.endColor = color;

            PlayerAvatar local = LocalPlayer();
            if (local != null && !_done && _age >= _warning) Apply(local);
            if (_age >= _duration + 0.3f) Destroy(gameObject);
        }

        private void Apply(PlayerAvatar player)
        {
            Vector3 position = player.transform.position;
            if (_colour == Red || _colour == Green)
            {
                // Movement is counted from the end of the grace, horizontally only.
                if (!_checking)
                {
                    _checking = true;
                    _lastPosition = position;
                }
                Vector3 step = position - _lastPosition;
                step.y = 0f;
                _moved += step.magnitude;
                _lastPosition = position;
                bool over = _age >= _warning + CheckSeconds;
                if (Broken(_colour, _moved, _tolerance, over) && Applies(player))
                {
                    _done = true;
                    FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
                }
                if (over) _done = true;
            }
            else if (_colour == Black)
            {
                _done = true;
                if (Applies(player)) FusionShared.HurtOwnedPlayer(player, _damage, _center, _source);
            }
            else
            {
                // Step i lands at warning + i x step delay, for HouseStrength steps.
                while (!_done && _age >= _warning + _steps * _stepDelay)
                {
                    _steps++;
                    if (_steps >= _strength) _done = true;
                    if (Applies(player)) player.ForceImpulse(Launch(_colour, _center, position));
                }
            }
        }

        private void OnGUI()
        {
            if (_done) return;
            PlayerAvatar local = LocalPlayer();
            if (local == null || !Applies(local)) return;
            if (_style == null) _style = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
            _style.normal.textColor = _colour == Black ? Color.grey : Colors[_colour];
            // The count shows the grace left, then the time left in the rule.
            string text = _age < _warning
                ? String.Format("HOUSE EDGE: {0} IN {2:0.0} — {1}", Names[_colour].ToUpperInvariant(), Orders[_colour], _warning - _age)
                : String.Format("HOUSE EDGE: {0} — {1}  {2:0.0}", Names[_colour].ToUpperInvariant(), Orders[_colour], Mathf.Max(0f, _duration - _age));
            GUI.Label(FusionShared.HudRect(4, 640f), text, _style);
        }

        private void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
