/*
 * Turns the Tumbler's grenade-volley state into four real shop grenades thrown outward. Update, on
 * the host only, fires LaunchGrenadeVolley once per entry into GrenadeVolley. That method places a
 * grenade 1.1 m out in each flat direction, stops it colliding with the Tumbler, and hands it to
 * ArmAndLaunch through MutationSceneRoutines. ArmAndLaunch waits for the physics body to be ready,
 * pulls the pin, sets the fuse and throws the grenade. FlambeGrenadeMarker is an empty component
 * added to grenades spawned in single player.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MergedEnemyMod
{
    // Flambe. When the Tumbler enters its grenade-volley state it flings a live shop
    // grenade in each of four directions.
    public class TumblerFusion : MonoBehaviour
    {
        internal static readonly Color AuraColor = new Color(1.0f, 0.35f, 0.05f); // orange
        private EnemyHealth _health;
        private EnemyTumbler _tumbler;
        private PhysGrabObject _pgo;
        private Enemy _enemy;
        private bool _hpDone;
        private float _glowTimer;
        private bool _volleyFired;
        private static FieldInfo _pgoSpawnedField;

        void Awake()
        {
            _health = GetComponentInParent<EnemyHealth>() ?? GetComponentInChildren<EnemyHealth>();
            _tumbler = GetComponent<EnemyTumbler>();
            _pgo = GetComponentInParent<PhysGrabObject>() ?? GetComponentInChildren<PhysGrabObject>();
            _enemy = GetComponent<Enemy>() ?? GetComponentInParent<Enemy>();
            if (SemiFunc.IsMasterClientOrSingleplayer() && _health != null)
                _health.health = Mathf.Max(1, Mathf.RoundToInt(_health.health * Plugin.CurrentHealthMultiplier()));
            FusionShared.ApplyMutationGlow(transform, AuraColor);
        }

        void Update()
        {
            _glowTimer -= Time.deltaTime;
            if (_glowTimer <= 0f) { _glowTimer = 2f; FusionShared.ApplyMutationGlow(transform, AuraColor); }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnsureHealth();
            }
            if (_tumbler == null || _tumbler.currentState != EnemyTumbler.State.GrenadeVolley)
            { _volleyFired = false; return; }
            if (!_volleyFired)
            {
                _volleyFired = true;
                // The flag is set on every client, but only the host spawns grenades.
                if (SemiFunc.IsMasterClientOrSingleplayer()) LaunchGrenadeVolley();
            }
        }

        // Spawns the shop grenade item (network-spawned in multiplayer, tagged with a marker
        // locally) and arms and throws each one once it is ready.
        private void LaunchGrenadeVolley()
        {
            try
            {
                Item grenadeItem = Plugin.GetGrenadeItem();
                // If the item cannot be found, the volley is abandoned with a warning.
                if (grenadeItem == null) { Plugin.Log.LogWarning("[Flambe] shop grenade item not found — volley skipped."); return; }

                Vector3 fwd = transform.forward; fwd.y = 0f;
                // A facing nearly straight up or down leaves no flat forward, so world forward is
                // used.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                // right is perpendicular to fwd on the ground plane, giving forward, back, right
                // and left throws.
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                // Grenades start 1.6 m above the Tumbler's origin.
                Vector3 origin = transform.position + Vector3.up * 1.6f;

                Vector3[] dirs = { fwd, -fwd, right, -right };
                foreach (Vector3 dir in dirs)
                {
                    Vector3 spawnPos = origin + dir * 1.1f;
                    GameObject go;
                    if (SemiFunc.IsMultiplayer())
                        go = REPOLib.Modules.NetworkPrefabs.SpawnNetworkPrefab(grenadeItem.prefab, spawnPos, Quaternion.identity, 0, Plugin.FlambeGrenadeTag);
                    else
                    {
                        go = UnityEngine.Object.Instantiate(grenadeItem.prefab.Prefab, spawnPos, Quaternion.identity);
                        if (go != null) go.AddComponent<FlambeGrenadeMarker>();
                    }
                    // A failed spawn skips that direction only.
                    if (go == null) continue;

                    IgnoreChefCollision(go);
                    // Each grenade gets its own arming coroutine.
                    MutationSceneRoutines.Run(ArmAndLaunch(go, dir));
                }
                Plugin.Log.LogInfo("[Flambe] Live grenade volley!");
            }
            catch (Exception ex) { Plugin.Log.LogError("[Flambe] volley error: " + ex); }
        }

        private static IEnumerator ArmAndLaunch(GameObject go, Vector3 dir)
        {
            Rigidbody rb = go != null ? go.GetComponent<Rigidbody>() : null;
            PhysGrabObject pgo = go != null ? go.GetComponent<PhysGrabObject>() : null;
            // The reflected `spawned` field is looked up once and cached.
            if (_pgoSpawnedField == null)
                _pgoSpawnedField = typeof(PhysGrabObject).GetField("spawned", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            float t = 0f;
            // This waits up to 3 s for a non-kinematic body whose spawned flag is true. A missing
            // field or a read error counts as spawned, and after 3 s the grenade is armed anyway.
            while (t < 3f)
            {
                if (go == null) yield break;
                bool spawned = true;
                try { spawned = _pgoSpawnedField == null || (bool)(_pgoSpawnedField.GetValue(pgo) ?? true); } catch { }
                if (rb != null && !rb.isKinematic && spawned) break;
                t += Time.deltaTime; yield return null;
            }
            // The routine stops if the grenade was destroyed during the wait.
            if (go == null) yield break;
            try
            {
                go.GetComponent<ItemToggle>()?.ToggleItem(true, -1);   // pull the pin
                ItemGrenade ig = go.GetComponent<ItemGrenade>();
                // The fuse length comes from config.
                if (ig != null) { ig.isSpawnedGrenade = true; ig.tickTime = Plugin.FlambeGrenadeFuse.Value; }
                if (rb != null)
                {
                    // The throw adds 2.5 upward to the configured speed along the direction, plus
                    // a random spin.
                    rb.AddForce(dir * Plugin.FlambeGrenadeSpeed.Value + Vector3.up * 2.5f, ForceMode.Impulse);
                    rb.AddTorque(UnityEngine.Random.insideUnitSphere * 3f, ForceMode.Impulse);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[Flambe] arm error: " + ex); }
        }

        private void IgnoreChefCollision(GameObject grenade)
        {
            try
            {
                EnemyParent parent = GetComponentInParent<EnemyParent>();
                Transform root = parent != null && parent.EnableObject != null
                    ? parent.EnableObject.transform : transform;
                // Every grenade collider is paired with every enemy collider, inactive ones
                // included, under the EnableObject when one exists.
                foreach (Collider gc in grenade.GetComponentsInChildren<Collider>(true))
                    foreach (Collider ec in root.GetComponentsInChildren<Collider>(true))
                    { try { Physics.IgnoreCollision(gc, ec, true); } catch { } }
            }
            catch { }
        }

        private void EnsureHealth()
        {
            // Runs once on the host and sets current health to the scaled maximum.
            if (_hpDone || _health == null) return; _hpDone = true;
            FusionShared.SetHealthCurrent(_health, _health.health);
        }
    }

    // Identifies grenades spawned by the Flambe fusion (see TumblerFusion.LaunchGrenadeVolley).
    public class FlambeGrenadeMarker : MonoBehaviour { }
}
