// The start: builds a scene from the command line, loads the plug-in as BepInEx would, runs the
// frames and prints what happens. `--help` lists the options.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.MergedEnemyMod.Example;

/// <summary>
/// Main reads every option first, then builds the run in a fixed order: the host and level, the
/// local player, the scene, enemies, and then timed actions. Finally it runs the frames and prints
/// the summary.
/// </summary>
public static class Program
{
    private const string Usage = @"Options (repeatable ones marked *):
  --level N                  displayed level (default 1)
  --config DIR               config folder (default ./BepInEx/config)
  --room host|guest          play in a room as its master or as a guest of a remote master
  --wesley                   install Wesley's Enemies (adds Gusher, Roaster, Lost droid, Lost Destroyer, Soldier, Voodoo)
  --berserker                install BerserkerEnemies
  --enemy NAME[@x,z]       * spawn an enemy by the game's name (a second of a name is NAME#2 in actions)
  --player x,z               the local player (default 0,0)
  --remote-player x,z      * another client's player
  --valuable x,z[,size]    * a valuable (numbered from 1 in actions)
  --battery x,z[,equipped] * a battery
  --wall x,z,width,depth   * a wall on the Default layer
  --light x,z[,intensity]  * a level lamp (default intensity 1); its intensity changes are printed
  --seconds S                how long to run (default 5)
  --at SECONDS ACTION...   * at that time:
      state ENEMY STATE          set the enemy's state
      call ENEMY METHOD [ARGS]   call a method of the enemy's components (args: numbers, x,y,z, local, remote)
      hurt ENEMY DAMAGE | kill ENEMY
      berserk ENEMY              the enemy goes berserk as BerserkerEnemies makes it (a BerserkerController)
      move x,z | crouch | stand | jump | look x,z     the local player
      grab N | throw x,y,z                             the local player grabs valuable N / throws what it holds
      publish CHANCE,MAXCHANCE,CAP,SURGE[,DISABLED]    the remote master publishes its settings (guest rooms)
      publish-rework V1,...,V22                        the remote master publishes its 22 rework values (ReworkRules.Snapshot order)";

    public static int Main(string[] args)
    {
        // "--help" or "-h" anywhere in the arguments prints the usage and exits before any option
        // is parsed.
        if (args.Contains("--help") || args.Contains("-h")) { Console.WriteLine(Usage); return 0; }
        int level = 1;
        float seconds = 5f;
        string config = null, room = null;
        bool wesley = false, berserker = false;
        Vector3 playerAt = Vector3.zero;
        // Scene items and spawns are kept in separate lists so that enemies are always added after
        // players and props, whatever order the options were given in.
        var scene = new List<Action<Host>>();
        var spawns = new List<Action<Host>>();
        var actions = new List<(float, string[])>();
        for (int i = 0; i < args.Length; i++)
        {
            // Next moves i forward, so an option's value is consumed and the loop does not read it
            // again as an option.
            string Next() => args[++i];
            switch (args[i])
            {
                case "--level": level = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--config": config = Next(); break;
                case "--room": room = Next(); break;
                case "--wesley": wesley = true; break;
                case "--berserker": berserker = true; break;
                case "--seconds": seconds = float.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--player": playerAt = Host.ParseVector(Next()); break;
                // p is declared inside the case block, so each lambda captures its own position
                // and not a variable shared by every option.
                case "--remote-player": { Vector3 p = Host.ParseVector(Next()); scene.Add(h => h.AddPlayer(p, false)); break; }
                case "--enemy":
                {
                    // "Gusher@3,4" spawns Gusher at (3, 0, 4). Without '@', the enemy stands at
                    // (0, 0, 6), six metres in front of the default player.
                    string[] parts = Next().Split('@');
                    Vector3 p = parts.Length > 1 ? Host.ParseVector(parts[1]) : new Vector3(0f, 0f, 6f);
                    spawns.Add(h => h.Spawn(parts[0], p));
                    break;
                }
                case "--valuable":
                {
                    float[] v = Numbers(Next());
                    // Without a third number, the valuable's size is 1.
                    scene.Add(h => h.AddValuable(new Vector3(v[0], 0f, v[1]), v.Length > 2 ? v[2] : 1f));
                    break;
                }
                case "--battery":
                {
                    string[] v = Next().Split(',');
                    // Only the first two fields form the position. The optional third field is a
                    // flag that counts when it reads "equipped" or "true".
                    Vector3 p = Host.ParseVector(v[0] + "," + v[1]);
                    bool equipped = v.Length > 2 && (v[2] == "equipped" || v[2] == "true");
                    scene.Add(h => GameHost.AddBattery(p, equipped));
                    break;
                }
                case "--light":
                {
                    float[] v = Numbers(Next());
                    scene.Add(h => h.AddLight(new Vector3(v[0], 0f, v[1]), v.Length > 2 ? v[2] : 1f));
                    break;
                }
                case "--wall":
                {
                    float[] v = Numbers(Next());
                    // The third and fourth numbers are the wall's width and depth; the wall needs
                    // all four.
                    scene.Add(h => GameHost.AddWall(new Vector3(v[0], 0f, v[1]), v[2], v[3]));
                    break;
                }
                case "--at":
                {
                    float at = float.Parse(Next(), CultureInfo.InvariantCulture);
                    var words = new List<string>();
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--")) words.Add(Next());
                    actions.Add((at, words.ToArray()));
                    break;
                }
                // Exit code 2 marks an unknown option, unlike 0 for a normal run or for help.
                default: Console.Error.WriteLine("Unknown option " + args[i] + "\n" + Usage); return 2;
            }
        }

        Host host = Host.Start(level, config, wesley, berserker, room);
        // The local player is added before any scene item, so a "remote" argument in an action can
        // still tell the two kinds of player apart.
        host.AddPlayer(playerAt, true);
        // Players and the level come first so that spawned mutants find them.
        foreach (Action<Host> add in scene.Concat(spawns)) add(host);
        // The joined words become the timeline entry's label. The words array is captured so that
        // Do sees the action exactly as it was given.
        foreach ((float at, string[] words) in actions) host.At(at, string.Join(" ", words), () => Do(host, words));
        host.Run(seconds);
        host.PrintSummary();
        return 0;
    }

    private static float[] Numbers(string text) =>
        text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Carries out one timed action. Enemy actions go to Host methods that find the enemy by name
    /// and may throw ArgumentException. Player actions act on the local player.
    /// </summary>
    private static void Do(Host host, string[] w)
    {
        PlayerAvatar me = host.LocalPlayer;
        // The enemy actions print themselves.
        if (w[0] is not ("state" or "call" or "hurt" or "kill")) Console.WriteLine($"[Host] {host.Elapsed:0.00}s {string.Join(" ", w)}");
        switch (w[0])
        {
            case "state": host.SetState(w[1], w[2]); break;
            case "call": host.Call(w[1], w[2], w.Skip(3).ToArray()); break;
            case "hurt": host.Hurt(w[1], int.Parse(w[2], CultureInfo.InvariantCulture)); break;
            case "kill": host.Kill(w[1]); break;
            case "berserk": host.Enemy(w[1]).gameObject.AddComponent<BerserkerController>(); break;
            case "move": me.transform.position = Host.ParseVector(w[1]); break;
            case "crouch": SetFlag(me, "isCrouching", true); break;
            case "stand": SetFlag(me, "isCrouching", false); break;
            case "jump":
                me.transform.position += Vector3.up * 1.2f;
                // A jump lifts the player 1.2 m and schedules a landing 0.6 s later. The landing
                // sets y to 0 and keeps x and z as they are at that moment, so a move made during
                // the jump is kept.
                host.At(host.Elapsed + 0.6f, "land", () => me.transform.position = new Vector3(me.transform.position.x, 0f, me.transform.position.z));
                break;
            case "look":
                // The camera aims 1 m above the given floor point.
                Camera.main.transform.LookAt(Host.ParseVector(w[1]) + Vector3.up);
                break;
            // Valuables are numbered from 1, so "grab 1" takes Valuables[0].
            case "grab": GameHost.Grab(me, host.Valuables[int.Parse(w[1], CultureInfo.InvariantCulture) - 1]); break;
            case "throw": GameHost.Release(me, Host.ParseVector(w[1])); break;
            case "publish":
            {
                // "0.3,0.6,4,2" becomes {1, master's actor number, 0.3f, 0.6f, 4, 2, ""}. A fifth
                // field onward is joined back with commas into the last string. The room property
                // is replaced as a whole.
                string[] v = w[1].Split(',');
                var properties = new ExitGames.Client.Photon.Hashtable
                {
                    { "com.lorrato.repomutations.generation.v1", new object[]
                        {
                            1, PhotonNetwork.MasterClient.ActorNumber,
                            float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[1], CultureInfo.InvariantCulture),
                            int.Parse(v[2], CultureInfo.InvariantCulture), int.Parse(v[3], CultureInfo.InvariantCulture),
                            v.Length > 4 ? string.Join(",", v.Skip(4)) : ""
                        } }
                };
                PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
                break;
            }
            case "publish-rework":
                // The values are parsed as floats and sent as one array; this action does not
                // check how many there are.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { "com.lorrato.repomutations.rework.v1", Numbers(w[1]) }
                });
                break;
            default: throw new ArgumentException("Unknown action " + w[0]);
        }
    }

    /// <summary>
    /// A field of that name is looked up by reflection, private ones included. If the player type
    /// has no such field, nothing is set.
    /// </summary>
    private static void SetFlag(PlayerAvatar player, string name, bool value) =>
        player.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(player, value);
}
