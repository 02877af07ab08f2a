/*
 * Small building blocks for the enemy reworks: a per-player cooldown gate, an id counter, a timed
 * windup, host-side durability, a one-time revival, and reflection, player, clock and physics
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod;

internal sealed class ReworkHitGate
{
    private readonly Dictionary<int, double> _next = new Dictionary<int, double>();

    /// <summary>
    /// A player's first call always passes. With the default infinite cooldown a player passes only
    /// once until Clear; with cooldown 1.2 at time 10 the next pass is at 11.2.
    /// </summary>
    internal bool Take(int player, double now, double cooldown = double.PositiveInfinity)
    {
        if (_next.TryGetValue(player, out double next) && now < next) return false;
        // Negative cooldowns count as 0, so the next call at the same time passes.
        _next[player] = now + Math.Max(0, cooldown);
        return true;
    }

    internal void Clear() => _next.Clear();
}

internal sealed class ReworkSequence
{
    private int _last;
    internal int Next() => ++_last;
    internal void Observe(int id) { _last = Math.Max(_last, id); }
}

/// <summary>
/// A timer that turns Ready once its due time is reached; Resolve reports whether it was pending
/// and clears it.
/// </summary>
internal sealed class ReworkWindup
{
    private double _due;
    internal bool Pending { get; private set; }

    internal void Begin(double time, double duration)
    {
        _due = time + duration;
        Pending = true;
    }

    internal bool Ready(double time) => Pending && time >= _due;

    internal bool Resolve()
    {
        bool was = Pending;
        Pending = false;
        return was;
    }
}

internal sealed class ReworkDurability
{
    private readonly ReworkHitGate _hits = new ReworkHitGate();
    internal int Remaining { get; private set; }

    /// <summary>
    /// Starts with at least 1 point, even for zero or negative input.
    /// </summary>
    internal ReworkDurability(int health) { Remaining = Math.Max(1, health); }

    internal bool Hit(bool host, int source, int damage, double now, double cooldown)
    {
        // Counts only on the host, for positive damage, while points remain, and when this source
        // is off cooldown; the total stops at 0.
        if (!host || Remaining <= 0 || damage <= 0 || !_hits.Take(source, now, cooldown)) return false;
        Remaining = Math.Max(0, Remaining - damage);
        return true;
    }
}

/// <summary>
/// Begin succeeds once per life; Resolve ends the pending state but keeps it used, and only NewLife
/// makes it available again.
/// </summary>
internal sealed class ReworkRevival
{
    internal bool Used { get; private set; }
    internal bool Pending { get; private set; }

    internal bool Begin()
    {
        if (Used) return false;
        Used = Pending = true;
        return true;
    }

    internal void Resolve() { Pending = false; }
    internal void NewLife() { Used = Pending = false; }
}

internal static class ReworkAccess
{
    /// <summary>
    /// Keyed by the type's full name and the field name; a missing field is cached as null so it is
    /// not searched for again.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();

    internal static T Read<T>(object owner, string name, T fallback = default(T))
    {
        if (owner == null) return fallback;
        string key = owner.GetType().FullName + "." + name;
        if (!Fields.TryGetValue(key, out FieldInfo field))
            Fields[key] = field = AccessTools.Field(owner.GetType(), name);
        // A missing field, a null owner or a value of another type all give the fallback.
        return field != null && field.GetValue(owner) is T value ? value : fallback;
    }

    internal static void Write(object owner, string name, object value)
    {
        // Write and Call skip the cache and do nothing when the member is missing.
        AccessTools.Field(owner.GetType(), name)?.SetValue(owner, value);
    }

    internal static void Call(object owner, string name, params object[] args)
    {
        AccessTools.Method(owner.GetType(), name)?.Invoke(owner, args);
    }

    internal static T Find<T>(Component component) where T : Component
    {
        // Searches the component, then its parents, then everything under the EnemyParent, or
        // under the component when it has none, including inactive children.
        var parent = component.GetComponentInParent<EnemyParent>();
        return component.GetComponent<T>() ?? component.GetComponentInParent<T>() ??
            (parent != null ? parent.GetComponentInChildren<T>(true) : component.GetComponentInChildren<T>(true));
    }

    internal static PlayerAvatar Player(int id)
    {
        foreach (var player in FusionShared.AllPlayers()) if (player != null && PlayerId(player) == id) return player;
        return null;
    }

    internal static bool Alive(PlayerAvatar player) => player != null && !FusionShared.IsPlayerDisabled(player);
    internal static Vector3 Chest(PlayerAvatar player) => player.transform.position + Vector3.up * 0.8f;
    /// <summary>
    /// Photon's shared network time in multiplayer, so message times and deadlines agree across
    /// machines; local Time.time otherwise.
    /// </summary>
    internal static double Now => SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.time;
    internal static int PlayerId(PlayerAvatar player)
    {
        // Falls back to the instance id when there is no photon view or its view id is 0.
        return player.photonView != null && player.photonView.ViewID != 0
            ? player.photonView.ViewID
            : player.GetInstanceID();
    }

    internal static bool Clear(Vector3 a, Vector3 b, Transform ignore = null)
    {
        return !FusionShared.HasDefaultCover(a, b, ignore, 0.08f, 0.18f);
    }

    /// <summary>
    /// Casts 4 units down from 0.4 above on the Default layer and returns the hit 0.08 above the
    /// surface, or the input point unchanged on a miss.
    /// </summary>
    internal static Vector3 Floor(Vector3 p)
    {
        int mask = LayerMask.GetMask("Default");
        return Physics.Raycast(p + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 4, mask,
            QueryTriggerInteraction.Ignore) ? hit.point + Vector3.up * 0.08f : p;
    }

    internal static void Impulse(PlayerAvatar player, Vector3 impulse)
    {
        // Only the local, alive player is pushed.
        if (FusionShared.IsLocalPlayer(player) && Alive(player)) player.ForceImpulse(impulse);
    }
}
