// Stand-in for the game's level and content (what the game's scenes and assets would hold); the host API that the example and tests drive.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class GameHost
{
    // One per enemy type, named as the game names them.
    public static List<EnemySetup> EnemySetups = new List<EnemySetup>();
    // A grenade, a laser gun, a battery.
    public static List<Item> Items = new List<Item>();

    private static GameObject _prefabs;
    private static GameObject _level;
    private static int _players;
    private static int _valuables;

    static GameHost()
    {
        EnemyBodies.RegisterAll();
        Items.Add(NewItem("Item Grenade Explosive", "Grenade", BuildGrenade));
        Items.Add(NewItem("Item Gun Laser", "Photon Blaster", BuildLaserGun));
        Items.Add(NewItem("Item Battery", "Battery", BuildBattery));
    }

    // Prefabs sit under an inactive holder, so they never run; clones of them do. A host reset
    // destroys them, and they are built again when next asked for.
    private static Transform Prefabs
    {
        get
        {
            if (_prefabs == null)
            {
                _prefabs = new GameObject("Game Prefabs");
                _prefabs.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabs);
            }
            return _prefabs.transform;
        }
    }

    private static GameObject NewPrefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(Prefabs, false);
        return go;
    }

    internal static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        go.layer = parent.layer;
        return go;
    }

    // The standard enemy body: EnemyParent (root, PhotonView) > EnableObject > Enemy (Enemy,
    // EnemyHealth, PhotonView, Rigidbody, PhysGrabObject, EnemyRigidbody, EnemyStateInvestigate, NavMeshAgent,
    // a "Center" child, an inactive "Hurt Collider" child, the enemy-type component, then the
    // type's own parts).
    public static EnemySetup CreateEnemySetup(string name, Type enemyType, Action<GameObject> addParts = null)
    {
        EnemySetup setup = new EnemySetup { name = name };
        setup.spawnObjects.Add(new PrefabRef
        {
            PrefabName = name,
            Build = () =>
            {
                GameObject root = NewPrefab(name);
                root.AddComponent<PhotonView>();
                EnemyParent parent = root.AddComponent<EnemyParent>();
                parent.enemyName = name;
                GameObject enable = Child(root, "EnableObject", Vector3.zero);
                GameObject body = Child(enable, "Enemy", Vector3.zero);
                body.layer = LayerMask.NameToLayer("Enemy");
                body.AddComponent<PhotonView>();
                Rigidbody rb = body.AddComponent<Rigidbody>();
                rb.useGravity = false;
                rb.mass = 5f;
                BoxCollider box = body.AddComponent<BoxCollider>();
                box.size = new Vector3(0.8f, 1.8f, 0.8f);
                box.center = new Vector3(0f, 0.9f, 0f);
                Transform center = Child(body, "Center", new Vector3(0f, 1f, 0f)).transform;
                body.AddComponent<PhysGrabObject>();
                body.AddComponent<EnemyRigidbody>();
                Enemy enemy = body.AddComponent<Enemy>();
                enemy.CenterTransform = center;
                body.AddComponent<EnemyHealth>();
                body.AddComponent<EnemyStateInvestigate>();
                body.AddComponent<UnityEngine.AI.NavMeshAgent>();
                GameObject hurtObject = Child(body, "Hurt Collider", new Vector3(0f, 0.9f, 0.6f));
                BoxCollider hurtBox = hurtObject.AddComponent<BoxCollider>();
                hurtBox.isTrigger = true;
                hurtBox.size = new Vector3(1f, 1.8f, 1.2f);
                HurtCollider hurt = hurtObject.AddComponent<HurtCollider>();
                hurt.enemyHost = enemy;
                hurt.playerDamage = 20;
                hurtObject.SetActive(false);
                parent.EnableObject = enable;
                parent.Enemy = enemy;
                body.AddComponent(enemyType);
                addParts?.Invoke(body);
                return root;
            }
        });
        return setup;
    }

    private static Item NewItem(string name, string itemName, Func<GameObject> build)
    {
        return new Item { name = name, itemName = itemName, prefab = new PrefabRef { PrefabName = name, Build = build } };
    }

    private static GameObject ItemBody(string name, Vector3 size)
    {
        GameObject go = NewPrefab(name);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.AddComponent<PhotonView>();
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 0.5f;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        go.AddComponent<PhysGrabObject>();
        return go;
    }

    private static GameObject BuildGrenade()
    {
        GameObject go = ItemBody("Item Grenade Explosive", new Vector3(0.2f, 0.25f, 0.2f));
        go.AddComponent<ItemEquippable>();
        go.AddComponent<ItemToggle>();
        go.AddComponent<ParticleScriptExplosion>();
        go.AddComponent<ItemGrenade>();
        return go;
    }

    private static GameObject BuildLaserGun()
    {
        GameObject go = ItemBody("Item Gun Laser", new Vector3(0.2f, 0.3f, 0.7f));
        go.GetComponent<PhysGrabObject>().isGun = true;
        go.AddComponent<ItemEquippable>();
        go.AddComponent<ItemToggle>();
        go.AddComponent<ItemGun>().gunRange = 20f;
        GameObject laserObject = Child(go, "Semi Laser", new Vector3(0f, 0.15f, 0.4f));
        SemiLaser laser = laserObject.AddComponent<SemiLaser>();
        GameObject hurtObject = Child(laserObject, "Laser Hurt Collider", Vector3.zero);
        hurtObject.AddComponent<BoxCollider>().isTrigger = true;
        HurtCollider hurt = hurtObject.AddComponent<HurtCollider>();
        hurt.playerDamage = 10;
        hurt.enemyDamage = 10;
        hurt.hitCooldown = 0.25f;
        hurt.sourceName = "Laser";
        hurtObject.SetActive(false);
        laser.hurtColliderObject = hurtObject;
        go.AddComponent<ItemGunLaser>().semiLaser = laser;
        return go;
    }

    private static GameObject BuildBattery()
    {
        GameObject go = ItemBody("Item Battery", new Vector3(0.15f, 0.3f, 0.15f));
        go.AddComponent<ItemEquippable>();
        go.AddComponent<ItemBattery>();
        return go;
    }

    // A fresh level: the run at displayedLevel (levels completed = displayedLevel - 1), new
    // directors and a floor (top at y = 0) on the Default layer.
    public static void NewLevel(int displayedLevel)
    {
        if (_level != null) UnityEngine.Object.DestroyImmediate(_level);
        PlayerAvatar.all.RemoveAll(p => p == null);
        _level = new GameObject("Level");
        RunManager run = _level.AddComponent<RunManager>();
        run.levelsCompleted = Mathf.Max(0, displayedLevel - 1);
        run.levelIsLevel = true;
        _level.AddComponent<EnemyDirector>();
        _level.AddComponent<GameDirector>();
        GameObject floor = Child(_level, "Floor", new Vector3(0f, -0.5f, 0f));
        floor.layer = 0;
        floor.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        _players = PlayerAvatar.all.Count;
        _valuables = 0;
    }

    // A player standing at position. The local player is owned by this client and has the view
    // camera; a remote player is owned by another actor.
    public static PlayerAvatar AddPlayer(Vector3 position, bool local)
    {
        _players++;
        GameObject go = new GameObject("Player " + _players);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        int localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
        if (local) view.OwnerActorNr = localActor;
        else
        {
            int actor = 1;
            while (actor == localActor || PlayerAvatar.all.Exists(p => p != null && p.photonView != null && p.photonView.OwnerActorNr == actor)) actor++;
            view.OwnerActorNr = actor;
        }
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = 2f;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        PhysGrabObject body = go.AddComponent<PhysGrabObject>();
        PlayerTumble tumble = go.AddComponent<PlayerTumble>();
        PlayerHealth health = go.AddComponent<PlayerHealth>();
        PhysGrabber grabber = go.AddComponent<PhysGrabber>();
        if (local)
        {
            go.AddComponent<PlayerCollisionController>();
            go.AddComponent<PlayerController>();
            GameObject camera = Child(go, "Camera", new Vector3(0f, 1.6f, 0f));
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
        }
        GameObject head = Child(go, "Death Head", new Vector3(0f, 1.5f, 0f));
        head.AddComponent<SphereCollider>().radius = 0.25f;
        head.AddComponent<Rigidbody>();
        head.AddComponent<PhysGrabObject>();
        PlayerDeathHead deathHead = head.AddComponent<PlayerDeathHead>();
        head.SetActive(false);

        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = go.name;
        avatar.isLocal = local;
        deathHead.playerAvatar = avatar;
        tumble.playerAvatar = avatar;
        health.playerAvatar = avatar;
        grabber.playerAvatar = avatar;
        if (local) PlayerController.instance.playerAvatarScript = avatar;
        return avatar;
    }

    // A valuable box of the given size, resting on the floor at position (its pivot at its middle).
    public static PhysGrabObject AddValuable(Vector3 position, float size = 1f)
    {
        _valuables++;
        GameObject go = new GameObject("Valuable " + _valuables);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.transform.position = position + Vector3.up * (size * 0.5f);
        go.AddComponent<PhotonView>();
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = Mathf.Max(0.5f, size * 2f);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = Vector3.one * size;
        PhysGrabObject grab = go.AddComponent<PhysGrabObject>();
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.dollarValueOriginal = valuable.dollarValueCurrent = Mathf.Round(1000f * size);
        return grab;
    }

    // A battery item at position; equipped, it is held by the local player (and follows them).
    public static ItemBattery AddBattery(Vector3 position, bool equipped)
    {
        GameObject go = UnityEngine.Object.Instantiate(Items[2].prefab.Prefab, position, Quaternion.identity);
        if (equipped)
        {
            PlayerAvatar owner = PlayerAvatar.all.Find(p => p != null && p.isLocal) ?? PlayerAvatar.all.Find(p => p != null);
            go.GetComponent<ItemEquippable>().ownerPlayer = owner;
        }
        return go.GetComponent<ItemBattery>();
    }

    // A 3 m high wall standing on the floor at center, on the Default layer.
    public static GameObject AddWall(Vector3 center, float width, float depth)
    {
        GameObject go = new GameObject("Wall");
        go.layer = 0;
        go.transform.position = center;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(width, 3f, depth);
        box.center = new Vector3(0f, 1.5f, 0f);
        return go;
    }

    public static void Grab(PlayerAvatar player, PhysGrabObject obj) { player.physGrabber.Grab(obj); }

    public static void Release(PlayerAvatar player, Vector3 throwVelocity)
    {
        PhysGrabObject held = player.physGrabber.grabbedPhysGrabObject;
        player.physGrabber.ReleaseObject(-1, 0f);
        if (held != null && held.rb != null) held.rb.velocity = throwVelocity;
    }
}
