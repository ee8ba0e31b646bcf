// Stand-in for the game's own classes: only the members the plug-in calls, each doing its part
// plainly and printing what the plug-in makes the game do as "[game] ..." lines. It is not the
// game; stages are flat ground, and the Void Fields are nine null wards on a ring.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using NullWard = EntityStates.Missions.Arena.NullWard;

namespace RoR2
{
    public sealed class MusicTrackDef : ScriptableObject
    {
    }

    public sealed class SceneDef : ScriptableObject
    {
        public string baseSceneName;
        public MusicTrackDef mainTrack;
    }

    public static class SceneCatalog
    {
        /// <summary>The loop of normal stages that the run goes through.</summary>
        internal static readonly string[] StageOrder = { "golemplains", "goolake", "frozenwall", "dampcavesimple", "skymeadow" };

        /// <summary>
        /// Only these seven scenes exist here, each with a single track, so FindSceneDef gives null
        /// for any other name.
        /// </summary>
        private static readonly Dictionary<string, SceneDef> scenes = new[] { "title", "arena" }.Concat(StageOrder)
            .ToDictionary(n => n, n => new SceneDef { name = n, baseSceneName = n, mainTrack = new MusicTrackDef { name = n + " theme" } });

        internal static SceneDef current = scenes["title"];

        public static SceneDef GetSceneDefForCurrentScene() => current;

        public static SceneDef FindSceneDef(string sceneName) => scenes.GetValueOrDefault(sceneName);
    }

    public sealed class MusicController : MonoBehaviour
    {
        public delegate void PickTrackDelegate(MusicController musicController, ref MusicTrackDef newTrack);

        public static event PickTrackDelegate pickTrackHook;

        private bool picked;
        private MusicTrackDef playing;

        private void Update()
        {
            // Only the scene's main track is offered to pickTrackHook, every frame; the game also
            // switches to boss tracks.
            MusicTrackDef track = SceneCatalog.GetSceneDefForCurrentScene()?.mainTrack;
            pickTrackHook?.Invoke(this, ref track);
            if (!picked || track != playing)
            {
                picked = true;
                playing = track;
                Console.WriteLine(track ? $"[music] {track.name}" : "[music] silence");
            }
        }
    }

    public sealed class Stage : MonoBehaviour
    {
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onStageStartGlobal;

        internal void Begin()
        {
            if (NetworkServer.active)
            {
                onServerStageBegin?.Invoke(this);
            }
            onStageStartGlobal?.Invoke(this);
        }
    }

    /// <summary>The run's random numbers; a seeded System.Random does the work here.</summary>
    public sealed class Xoroshiro128Plus
    {
        private readonly System.Random random;

        public Xoroshiro128Plus(ulong seed)
        {
            // System.Random seeded with the seed's low 32 bits does the work, so a seed gives
            // other numbers than the game's Xoroshiro128+ would.
            random = new System.Random((int)seed);
        }

        public float RangeFloat(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public sealed class Run : MonoBehaviour
    {
        public static Run instance;
        /// <summary>The stage that AdvanceStage asked for, loaded at the start of the next frame.</summary>
        internal static SceneDef pendingScene;

        public List<PickupIndex> availableTier1DropList = PickupCatalog.ItemsOf(ItemTier.Tier1);
        public List<PickupIndex> availableTier2DropList = PickupCatalog.ItemsOf(ItemTier.Tier2);
        public List<PickupIndex> availableTier3DropList = PickupCatalog.ItemsOf(ItemTier.Tier3);
        public List<PickupIndex> availableBossDropList = PickupCatalog.ItemsOf(ItemTier.Boss);
        public List<PickupIndex> availableLunarItemDropList = PickupCatalog.ItemsOf(ItemTier.Lunar);
        public List<PickupIndex> availableVoidTier1DropList = PickupCatalog.ItemsOf(ItemTier.VoidTier1);
        public List<PickupIndex> availableVoidTier2DropList = PickupCatalog.ItemsOf(ItemTier.VoidTier2);
        public List<PickupIndex> availableVoidTier3DropList = PickupCatalog.ItemsOf(ItemTier.VoidTier3);
        public Xoroshiro128Plus stageRng;
        public SceneDef nextStageScene;
        public int stageClearCount;
        public float difficultyCoefficient = 1f;

        private void Awake()
        {
            instance = this;
        }

        internal void OnStageStart()
        {
            // The stage seed is just stageClearCount + 1 (1 on the first stage), not drawn from
            // the run's seed as in the game.
            stageRng = new Xoroshiro128Plus((ulong)stageClearCount + 1);
            PickNextStageSceneFromCurrentSceneDestinations();
            stageClearCount++;
        }

        /// <summary>
        /// Cost scales linearly here, so 17 at coefficient 2 gives 34; the game scales by a power
        /// of the coefficient, so its costs differ once the coefficient passes 1.
        /// </summary>
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * difficultyCoefficient);

        public void PickNextStageSceneFromCurrentSceneDestinations()
        {
            // Stages follow the fixed loop instead of the game's random pick among destinations;
            // the index is read before the count goes up, so the first stage started names
            // golemplains next and the sixth wraps back to it.
            nextStageScene = SceneCatalog.FindSceneDef(SceneCatalog.StageOrder[stageClearCount % SceneCatalog.StageOrder.Length]);
        }

        public void AdvanceStage(SceneDef nextScene)
        {
            Console.WriteLine($"[game] advancing to {nextScene.baseSceneName}");
            pendingScene = nextScene;
        }
    }

    public enum TeamIndex
    {
        Player,
    }

    public sealed class TeamManager : MonoBehaviour
    {
        public static TeamManager instance;
        internal ulong experience;

        private void Awake()
        {
            instance = this;
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong amount)
        {
            experience += amount;
            Console.WriteLine($"[game] team {teamIndex} gains {amount} experience");
        }
    }

    public sealed class NetworkUser : MonoBehaviour
    {
        public string userName;
        public bool isLocalPlayer;
    }

    public sealed class LocalUser
    {
        internal CharacterMaster master;

        public MPEventSystem eventSystem { get; } = new();

        public CharacterBody cachedBody => master.GetBody();
    }

    public static class LocalUserManager
    {
        internal static LocalUser first;

        public static LocalUser GetFirstLocalUser() => first;
    }

    public sealed class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new();

        public CharacterMaster master;
        public NetworkUser networkUser;
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public uint money;
        public Inventory inventory;
        public PlayerCharacterMasterController playerCharacterMasterController;
        private CharacterBody body;

        public CharacterBody GetBody() => body ? body : null;

        public void GiveMoney(uint amount)
        {
            money += amount;
            Console.WriteLine($"[game] {name} receives ${amount}");
        }

        internal void SpawnBody(Vector3 position)
        {
            GameObject go = new(name + "Body");
            go.transform.position = position;
            body = go.AddComponent<CharacterBody>();
            body.master = this;
            body.inventory = inventory;
            body.healthComponent = go.AddComponent<HealthComponent>();
            go.AddComponent<Interactor>();
        }
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        public Inventory inventory;
        public HealthComponent healthComponent;

        public Vector3 footPosition => transform.position;

        public string GetDisplayName() => master.name;
    }

    public enum DamageType
    {
        Generic,
        VoidDeath,
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public float shield;
        public float barrier;

        /// <summary>
        /// Every body's full health is a fixed 100 here; in the game it comes from the body's
        /// stats.
        /// </summary>
        public float fullHealth => 100f;
        public bool alive => health > 0f;
        public float Networkhealth { get => health; set => health = value; }
        public float Networkshield { get => shield; set => shield = value; }
        public float Networkbarrier { get => barrier; set => barrier = value; }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
        {
            if (!alive)
            {
                return;
            }
            // Death here is only health set to 0 and a printed line; none of the game's death
            // handling runs.
            health = 0f;
            string by = killerOverride ? $", by {killerOverride.name}" : "";
            Console.WriteLine($"[game] {GetComponent<CharacterBody>().GetDisplayName()} dies (damage type {damageType}{by})");
        }
    }

    public enum EquipmentIndex
    {
        None = -1,
    }

    public static class EquipmentCatalog
    {
        private static readonly string[] names = { "QuestVolatileBattery" };

        public static EquipmentIndex FindEquipmentIndex(string equipmentName) =>
            (EquipmentIndex)Array.IndexOf(names, equipmentName);

        internal static string GetName(EquipmentIndex index) => index == EquipmentIndex.None ? "None" : names[(int)index];
    }

    public sealed class Inventory : MonoBehaviour
    {
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
        private NetworkedBodyAttachment attachment;

        /// <summary>The Fuel Array comes with a body attachment whose state machine watches the body.</summary>
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            currentEquipmentIndex = newEquipmentIndex;
            Console.WriteLine($"[game] {name}'s equipment: {EquipmentCatalog.GetName(newEquipmentIndex)}");
            if (attachment)
            {
                Destroy(attachment.gameObject);
            }
            CharacterBody body = GetComponent<CharacterMaster>().GetBody();
            if (body && EquipmentCatalog.GetName(newEquipmentIndex) == "QuestVolatileBattery")
            {
                attachment = new GameObject("QuestVolatileBatteryAttachment").AddComponent<NetworkedBodyAttachment>();
                attachment.attachedBody = body;
                attachment.gameObject.AddComponent<EntityStateMachine>().SetNextState(new EntityStates.QuestVolatileBattery.Monitor());
            }
        }
    }

    public sealed class NetworkedBodyAttachment : MonoBehaviour
    {
        public CharacterBody attachedBody;
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;

        /// <summary>
        /// The switch happens at once inside the call, OnExit then OnEnter; the game's machine
        /// stores the next state and switches on its next update.
        /// </summary>
        public void SetNextState(EntityState newNextState)
        {
            state?.OnExit();
            state = newNextState;
            state.outer = this;
            state.OnEnter();
        }

        private void Update()
        {
            state?.Update();
        }
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available,
    }

    public sealed class Interactor : MonoBehaviour
    {
        /// <summary>As the game does: only an available interactable is used.</summary>
        internal void AttemptInteraction(PurchaseInteraction target)
        {
            string who = GetComponent<CharacterBody>().GetDisplayName();
            if (target.GetInteractability(this) != Interactability.Available)
            {
                Console.WriteLine($"[game] {who} can't use {target.name} now");
                return;
            }
            Console.WriteLine($"[game] {who} uses {target.name}");
            target.OnInteractionBegin(this);
        }
    }

    public enum CostTypeIndex
    {
        None,
        Money,
    }

    public sealed class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;

        public int Networkcost { get => cost; set => cost = value; }

        public void SetAvailable(bool newAvailable)
        {
            available = newAvailable;
        }

        /// <summary>
        /// Cost plays no part here; the game also reports whether the activator can pay.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Interactability GetInteractability(Interactor activator) =>
            available ? Interactability.Available : Interactability.ConditionsNotMet;

        /// <summary>Takes the cost, then a chance shrine rolls and a ready null ward starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor activator)
        {
            CharacterMaster master = activator.GetComponent<CharacterBody>().master;
            if (costType == CostTypeIndex.Money)
            {
                if (master.money < cost)
                {
                    Console.WriteLine($"[game] {master.name} can't afford {name} (${cost})");
                    return;
                }
                master.money -= (uint)cost;
                Console.WriteLine($"[game] {master.name} pays ${cost}");
            }
            // The chance shrine only prints that it rolls: no item or gold comes of it and it
            // stays available, unlike the game's shrine.
            ShrineChanceBehavior shrine = GetComponent<ShrineChanceBehavior>();
            if (shrine)
            {
                Console.WriteLine($"[game] the chance shrine rolls for {master.name}");
            }
            EntityStateMachine ward = GetComponent<EntityStateMachine>();
            if (ward && ward.state is NullWard.WardOnAndReady)
            {
                ward.SetNextState(new NullWard.Active());
                Console.WriteLine($"[game] {name} is now Active");
            }
        }
    }

    public sealed class ShrineChanceBehavior : MonoBehaviour
    {
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public sealed class InteractableSpawnCard : SpawnCard
    {
    }

    public sealed class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Approximate,
        }

        public PlacementMode placementMode;
        public Vector3 position;
        public float minDistance;
        public float maxDistance;
    }

    public sealed class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public sealed class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>Puts the card's prefab on the ground at a random spot of the rule's ring.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            // Placement ignores the game's node graph: a random angle from 0 to 360° and a
            // distance between minDistance and maxDistance from the rule's position, then a ray
            // from 15 above that spot going 40 down (so to 25 below it) must hit ground, else
            // null.
            DirectorPlacementRule rule = request.placementRule;
            Quaternion turn = Quaternion.Euler(0f, request.rng.RangeFloat(0f, 360f), 0f);
            Vector3 spot = rule.position + turn * Vector3.forward * request.rng.RangeFloat(rule.minDistance, rule.maxDistance);
            if (!Physics.Raycast(spot + Vector3.up * 15f, Vector3.down, out RaycastHit hit, 40f, LayerIndex.world.mask))
            {
                return null;
            }
            GameObject go = Instantiate(request.spawnCard.prefab, hit.point, turn);
            NetworkServer.Spawn(go);
            return go;
        }
    }

    public struct LayerIndex
    {
        public int mask;

        public static LayerIndex world => new() { mask = 1 };
    }

    public sealed class SphereZone : MonoBehaviour
    {
        public float radius;
    }

    public sealed class ArenaMissionController : MonoBehaviour
    {
        public static ArenaMissionController instance;

        public GameObject[] nullWards;
        public EntityStateMachine mainStateMachine;

        private void Awake()
        {
            instance = this;
        }
    }

    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        private static readonly List<string> log = new();

        public static event Action onChatChanged;

        public static IReadOnlyList<string> readOnlyLog => log;

        /// <summary>
        /// The line only goes into this game's own log; in the game the server sends it to every
        /// client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            AddMessage(message.ConstructChatString());
        }

        /// <summary>A line arrives in this game's chat.</summary>
        public static void AddMessage(string message)
        {
            log.Add(message);
            Console.WriteLine($"[chat] {message}");
            onChatChanged?.Invoke();
        }

        public sealed class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;

            public override string ConstructChatString() => baseToken;
        }

        public sealed class UserChatMessage : ChatMessageBase
        {
            public GameObject sender;
            public string text;

            public override string ConstructChatString() => $"{sender.GetComponent<NetworkUser>().userName}: {text}";
        }
    }

    public static class Util
    {
        /// <summary>
        /// Only prints and gives 1; no sound plays, where the game posts the event to its audio
        /// engine and gives the playing ID.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            Console.WriteLine($"[game] sound {soundString} on {gameObject.name}");
            return 1;
        }
    }

    public static class PauseManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OpenPauseMenu()
        {
            Console.WriteLine("[game] pause menu opened");
        }
    }

    public enum ItemTier
    {
        Tier1, Tier2, Tier3, Boss, Lunar, VoidTier1, VoidTier2, VoidTier3,
    }

    public readonly struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public override string ToString() => PickupCatalog.names[value];
    }

    /// <summary>Each tier has its droplet ("ItemTier.Tier1") and four items ("Tier1Item0" ...).</summary>
    public static class PickupCatalog
    {
        internal static readonly List<string> names = Enum.GetNames<ItemTier>()
            .SelectMany(t => new[] { "ItemTier." + t }.Concat(Enumerable.Range(0, 4).Select(i => $"{t}Item{i}"))).ToList();

        public static PickupIndex FindPickupIndex(ItemTier tier) => new(names.IndexOf("ItemTier." + tier));

        internal static List<PickupIndex> ItemsOf(ItemTier tier) =>
            Enumerable.Range(0, 4).Select(i => new PickupIndex(names.IndexOf($"{tier}Item{i}"))).ToList();
    }

    public static class PickupPickerController
    {
        public struct Option
        {
            public PickupIndex pickupIndex;
        }

        public static Option[] GenerateOptionsFromArray(PickupIndex[] drops) =>
            drops.Select(d => new Option { pickupIndex = d }).ToArray();
    }

    public static class GenericPickupController
    {
        public struct CreatePickupInfo
        {
            public PickupPickerController.Option[] pickerOptions;
            public GameObject prefabOverride;
            public Vector3 position;
            public Quaternion rotation;
            public PickupIndex pickupIndex;
        }
    }

    public static class PickupDropletController
    {
        /// <summary>
        /// Only prints the drop; no droplet spawns and the velocity is ignored, where the game
        /// launches a droplet that lands as a pickup.
        /// </summary>
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            string options = string.Join(", ", pickupInfo.pickerOptions.Select(o => o.pickupIndex));
            Console.WriteLine($"[game] pickup dropped at {position}: {pickupInfo.pickupIndex} as {pickupInfo.prefabOverride.name}, options {options}");
        }

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            Console.WriteLine($"[game] pickup dropped at {position}: {pickupIndex}");
        }
    }
}

namespace RoR2.UI
{
    public sealed class MPEventSystem
    {
    }

    public sealed class CursorOpener : MonoBehaviour
    {
    }

    /// <summary>A popup with a header, a text and buttons; it prints itself when it opens.</summary>
    public sealed class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;

            public TokenParamsPair(string token)
            {
                this.token = token;
            }
        }

        public GameObject rootObject;
        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;
        private readonly List<(string label, UnityAction action, bool close)> buttons = new();
        private bool shown;

        /// <summary>
        /// The owner is ignored and nothing is drawn; the box prints itself on its first Update.
        /// </summary>
        public static SimpleDialogBox Create(MPEventSystem owner = null)
        {
            GameObject root = new("SimpleDialogBox");
            SimpleDialogBox box = root.AddComponent<SimpleDialogBox>();
            box.rootObject = root;
            return box;
        }

        public void AddActionButton(UnityAction action, string displayToken, bool autoCloseDialog = true)
        {
            buttons.Add((displayToken, action, autoCloseDialog));
        }

        private void Update()
        {
            if (shown)
            {
                return;
            }
            shown = true;
            Console.WriteLine($"[dialog] {headerToken.token}");
            foreach (string line in descriptionToken.token.Split('\n'))
            {
                Console.WriteLine($"[dialog] {line}");
            }
            Console.WriteLine($"[dialog] buttons: {string.Join(" | ", buttons.Select(b => b.label))}");
        }

        internal void Click(string label)
        {
            (string label, UnityAction action, bool close) button = buttons.FirstOrDefault(b => string.Equals(b.label, label, StringComparison.OrdinalIgnoreCase));
            if (button.action == null)
            {
                throw new ArgumentException($"the dialog has no button '{label}'");
            }
            button.action();
            if (button.close)
            {
                Destroy(rootObject);
            }
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        protected float age;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void Update()
        {
            age += Time.deltaTime;
        }
    }
}

namespace EntityStates.QuestVolatileBattery
{
    /// <summary>Watches the body and starts the countdown once its health falls below half.</summary>
    public class Monitor : EntityState
    {
        public override void Update()
        {
            base.Update();
            HealthComponent health = outer.GetComponent<NetworkedBodyAttachment>().attachedBody?.healthComponent;
            if (health && health.alive && health.health < health.fullHealth * 0.5f)
            {
                outer.SetNextState(new CountDown());
            }
        }
    }

    public class CountDown : EntityState
    {
        public static float duration = 3f;
        private bool detonated;

        public override void Update()
        {
            base.Update();
            CharacterBody body = outer.GetComponent<NetworkedBodyAttachment>().attachedBody;
            if (detonated || age < duration || !body)
            {
                return;
            }
            detonated = true;
            Console.WriteLine($"[game] the Fuel Array explodes on {body.GetDisplayName()}");
            body.healthComponent.Suicide(outer.gameObject, outer.gameObject, DamageType.Generic);
        }
    }
}

namespace EntityStates.Missions.Arena
{
    /// <summary>The arena's mission state once every cell is charged: the exit portal opens.</summary>
    public class MissionCompleted : EntityState
    {
        public override void OnEnter()
        {
            Console.WriteLine("[game] the Void Fields are complete");
            GameObject portal = new("PortalArena");
            portal.transform.position = outer.transform.position;
            NetworkServer.Spawn(portal);
        }
    }
}

namespace EntityStates.Missions.Arena.NullWard
{
    /// <summary>A null ward's state; only a ready ward can be used.</summary>
    public abstract class NullWardState : EntityState
    {
        public override void OnEnter()
        {
            outer.GetComponent<PurchaseInteraction>()?.SetAvailable(this is WardOnAndReady);
        }
    }

    public class Off : NullWardState
    {
    }

    public class WardOnAndReady : NullWardState
    {
    }

    public class Active : NullWardState
    {
    }

    public class Complete : NullWardState
    {
    }
}
