// Stand-in for the optional Wesley's Enemies mod: a plug-in that registers six enemies, and the AI types on their bodies.
using BepInEx;
using UnityEngine;
using WesleysEnemies.AI;

namespace WesleysEnemies
{
    [BepInPlugin("WesleysEnemies", "Wesley's Enemies", "1.0.0")]
    public class WesleysEnemiesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Register("Gusher", typeof(Gusher));
            Register("Roaster", typeof(Gusher));
            Register("Lost droid", typeof(LostDroid));
            Register("Lost Destroyer", typeof(LostDroid));
            Register("Soldier", typeof(Shotgunner));
            Register("Voodoo", typeof(Voodoo));
            Logger.LogInfo("Registered 6 enemies.");
        }

        private static void Register(string name, System.Type aiType)
        {
            if (!GameHost.EnemySetups.Exists(s => s.name == name)) GameHost.EnemySetups.Add(GameHost.CreateEnemySetup(name, aiType));
        }
    }
}

namespace WesleysEnemies.AI
{
    // The mod's enemy behaviours; here they only mark the body of each enemy.
    public class Gusher : MonoBehaviour { }
    public class LostDroid : MonoBehaviour { }
    public class Shotgunner : MonoBehaviour { }
    public class Voodoo : MonoBehaviour { }
}
