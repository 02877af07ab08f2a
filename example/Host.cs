// The host's part of the start: what BepInEx's chain loader and the game's level do around the
// plug-in. The tests drive the plug-in through this same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Lorrato.MergedEnemyMod.Example;

/// <summary>
/// Collects what a run puts in the scene so later actions can name it and the summary can report
/// it. Spawned enemies are grouped by setup name, and players, valuables and lamps are kept in the
/// order they were added. Instances come from Start, which also records the time that Elapsed
/// counts from.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Keys ignore case, so "gusher" and "Gusher" share one list. Each list keeps spawn order, and
    /// the "#N" index in Enemy counts in that order.
    /// </summary>
    public readonly Dictionary<string, List<EnemyParent>> Enemies = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<PlayerAvatar> Players = new();
    public readonly List<PhysGrabObject> Valuables = new();
    public readonly List<Light> Lights = new();
    /// <summary>
    /// Holds the last intensity printed for each lamp, so Run prints a lamp only when its intensity
    /// changes. AddLight seeds it with the starting value.
    /// </summary>
    private readonly Dictionary<Light, float> _lastIntensity = new();
    public PlayerAvatar LocalPlayer;
    public bool PrintLabels = true;
    /// <summary>
    /// Holds the pending timed actions. Run removes each entry before calling it, so every action
    /// runs once.
    /// </summary>
    private readonly List<(float At, string What, Action Act)> _timeline = new();
    /// <summary>
    /// Holds the HUD labels of the previous frame. A label is printed on the frame it appears, and
    /// printed again if it disappears and later returns.
    /// </summary>
    private HashSet<string> _lastLabels = new();
    /// <summary>
    /// Holds Time.time at the moment the level opened; Elapsed is measured from it.
    /// </summary>
    private float _startTime;

    /// Loads the plug-in as BepInEx would (optional mods first when installed), then opens a level.
    public static Host Start(int level, string configPath = null, bool wesley = false, bool berserker = false, string room = null)
    {
        // Clears the engine and the chain loader so that a second Start in the same process begins
        // with no scene and no loaded plug-ins left over.
        EngineHost.Reset();
        Chainloader.Reset();
        // A process that loads the plug-in again (the tests do) starts from unpatched methods.
        new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // Any room from an earlier run is left first. With room null the run stays offline.
        PhotonNetwork.HostLeaveRoom();
        BepInEx.Paths.ConfigPath = configPath ?? System.IO.Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        // "host" opens the room as its master; any other value joins it as a guest of a remote
        // master.
        if (room != null) PhotonNetwork.HostOpenRoom(room == "host");
        // Optional mods load before the plug-in, matching a chain loader that orders dependencies,
        // so the plug-in can find them when it loads.
        if (wesley) Chainloader.LoadPlugin(typeof(WesleysEnemies.WesleysEnemiesPlugin));
        if (berserker) Chainloader.LoadPlugin(typeof(BerserkerEnemies.BerserkerEnemiesPlugin));
        Chainloader.LoadPlugin(typeof(Plugin));
        EngineHost.LoadScene("Level " + level);
        GameHost.NewLevel(level);
        // The start time is taken after the level is loaded, so loading does not count toward
        // Elapsed or toward the timeline's times.
        return new Host { _startTime = Time.time };
    }

    public float Elapsed => Time.time - _startTime;

    public List<EnemyParent> Spawn(string name, Vector3 position)
    {
        // Setup names are matched without regard to case. When nothing matches, the exception
        // lists every known setup name so the caller can pick one.
        EnemySetup setup = GameHost.EnemySetups.FirstOrDefault(s => string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("No enemy named " + name + ". Known: " + string.Join(", ", GameHost.EnemySetups.Select(s => s.name)));
        // One setup can produce several EnemyParents. All of them go under the setup's own name,
        // which can differ in case from the name the caller passed.
        List<EnemyParent> spawned = REPOLib.Modules.Enemies.SpawnEnemy(setup, position, Quaternion.identity, false);
        if (!Enemies.TryGetValue(setup.name, out List<EnemyParent> list)) Enemies[setup.name] = list = new List<EnemyParent>();
        list.AddRange(spawned);
        return spawned;
    }

    public PlayerAvatar AddPlayer(Vector3 position, bool local)
    {
        PlayerAvatar player = GameHost.AddPlayer(position, local);
        Players.Add(player);
        // A second local player replaces LocalPlayer, but the earlier one stays in Players.
        if (local) LocalPlayer = player;
        return player;
    }

    public PhysGrabObject AddValuable(Vector3 position, float size)
    {
        PhysGrabObject valuable = GameHost.AddValuable(position, size);
        Valuables.Add(valuable);
        return valuable;
    }

    /// A level lamp 2.5 m above the floor point; changes of its intensity are printed.
    public Light AddLight(Vector3 position, float intensity)
    {
        // Lamps are numbered from 1 in the order they are added; for example, the third lamp is
        // named "Lamp 3".
        GameObject lamp = new GameObject("Lamp " + (Lights.Count + 1));
        lamp.transform.position = position + Vector3.up * 2.5f;
        Light light = lamp.AddComponent<Light>();
        light.intensity = intensity;
        Lights.Add(light);
        _lastIntensity[light] = intensity;
        return light;
    }

    /// An enemy by its spawn name, "Name" or "Name#2" for the second of that name.
    public EnemyParent Enemy(string name)
    {
        // For "Gusher#2", hash is 6, so index becomes 1 and name becomes "Gusher". Plain "Gusher"
        // keeps index 0. The hash > 0 test means a '#' in the first position stays part of the
        // name.
        int index = 0;
        int hash = name.LastIndexOf('#');
        if (hash > 0)
        {
            index = int.Parse(name.Substring(hash + 1), CultureInfo.InvariantCulture) - 1;
            name = name.Substring(0, hash);
        }
        // Throws when the name was never spawned or when fewer enemies of that name exist than the
        // index asks for.
        if (!Enemies.TryGetValue(name, out List<EnemyParent> list) || index >= list.Count)
            throw new ArgumentException("No spawned enemy " + name);
        return list[index];
    }

    /// Sets the state of the enemy's own type (its currentState field) by name.
    public void SetState(string enemy, string state)
    {
        // Looks through every component, inactive ones included. The first one that has an enum
        // field currentState, with a member named exactly as given, takes the value;
        // Enum.IsDefined matches names case-sensitively.
        foreach (Component component in Enemy(enemy).GetComponentsInChildren<Component>(true))
        {
            // Enemy is skipped here so that its shared state is used only when no type-specific
            // state field accepts the name.
            if (component is Enemy) continue;
            FieldInfo field = component.GetType().GetField("currentState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null || !field.FieldType.IsEnum || !Enum.IsDefined(field.FieldType, state)) continue;
            field.SetValue(component, Enum.Parse(field.FieldType, state));
            Console.WriteLine($"[Host] {Elapsed:0.00}s {enemy} state -> {state}");
            return;
        }
        // A type without a state of its own (Headman) follows the Enemy's state.
        Enemy body = Enemy(enemy).GetComponentInChildren<Enemy>(true);
        // Enum.TryParse is case-sensitive here, so "attack" does not match a member named
        // "Attack".
        if (body != null && Enum.TryParse(state, out EnemyState shared))
        {
            body.CurrentState = shared;
            Console.WriteLine($"[Host] {Elapsed:0.00}s {enemy} enemy state -> {state}");
            return;
        }
        throw new ArgumentException($"{enemy} has no state {state}");
    }

    /// Calls a method of one of the enemy's components by name; arguments are converted to the
    /// parameter types ("local" and "remote" name the players, "x,y,z" a vector).
    public object Call(string enemy, string method, params string[] args)
    {
        // The first method with a matching name and at least as many parameters as given arguments
        // is used, in component order and then GetMethods order. Overloads are told apart only by
        // that count.
        foreach (Component component in Enemy(enemy).GetComponentsInChildren<Component>(true))
        {
            foreach (MethodInfo info in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (info.Name != method || info.GetParameters().Length < args.Length) continue;
                ParameterInfo[] parameters = info.GetParameters();
                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                    values[i] = i < args.Length ? Convert(args[i], parameters[i].ParameterType) : DefaultFor(parameters[i]);
                Console.WriteLine($"[Host] {Elapsed:0.00}s {enemy}.{component.GetType().Name}.{method}({string.Join(", ", args)})");
                return info.Invoke(component, values);
            }
        }
        throw new ArgumentException($"{enemy} has no method {method}");
    }

    public void Hurt(string enemy, int damage)
    {
        // Hits come from direction Vector3.forward.
        EnemyHealth health = Enemy(enemy).GetComponentInChildren<EnemyHealth>(true);
        Console.WriteLine($"[Host] {Elapsed:0.00}s hurt {enemy} by {damage}");
        health.Hurt(damage, Vector3.forward);
    }

    public void Kill(string enemy)
    {
        EnemyHealth health = Enemy(enemy).GetComponentInChildren<EnemyHealth>(true);
        Console.WriteLine($"[Host] {Elapsed:0.00}s kill {enemy}");
        // The hit is ten times the current health, with at least 10 damage: health 35 gives 350,
        // and health 0 gives 10, so the damage always exceeds what is left.
        health.Hurt(Mathf.Max(1, health.healthCurrent) * 10, Vector3.forward);
    }

    /// <summary>
    /// Turns an action's text into a parameter value. For PlayerAvatar, "local" gives LocalPlayer
    /// and any other text gives the first player that is not local; First throws if there is none.
    /// </summary>
    private object Convert(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(Vector3)) return ParseVector(text);
        if (type == typeof(PlayerAvatar)) return text == "local" ? LocalPlayer : Players.First(p => p != LocalPlayer);
        if (type.IsEnum) return Enum.Parse(type, text);
        throw new ArgumentException("Can't pass " + text + " as " + type.Name);
    }

    /// <summary>
    /// Uses the parameter's declared default if it has one. Otherwise a PhotonMessageInfo is sent
    /// from the local player, value types get a zeroed instance, and reference types get null.
    /// </summary>
    private static object DefaultFor(ParameterInfo parameter)
    {
        if (parameter.HasDefaultValue) return parameter.DefaultValue;
        if (parameter.ParameterType == typeof(PhotonMessageInfo)) return new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
        return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
    }

    /// "x,z" stands on the floor; "x,y,z" is a full point.
    public static Vector3 ParseVector(string text)
    {
        // "3,4" becomes (3, 0, 4) on the floor, and "1,2,3" becomes (1, 2, 3). Each number is
        // parsed with the invariant culture, so the decimal separator is always '.'.
        float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return v.Length == 2 ? new Vector3(v[0], 0f, v[1]) : new Vector3(v[0], v[1], v[2]);
    }

    /// <summary>
    /// The seconds are compared with Elapsed, so times count from the level's start rather than
    /// from the moment At is called.
    /// </summary>
    public void At(float seconds, string what, Action act) => _timeline.Add((seconds, what, act));

    /// Runs the frames for that long, doing the timeline's actions at their times and printing
    /// each new HUD text.
    public void Run(float seconds)
    {
        // The end is computed from the current Elapsed, so successive Run calls continue one after
        // another.
        float end = Elapsed + seconds;
        // The 0.0001 s margin stops rounding in the summed frame times from adding an extra frame
        // at the end.
        while (Elapsed < end - 0.0001f)
        {
            // The due entries are copied before the loop because it removes them from _timeline.
            // An action added while it runs, such as a jump's landing, waits for a later pass. Due
            // actions run before Step, so that frame already sees their effect.
            foreach (var entry in _timeline.Where(e => e.At <= Elapsed + 0.0001f).ToList())
            {
                _timeline.Remove(entry);
                entry.Act();
            }
            EngineHost.Step();
            var labels = new HashSet<string>(GUI.FrameLabels);
            if (PrintLabels)
                foreach (string label in labels)
                    if (!_lastLabels.Contains(label))
                        Console.WriteLine($"[HUD] {Elapsed:0.00}s {label.Replace('\n', ' ')}");
            // Updated even when PrintLabels is off, so turning printing back on does not print
            // labels that were already showing.
            _lastLabels = labels;
            foreach (Light light in Lights)
            {
                // A destroyed lamp compares equal to null and is skipped. Mathf.Approximately
                // keeps tiny float differences from printing as changes.
                if (light == null || Mathf.Approximately(_lastIntensity[light], light.intensity)) continue;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Light] {0:0.00}s {1} intensity {2:0.###} -> {3:0.###}", Elapsed, light.name, _lastIntensity[light], light.intensity));
                _lastIntensity[light] = light.intensity;
            }
        }
    }

    public void PrintSummary()
    {
        Console.WriteLine("== Summary ==");
        foreach (var pair in Enemies)
            for (int i = 0; i < pair.Value.Count; i++)
            {
                EnemyParent parent = pair.Value[i];
                // A destroyed enemy compares equal to null and is reported as removed, keeping its
                // "#N" number.
                if (parent == null) { Console.WriteLine($"Enemy {pair.Key}#{i + 1}: removed"); continue; }
                EnemyHealth health = parent.GetComponentInChildren<EnemyHealth>(true);
                Enemy enemy = parent.GetComponentInChildren<Enemy>(true);
                // Shows "-" for health or AI state when the component is missing. Position comes
                // from the Enemy body when there is one, because that body can move away from its
                // parent.
                Console.WriteLine($"Enemy {pair.Key}#{i + 1} \"{parent.enemyName}\": health {(health != null ? health.healthCurrent + "/" + health.health : "-")}, state {StateOf(parent)}, AI state {(enemy != null ? enemy.CurrentState.ToString() : "-")}, position {Format(enemy != null ? enemy.transform.position : parent.transform.position)}");
            }
        foreach (PlayerAvatar player in Players)
            Console.WriteLine($"Player {player.name}: health {player.playerHealth.health}, position {Format(player.transform.position)}");
        foreach (Light light in Lights)
            Console.WriteLine(light == null ? "Light: removed" : string.Format(CultureInfo.InvariantCulture, "Light {0}: intensity {1:0.###}", light.name, light.intensity));
        foreach (PhysGrabObject valuable in Valuables)
            Console.WriteLine(valuable == null ? "Valuable: broken" : $"Valuable {valuable.name}: position {Format(valuable.transform.position)}, velocity {Format(valuable.rb.velocity)}");
        // Batteries are not tracked by Host, so they are found by searching the scene.
        foreach (ItemBattery battery in UnityEngine.Object.FindObjectsOfType<ItemBattery>())
            Console.WriteLine($"Battery at {Format(battery.transform.position)}: {battery.batteryLife:0.#}%");
    }

    /// <summary>
    /// Searches components in the same order as SetState. Unlike SetState, it reports the first
    /// currentState field of any type, enum or not, and returns "-" when no component has one.
    /// </summary>
    private static string StateOf(EnemyParent parent)
    {
        foreach (Component component in parent.GetComponentsInChildren<Component>(true))
        {
            if (component is Enemy) continue;
            FieldInfo field = component.GetType().GetField("currentState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field.GetValue(component)?.ToString();
        }
        return "-";
    }

    public static string Format(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
}
