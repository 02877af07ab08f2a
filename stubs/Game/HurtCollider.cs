// Stand-in for the game's hurt volumes (HurtCollider); the game is absent here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// While its object is active, hurts the players (through PlayerHurt) and the enemies (through
// EnemyHurtRigidbody) inside its collider, each target at most once per hitCooldown.
public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true;
    public int playerDamage = 10;
    public bool enemyLogic = true;
    public int enemyDamage = 0;
    public float hitCooldown = 0.5f;
    public Enemy enemyHost;
    public List<PhysGrabObject> ignoreObjects = new List<PhysGrabObject>();
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public bool ignoreLocalPlayer;
    // Name given with each hit on a player; the enemy host's name when empty.
    public string sourceName;
    private readonly Dictionary<Object, float> _hitTimes = new Dictionary<Object, float>();

    private void OnEnable() { _hitTimes.Clear(); }

    private void Update()
    {
        if (playerLogic && playerDamage > 0)
        {
            foreach (PlayerAvatar player in PlayerAvatar.all.ToArray())
            {
                if (player == null || player.isDisabled || !player.photonView.IsMine) continue;
                if (ignoreLocalPlayer && player.isLocal) continue;
                if (!InsidePlayer(player)) continue;
                if (!Ready(player)) continue;
                PlayerHurt(player);
            }
        }
        if (enemyLogic && enemyDamage > 0 && SemiFunc.IsMasterClientOrSingleplayer() && EnemyDirector.instance != null)
        {
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned.ToArray())
            {
                if (parent == null || !parent.Spawned) continue;
                EnemyRigidbody body = parent.GetComponentInChildren<EnemyRigidbody>();
                if (body == null || body.enemy == enemyHost) continue;
                PhysGrabObject grab = body.GetComponent<PhysGrabObject>();
                if (grab != null && ignoreObjects.Contains(grab)) continue;
                Vector3 center = body.enemy != null && body.enemy.CenterTransform != null ? body.enemy.CenterTransform.position : body.transform.position + Vector3.up;
                if (!Inside(center) && !Inside(body.transform.position)) continue;
                if (!Ready(body)) continue;
                EnemyHurtRigidbody(body, grab);
            }
        }
    }

    private bool Ready(Object target)
    {
        if (_hitTimes.TryGetValue(target, out float last) && Time.time - last < hitCooldown) return false;
        _hitTimes[target] = Time.time;
        return true;
    }

    // A player is inside when any point of their body (feet to head) is.
    private bool InsidePlayer(PlayerAvatar player)
    {
        for (float height = 0.1f; height < 1.8f; height += 0.4f)
            if (Inside(player.transform.position + Vector3.up * height)) return true;
        return false;
    }

    // True when the point lies in this object's box or sphere collider.
    public bool Inside(Vector3 point)
    {
        Vector3 local = transform.InverseTransformPoint(point);
        BoxCollider box = GetComponent<BoxCollider>();
        if (box != null)
        {
            Vector3 d = local - box.center;
            return Mathf.Abs(d.x) <= box.size.x * 0.5f && Mathf.Abs(d.y) <= box.size.y * 0.5f && Mathf.Abs(d.z) <= box.size.z * 0.5f;
        }
        SphereCollider sphere = GetComponent<SphereCollider>();
        if (sphere != null) return (local - sphere.center).magnitude <= sphere.radius;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player == null || _player.playerHealth == null) return;
        string source = !string.IsNullOrEmpty(sourceName) ? sourceName : enemyHost != null && enemyHost.EnemyParent != null ? enemyHost.EnemyParent.enemyName : name;
        _player.playerHealth.Hurt(playerDamage, source);
    }

    // The game's check before an enemy hit lands, which mods patch: true when the hit goes on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy) => _enemy != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyHurtRigidbody(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject)
    {
        if (!_enemyRigidbody || _enemyRigidbody.enemy == null || _enemyRigidbody.enemy.Health == null) return;
        if (!EnemyHurt(_enemyRigidbody.enemy)) return;
        _enemyRigidbody.enemy.Health.Hurt(enemyDamage, (_enemyRigidbody.transform.position - transform.position).normalized);
    }
}
