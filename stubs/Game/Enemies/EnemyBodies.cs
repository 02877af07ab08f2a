// Stand-in for the game's enemy content: one EnemySetup per game enemy, each with its type's own parts; for the stand-in only.
using System;
using UnityEngine;

public static class EnemyBodies
{
    public static void RegisterAll()
    {
        Add("Birthday Boy", typeof(EnemyBirthdayBoy), body =>
        {
            for (int i = 0; i < 3; i++) GameEnemyParts.Balloon(body.transform, body.transform.position + new Vector3(i - 1f, 2f, 0.5f));
        });
        Add("Mentalist", typeof(EnemyFloater), body => GameHost.Child(body, "Attack Logic", Vector3.zero).AddComponent<FloaterAttackLogic>());
        Add("Cleanup Crew", typeof(EnemyBombThrower), body =>
        {
            GameObject head = GameHost.Child(body, "Head", new Vector3(0f, 1.6f, 0f));
            head.AddComponent<SphereCollider>().radius = 0.3f;
            head.AddComponent<Rigidbody>().isKinematic = true;
            head.AddComponent<ParticleScriptExplosion>();
            // The thrown head is a networked object of its own.
            head.AddComponent<Photon.Pun.PhotonView>();
            body.GetComponent<EnemyBombThrower>().head = head.AddComponent<EnemyBombThrowerHead>();
        });
        Add("Hidden", typeof(EnemyHidden), null);
        Add("Peeper", typeof(EnemyCeilingEye), body =>
        {
            GameObject eye = GameHost.Child(body, "Eye", new Vector3(0f, -0.3f, 0f));
            eye.AddComponent<EnemyCeilingEyeAnim>();
            GameHost.Child(eye, "Eye Beam Left", new Vector3(-0.1f, 0f, 0f)).AddComponent<EnemyCeilingEyeBeam>();
            GameHost.Child(eye, "Eye Beam Right", new Vector3(0.1f, 0f, 0f)).AddComponent<EnemyCeilingEyeBeam>();
        });
        Add("Huntsman", typeof(EnemyHunter), body =>
        {
            GameHost.Child(body, "Gun Tip", new Vector3(0.3f, 1.4f, 0.8f));
            GameObject shot = GameHost.Child(body, "Shot Hurt Collider", Vector3.zero);
            shot.AddComponent<SphereCollider>().isTrigger = true;
            shot.GetComponent<SphereCollider>().radius = 0.5f;
            shot.AddComponent<HurtCollider>().enemyHost = body.GetComponent<Enemy>();
            shot.SetActive(false);
        });
        Add("Gnome", typeof(EnemyGnome), null);
        Add("Banger", typeof(EnemyBang), body =>
        {
            body.AddComponent<ParticleScriptExplosion>();
            GameHost.Child(body, "Bang Anim", Vector3.zero).AddComponent<EnemyBangAnim>();
            body.GetComponent<EnemyBang>().deathEffects.Add(GameHost.Child(body, "Death Effect", Vector3.up * 0.5f).AddComponent<ParticleSystem>());
        });
        Add("Animal", typeof(EnemyAnimal), null);
        Add("Apex Predator", typeof(EnemyDuck), null);
        Add("Bella", typeof(EnemyTricycle), null);
        Add("Chef", typeof(EnemyTumbler), null);
        Add("Reaper", typeof(EnemyRunner), body =>
        {
            GameHost.Child(body, "Feet", Vector3.zero);
            GameHost.Child(body, "Runner Anim", Vector3.zero).AddComponent<EnemyRunnerAnim>();
        });
        Add("Bowtie", typeof(EnemyBowtie), null);
        Add("Trudge", typeof(EnemySlowWalker), null);
        Add("Clown", typeof(EnemyBeamer), null);
        Add("Gambit", typeof(EnemySpinny), null);
        Add("Upscream", typeof(EnemyUpscream), body => GameHost.Child(body, "Upscream Anim", Vector3.up).AddComponent<EnemyUpscreamAnim>());
        Add("Tick", typeof(EnemyTick), null);
        Add("Rugrat", typeof(EnemyValuableThrower), null);
        Add("Robe", typeof(EnemyRobe), null);
        Add("Spewer", typeof(EnemySlowMouth), null);
        Add("Headgrab", typeof(EnemyHeadGrabber), null);
        Add("Headman", typeof(EnemyHeadController), body => GameHost.Child(body, "Animation System", Vector3.zero).AddComponent<EnemyHeadAnimationSystem>());
        Add("Heart Hugger", typeof(EnemyHeartHugger), null);
        // The Oogly floats: its body hovers over the floor.
        Add("Oogly", typeof(EnemyOogly), body => body.transform.localPosition = new Vector3(0f, 1.2f, 0f));
        Add("Loom", typeof(EnemyShadow), body => GameHost.Child(body, "Hand Area", new Vector3(0f, 0.5f, 1.2f)));
        Add("Shadow Child", typeof(EnemyThinMan), null);
        Add("Elsa", typeof(EnemyElsa), null);
    }

    private static void Add(string name, Type enemyType, Action<GameObject> addParts)
    {
        EnemySetup setup = GameHost.CreateEnemySetup(name, enemyType, addParts);
        // A Gnome setup spawns a group of four gnomes.
        if (enemyType == typeof(EnemyGnome))
            for (int i = 0; i < 3; i++) setup.spawnObjects.Add(setup.spawnObjects[0]);
        GameHost.EnemySetups.Add(setup);
    }
}
