// Stand-in helpers for the game's enemy types (players and objects near a point, hits on players, body parts), for the stand-in only.
using System.Collections.Generic;
using UnityEngine;

internal static class GameEnemyParts
{
    internal static bool Alive(PlayerAvatar player)
    {
        return player != null && player.gameObject.activeInHierarchy && !player.isDisabled;
    }

    internal static PlayerAvatar NearestPlayer(Vector3 position, float range)
    {
        PlayerAvatar best = null;
        float bestSqr = range * range;
        foreach (PlayerAvatar player in PlayerAvatar.all)
        {
            if (!Alive(player)) continue;
            float sqr = (player.transform.position - position).sqrMagnitude;
            if (sqr <= bestSqr) { bestSqr = sqr; best = player; }
        }
        return best;
    }

    /// <summary>The living players in range that this client owns (each client moves its own player).</summary>
    internal static List<PlayerAvatar> PlayersInRange(Vector3 position, float range)
    {
        List<PlayerAvatar> players = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in PlayerAvatar.all)
            if (Alive(player) && (!SemiFunc.IsMultiplayer() || player.photonView.IsMine) &&
                (player.transform.position - position).sqrMagnitude <= range * range) players.Add(player);
        return players;
    }

    internal static List<PhysGrabObject> ObjectsInRange(Vector3 position, float range)
    {
        List<PhysGrabObject> found = new List<PhysGrabObject>();
        foreach (PhysGrabObject item in Object.FindObjectsOfType<PhysGrabObject>())
            if ((item.transform.position - position).sqrMagnitude <= range * range) found.Add(item);
        return found;
    }

    internal static PhysGrabObject NearestValuable(Vector3 position, float range)
    {
        PhysGrabObject best = null;
        float bestSqr = range * range;
        foreach (PhysGrabObject item in ObjectsInRange(position, range))
        {
            if (item.GetComponent<ValuableObject>() == null) continue;
            float sqr = (item.transform.position - position).sqrMagnitude;
            if (sqr <= bestSqr) { bestSqr = sqr; best = item; }
        }
        return best;
    }

    /// <summary>A hit on a player, applied by the client that owns the player.</summary>
    internal static void HurtPlayer(PlayerAvatar player, int damage, Enemy source)
    {
        if (SemiFunc.IsMultiplayer() && !player.photonView.IsMine) return;
        player.playerHealth.Hurt(damage, source != null && source.EnemyParent != null ? source.EnemyParent.enemyName : "enemy");
    }

    /// <summary>A named part of the enemy body (searched through the whole body, inactive parts too).</summary>
    internal static Transform Part(Transform inside, string name)
    {
        EnemyParent parent = inside.GetComponentInParent<EnemyParent>();
        Transform root = parent != null ? parent.transform : inside;
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            if (child.name == name) return child;
        return null;
    }

    /// <summary>An enemy's hurt collider: on while the enemy attacks, off otherwise.</summary>
    internal static void SetHurtColliderActive(GameObject hurtCollider, bool attacking)
    {
        if (hurtCollider != null && hurtCollider.activeSelf != attacking) hurtCollider.SetActive(attacking);
    }

    /// <summary>A Birthday Boy balloon, named "Balloon".</summary>
    internal static GameObject Balloon(Transform parent, Vector3 position)
    {
        GameObject balloon = new GameObject("Balloon");
        balloon.transform.SetParent(parent, false);
        balloon.transform.position = position;
        return balloon;
    }
}
