// The start program of the stand-in: loads a plug-in DLL as BepInEx does, then plays the host's
// part from commands on standard input, one a line, running a frame of 0.05 s after each. It is
// a stand-in for the game's own host; see README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using NullWard = EntityStates.Missions.Arena.NullWard;
using Object = UnityEngine.Object;

namespace GameHost;

internal static class Program
{
    private const float WardRingRadius = 60f;
    private static readonly Dictionary<string, GameObject> prefabs = new();

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: GameHost path/to/Plugin.dll < commands");
            return 2;
        }

        RegisterPrefabs();
        new GameObject("MusicController") { persistent = true }.AddComponent<MusicController>();

        Assembly plugin = Assembly.LoadFrom(Path.GetFullPath(args[0]));
        Type pluginType = plugin.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        new GameObject("BepInEx_Manager") { persistent = true }.AddComponent(pluginType);
        Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            Console.WriteLine($"> {line}");
            int frames = 1;
            try
            {
                frames = Command(line);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error: {ex.Message}");
            }
            for (int i = 0; i < frames; i++)
            {
                Frame();
            }
        }
        return 0;
    }

    private static void RegisterPrefabs()
    {
        GameObject shrine = new("ShrineChance", false);
        PurchaseInteraction pi = shrine.AddComponent<PurchaseInteraction>();
        pi.displayNameToken = "Shrine of Chance";
        pi.contextToken = "Try your luck";
        pi.costType = CostTypeIndex.Money;
        // The shrine costs a fixed 17 here; the game scales a chance shrine's cost with difficulty
        // when it is placed.
        pi.cost = 17;
        shrine.AddComponent<ShrineChanceBehavior>();
        shrine.AddComponent<Renderer>();
        prefabs[shrine.name] = shrine;
        Addressables.assets["RoR2/Base/ShrineChance/iscShrineChance.asset"] = new InteractableSpawnCard { name = "iscShrineChance", prefab = shrine };

        GameObject option = new("OptionPickup", false);
        prefabs[option.name] = option;
        Addressables.assets["RoR2/DLC1/OptionPickup/OptionPickup.prefab"] = option;
    }

    /// <summary>One frame: a stage asked for loads, Escape pauses, then Update and coroutines run.</summary>
    private static void Frame()
    {
        // Every frame here lasts exactly Time.FrameLength, whereas Unity's frame times vary.
        Time.Advance();
        if (Run.pendingScene)
        {
            SceneDef scene = Run.pendingScene;
            Run.pendingScene = null;
            LoadStage(scene);
        }
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            PauseManager.OpenPauseMenu();
        }
        foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
        {
            if (behaviour)
            {
                behaviour.Call("Update");
            }
        }
        foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
        {
            if (behaviour)
            {
                behaviour.StepCoroutines();
            }
        }
        Input.down.Clear();
    }

    /// <summary>Runs one command and says how many frames follow it.</summary>
    private static int Command(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Rest(int from) => line.Split(' ', from + 1, StringSplitOptions.RemoveEmptyEntries)[from];
        float Number(int at) => float.Parse(words[at], CultureInfo.InvariantCulture);
        Vector3 Position(int at) => new(Number(at), Number(at + 1), Number(at + 2));

        switch (words[0])
        {
            case "join":
                Join(words[1], words.Length > 2 && words[2] == "remote");
                break;
            case "gold":
                Player(words[1]).money = uint.Parse(words[2], CultureInfo.InvariantCulture);
                break;
            case "client":
                NetworkServer.active = false;
                Console.WriteLine("[game] this game is now a client");
                break;
            case "stage":
                if (!Run.instance)
                {
                    GameObject run = new("Run") { persistent = true };
                    run.AddComponent<Run>();
                    run.AddComponent<TeamManager>();
                }
                LoadStage(SceneCatalog.FindSceneDef(words[1]) ?? throw new ArgumentException($"unknown scene '{words[1]}'"));
                break;
            case "wait":
                // With frames of a fixed length, "wait 1" runs Math.Round(1 / 0.05) = 20 frames.
                return (int)Math.Round(Number(1) / Time.FrameLength);
            case "use":
                Body(words[1]).GetComponent<Interactor>().AttemptInteraction(Object.FindObjectsOfType<PurchaseInteraction>()
                    .FirstOrDefault(p => p.name.StartsWith(words[2], StringComparison.Ordinal))
                    ?? throw new ArgumentException($"nothing named {words[2]}"));
                break;
            case "say":
                Chat.SendBroadcastChat(new Chat.UserChatMessage { sender = User(words[1]).gameObject, text = Rest(2) });
                break;
            case "broadcast":
                Chat.AddMessage(Rest(1));
                break;
            case "key":
                Input.down.Add(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "click":
                (Object.FindObjectsOfType<SimpleDialogBox>().FirstOrDefault() ?? throw new InvalidOperationException("no dialog is open")).Click(Rest(1));
                break;
            case "move":
                Body(words[1]).transform.position = Position(2);
                break;
            case "ward":
                GameObject ward = ArenaMissionController.instance ? ArenaMissionController.instance.nullWards[int.Parse(words[1], CultureInfo.InvariantCulture)] : null;
                Type state = typeof(NullWard.Off).Assembly.GetType($"{typeof(NullWard.Off).Namespace}.{words[2]}");
                if (!ward || state == null)
                {
                    throw new ArgumentException("no such ward or state");
                }
                ward.GetComponent<EntityStateMachine>().SetNextState((EntityState)Activator.CreateInstance(state));
                Console.WriteLine($"[game] {ward.name} is now {state.Name}");
                break;
            case "spawn":
                NetworkServer.Spawn(Object.Instantiate(prefabs.GetValueOrDefault(words[1]) ?? throw new ArgumentException($"no prefab {words[1]}"), Position(2), Quaternion.identity));
                break;
            case "status":
                Status();
                break;
            default:
                throw new ArgumentException($"unknown command '{words[0]}'");
        }
        return 1;
    }

    private static void Join(string name, bool remote)
    {
        if (PlayerCharacterMasterController.instances.Any(p => p.networkUser.userName == name))
        {
            throw new ArgumentException($"{name} has already joined");
        }
        NetworkUser user = new GameObject(name + "User") { persistent = true }.AddComponent<NetworkUser>();
        user.userName = name;
        user.isLocalPlayer = !remote && LocalUserManager.first == null;

        GameObject masterObject = new(name) { persistent = true };
        CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
        master.inventory = masterObject.AddComponent<Inventory>();
        PlayerCharacterMasterController controller = masterObject.AddComponent<PlayerCharacterMasterController>();
        controller.master = master;
        controller.networkUser = user;
        master.playerCharacterMasterController = controller;
        PlayerCharacterMasterController.instances.Add(controller);
        if (user.isLocalPlayer)
        {
            LocalUserManager.first = new LocalUser { master = master };
        }
        master.SpawnBody(Vector3.zero);
        Console.WriteLine($"[game] {name} joins{(user.isLocalPlayer ? " at this keyboard" : "")}");
    }

    private static PlayerCharacterMasterController Controller(string name) =>
        PlayerCharacterMasterController.instances.FirstOrDefault(p => p.networkUser.userName == name)
        ?? throw new ArgumentException($"no player named {name}");

    private static CharacterMaster Player(string name) => Controller(name).master;

    private static NetworkUser User(string name) => Controller(name).networkUser;

    private static CharacterBody Body(string name) =>
        Player(name).GetBody() ?? throw new ArgumentException($"{name} has no body");

    /// <summary>Scene objects go, the players get fresh bodies, and the stage's events fire.</summary>
    private static void LoadStage(SceneDef scene)
    {
        foreach (GameObject go in GameObject.live.Where(g => !g.persistent).ToArray())
        {
            Object.Destroy(go);
        }
        SceneCatalog.current = scene;
        Console.WriteLine($"[game] stage {scene.baseSceneName}");
        Run.instance.OnStageStart();
        new GameObject("Director").AddComponent<DirectorCore>();
        // Bodies always appear at the origin on every stage; the game puts players at the stage's
        // spawn points.
        foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
        {
            p.master.SpawnBody(Vector3.zero);
        }
        if (scene.baseSceneName == "arena")
        {
            BuildArena();
        }
        new GameObject("Stage").AddComponent<Stage>().Begin();
    }

    /// <summary>Nine null wards on a ring around the origin, the first one ready.</summary>
    private static void BuildArena()
    {
        // Unlike the game's Void Fields map, the nine wards stand on flat ground on a ring of
        // radius 60, ward i turned i × 40° about the vertical: ward 0 at (0, 0, 60), ward 3 at
        // 120°, and only ward 0 starts ready.
        GameObject missionObject = new("ArenaMissionController");
        ArenaMissionController mission = missionObject.AddComponent<ArenaMissionController>();
        mission.mainStateMachine = missionObject.AddComponent<EntityStateMachine>();
        mission.nullWards = new GameObject[9];
        for (int i = 0; i < mission.nullWards.Length; i++)
        {
            GameObject ward = new(i == 0 ? "NullSafeWard" : $"NullSafeWard ({i})");
            ward.transform.position = Quaternion.Euler(0f, i * 40f, 0f) * Vector3.forward * WardRingRadius;
            ward.AddComponent<SphereZone>().radius = 15f;
            PurchaseInteraction pi = ward.AddComponent<PurchaseInteraction>();
            pi.displayNameToken = "Cell Vent";
            pi.contextToken = "Activate the cell vent";
            ward.AddComponent<EntityStateMachine>().SetNextState(i == 0 ? new NullWard.WardOnAndReady() : new NullWard.Off());
            mission.nullWards[i] = ward;
        }
    }

    private static void Status()
    {
        Console.WriteLine($"[status] scene {SceneCatalog.current.baseSceneName}");
        foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
        {
            CharacterBody body = p.master.GetBody();
            string state = body ? $"{(body.healthComponent.alive ? "alive" : "dead")}, health {body.healthComponent.health:0}, at {body.transform.position}" : "no body";
            Console.WriteLine($"[status] player {p.networkUser.userName}: {state}, ${p.master.money}, equipment {EquipmentCatalog.GetName(p.master.inventory.currentEquipmentIndex)}");
        }
        Console.WriteLine($"[status] team experience {(TeamManager.instance ? TeamManager.instance.experience : 0)}");
        Interactor local = LocalUserManager.first?.cachedBody?.GetComponent<Interactor>();
        foreach (PurchaseInteraction pi in Object.FindObjectsOfType<PurchaseInteraction>())
        {
            Renderer renderer = pi.GetComponent<Renderer>();
            EntityStateMachine machine = pi.GetComponent<EntityStateMachine>();
            string extra = (renderer ? $", colour {renderer.material.color}" : "") + (machine ? $", state {machine.state?.GetType().Name}" : "");
            Console.WriteLine($"[status] {pi.name}: \"{pi.displayNameToken}\" ({pi.contextToken}), cost {pi.cost}, available {pi.available}, prompt {pi.GetInteractability(local)}{extra}");
        }
    }
}
