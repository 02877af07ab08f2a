// Stand-in for the game's content records (enemy setups, prefab references, items); the game is absent here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PrefabRef
{
    public string PrefabName;
    // The stand-in builds its prefabs on demand, so a prefab that a host reset destroyed is built again.
    public Func<GameObject> Build;
    private GameObject _prefab;

    public GameObject Prefab
    {
        get { if (_prefab == null && Build != null) _prefab = Build(); return _prefab; }
        set { _prefab = value; }
    }
}

public class EnemySetup
{
    public string name;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class Item
{
    public string name;
    public string itemName;
    public PrefabRef prefab;
}

public class Sound
{
    public Sound() { }

    public void Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
    }
}
