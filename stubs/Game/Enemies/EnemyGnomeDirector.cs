// Stand-in for the game's Gnome director (EnemyGnomeDirector), written from the plug-in's calls only.
using System.Collections.Generic;
using UnityEngine;

public class EnemyGnomeDirector : MonoBehaviour
{
    public static EnemyGnomeDirector instance;
    /// <summary>Every gnome in the level, in spawn order; each spawned group is four of them in a row.</summary>
    public List<EnemyGnome> gnomes = new List<EnemyGnome>();

    private void Awake() { instance = this; }

    internal static void Join(EnemyGnome gnome)
    {
        if (instance == null) new GameObject("Enemy Gnome Director").AddComponent<EnemyGnomeDirector>();
        if (!instance.gnomes.Contains(gnome)) instance.gnomes.Add(gnome);
    }
}
