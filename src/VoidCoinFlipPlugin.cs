/*
 * Turns the Void Fields stage into an optional coin-flip wager, run by the host, with a local
 * relabelling pass on clients. On the host, OnServerStageBegin resets all per-stage fields and
 * starts SpawnShrineWhenReady, which places a chance shrine just outside a ready ward, strips its
 * gamble behaviour and starts a watcher that removes the shrine if a ward goes Active first.
 * OnShrineActivated starts CoinFlipFlow, which polls pendingCall each frame until the popup
 * buttons, the host's keys or OnChatMessage set it, the caller walks away, or the timeout runs
 * out. A win drops rewards and gold and then offers a portal or an exit. A loss either skips the
 * stage or runs the Fuel Array death on every living player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace VoidCoinFlip
{
    [BepInPlugin(GUID, PluginName, Version)]
    public class VoidCoinFlipPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "com.welvoDor.VoidCoinFlip";
        public const string PluginName = "VoidCoinFlip";
        public const string Version = "1.0.1";

        /// <summary>
        /// Static so that static helpers such as DropListFor and the option-pickup loader can log.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static handle to the live plugin, set in Awake and cleared in OnDestroy only while it
        /// still points at this object.
        /// </summary>
        internal static VoidCoinFlipPlugin Instance;
        /// <summary>
        /// One unseeded generator, shared by the coin flip and by the shuffling of reward options.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        // ---------- config ----------
        public enum LossOutcome { Die, SkipVoidFields }

        private ConfigEntry<LossOutcome> lossOutcome;
        private ConfigEntry<float> callTimeout;
        private ConfigEntry<string> winRewards;
        private ConfigEntry<int> optionsPerPick;
        private ConfigEntry<bool> goldBonus;
        private ConfigEntry<int> goldChestsWorth;
        /// <summary>
        /// Read only in Update, and only while the local player is the pending caller.
        /// </summary>
        private ConfigEntry<KeyCode> headsKey, tailsKey;

        private ConfigEntry<KeyCode> voiceTestKey;

        /// <summary>
        /// Gates every test hotkey in Update; the force and jump keys also need the host.
        /// </summary>
        private ConfigEntry<bool> debugKeys;
        private ConfigEntry<KeyCode> forceWinKey, forceLossKey, jumpToVoidKey;
        private ConfigEntry<KeyCode> chimeTestKey;
        /// <summary>
        /// Kept as an entry rather than a copied value, so it is read again at each flip and each
        /// chat change.
        /// </summary>
        private ConfigEntry<bool> winChimeEnabled;

        // ---------- state ----------
        internal enum Call { None, Heads, Tails }
        private enum Rig { None, Win, Loss }          // debug: force the next flip

        /// <summary>
        /// Used by the next flip that receives a call, then reset to None. OnServerStageBegin does
        /// not clear it, so an armed rig carries across stages.
        /// </summary>
        private Rig rigNextFlip = Rig.None;

        /// <summary>
        /// True only while CoinFlipFlow is waiting for a call. It gates chat calls, the key
        /// fallback and Escape, and it blocks a second activation.
        /// </summary>
        private bool awaitingCall;
        private bool walkedAway;
        /// <summary>
        /// Written by chat, keys and popup buttons, and read by the wait loop in CoinFlipFlow.
        /// Whichever call lands first ends the wait that frame.
        /// </summary>
        private Call pendingCall;
        /// <summary>
        /// Only this user's chat messages count as a call.
        /// </summary>
        private NetworkUser caller;
        /// <summary>
        /// The spawned wager shrine. IsWagerShrine compares against it, and it stays null on stages
        /// where none was placed.
        /// </summary>
        private PurchaseInteraction shrine;
        private SimpleDialogBox dialog;
        private Coroutine flow;
        private Coroutine shrineSpawn;
        /// <summary>
        /// Set once a call is locked in. After that, activations are ignored and
        /// WithdrawShrineIfVentStarted stops watching.
        /// </summary>
        private bool wagerUsed;
        /// <summary>
        /// Set after a win whose completion step failed, so that the next activation leaves the
        /// stage instead of flipping.
        /// </summary>
        private bool exitMode;

        /// <summary>
        /// Addressables key of the chance shrine spawn card, loaded synchronously each time a spawn
        /// is tried.
        /// </summary>
        private const string ShrineCardKey = "RoR2/Base/ShrineChance/iscShrineChance.asset";
        /// <summary>
        /// Compared against the current scene's baseSceneName to decide whether this stage is the
        /// wager stage.
        /// </summary>
        private const string VoidFieldsScene = "arena";

        /// <summary>
        /// Pacing between the chat messages and the drops in the win sequence.
        /// </summary>
        private const float PauseAfterWinMessage = 1.5f;
        private const float PauseAfterRewardMessage = 1f;
        private const float PauseBetweenItems = 0.35f;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        void Awake()
        {
            Log = Logger;
            Instance = this;

            // Bind creates the entry with this default when the config file lacks it, and
            // otherwise returns the stored value.
            lossOutcome = Config.Bind("General", "LossOutcome", LossOutcome.Die,
                "What happens on a wrong call. Die: everyone's Fuel Array detonates. " +
                "SkipVoidFields: you're sent to the next stage with no rewards.");
            callTimeout = Config.Bind("General", "CallTimeoutSeconds", 60f,
                "If no call is made this long after the shrine is used, the wager is " +
                "cancelled and the shrine can be used again.");
            winRewards = Config.Bind("Rewards", "WinRewards",
                "Tier1,Tier1,Tier1,Tier1,Tier2,Tier2,Tier2,Tier2,Tier3",
                "Reward pickups each player gets for a correct call, one per cell (vanilla: 4 white, 4 green, 1 red). " +
                "Options: Tier1, Tier2, Tier3, Boss, Lunar, Void. Leave empty for no items.");
            optionsPerPick = Config.Bind("Rewards", "OptionsPerPick", 3,
                "How many items to choose between in each reward pickup.");
            goldBonus = Config.Bind("Rewards", "GoldBonus", true,
                "Also give every player a lump sum of gold on a correct call.");
            goldChestsWorth = Config.Bind("Rewards", "GoldChestsWorth", 5,
                "Size of the gold bonus, measured in small chests at the current difficulty.");

            // These audio settings are copied into static fields once here, so changing them in
            // the config file while the game runs has no effect until restart.
            WagerShrineVisuals.VoiceEnabled = Config.Bind("Audio", "ShrineVoice", true,
                "Let the shrine speak when you're near it. Needs your own shrine_voice*.wav files next to the mod's .dll.").Value;
            WagerShrineVisuals.VoiceVolume = Config.Bind("Audio", "VoiceVolume", 1.5f,
                "Volume of the shrine's voice. 1 is the clip as recorded; above 1 boosts it (past ~2 may distort).").Value;
            WagerShrineVisuals.VoiceInterval = Config.Bind("Audio", "SecondsBetweenLines", 20f,
                "Pause between the shrine's lines while you're near it.").Value;
            WagerShrineVisuals.VoiceRange = Config.Bind("Audio", "HearingRange", 18f,
                "How close (in meters) you need to be to hear the shrine.").Value;
            winChimeEnabled = Config.Bind("Audio", "WinChime", true,
                "Play the Void Fields cell-complete sound when the coin flip is won.");

            // Copied once at startup like the audio values above.
            MusicSilencer.Enabled = Config.Bind("Audio", "QuietVoidFields", true,
                "No music in the Void Fields until someone activates a cell vent, " +
                "and none after a winning flip, so the shrine can be heard.").Value;

            headsKey = Config.Bind("Controls", "HeadsKey", KeyCode.H,
                "Key for the host to call heads (in case the popup doesn't take mouse input).");
            tailsKey = Config.Bind("Controls", "TailsKey", KeyCode.T,
                "Key for the host to call tails.");

            debugKeys = Config.Bind("Debug", "EnableDebugKeys", false,
                "Turn on the testing hotkeys below (host only). Leave off for normal play.");
            jumpToVoidKey = Config.Bind("Debug", "JumpToVoidFieldsKey", KeyCode.F7,
                "Load the Void Fields right now during a run. Press again inside it for a fresh one.");
            forceWinKey = Config.Bind("Debug", "ForceWinKey", KeyCode.F10,
                "Make the next coin flip a guaranteed win. Press again to cancel.");
            forceLossKey = Config.Bind("Debug", "ForceLossKey", KeyCode.F11,
                "Make the next coin flip a guaranteed loss. Press again to cancel.");

            voiceTestKey = Config.Bind("Debug", "VoiceTestKey", KeyCode.F9,
                "Play a random shrine voice line right away (works at the main menu).");

            chimeTestKey = Config.Bind("Debug", "WinChimeTestKey", KeyCode.F8,
                "Play the win chime right away (works at the main menu).");

            // Paired with Uninstall in OnDestroy.
            MusicSilencer.Install();
            RoR2.Chat.onChatChanged += OnChatChangedForChime;
            // Voice clips are looked up in the folder holding this plugin's dll.
            ShrineVoice.LoadFrom(Path.GetDirectoryName(Info.Location));

            // OnServerStageBegin drives the host logic. OnStageStartGlobal returns early on the
            // host and only relabels the shrine on clients.
            Stage.onServerStageBegin += OnServerStageBegin;
            Stage.onStageStartGlobal += OnStageStartGlobal;

            var harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(ChatCallPatch));
            harmony.PatchAll(typeof(ShrineActivatePatch));
            harmony.PatchAll(typeof(HideVentPromptPatch));
            // Wrapped separately so that a failure to patch Escape leaves the other patches in
            // place; the popup's Walk away button still works without it.
            try { harmony.PatchAll(typeof(EscapeClosesCoinPopupPatch)); }
            catch (Exception ex)
            {
                Log.LogWarning($"Couldn't hook Escape for the coin popup; use the Walk away button. {ex.Message}");
            }

            Log.LogInfo($"{PluginName} {Version} loaded.");
        }

        /// <summary>
        /// Removes the event handlers added in Awake so the events stop calling into a destroyed
        /// plugin.
        /// </summary>
        void OnDestroy()
        {
            MusicSilencer.Uninstall();
            RoR2.Chat.onChatChanged -= OnChatChangedForChime;
            Stage.onServerStageBegin -= OnServerStageBegin;
            Stage.onStageStartGlobal -= OnStageStartGlobal;
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------------
        // Client-side: recognize the wager shrine even without our behavior component
        // ------------------------------------------------------------------
        private bool InTriggerScene()
        {
            // When there is no scene def the null-conditional yields null, which never equals the
            // constant, so the check returns false.
            return SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName == VoidFieldsScene;
        }

        /// <summary>
        /// Handle to the client relabel coroutine, stopped and replaced at each stage start.
        /// </summary>
        private Coroutine clientDecorate;

        private void OnStageStartGlobal(Stage stage)
        {
            // Don't rename the first chance shrine the instant a stage loads — wait for it.
            if (clientDecorate != null) { StopCoroutine(clientDecorate); clientDecorate = null; }
            if (NetworkServer.active) return;   // host applies it server-side at spawn time
            // Clients outside the wager stage keep any previous relabel stopped and start nothing.
            if (!InTriggerScene()) return;
            clientDecorate = StartCoroutine(DecorateShrineAsClient());
        }

        private IEnumerator DecorateShrineAsClient()
        {
            // Polls once a second for up to 120 tries, about two minutes. It stops early if the
            // scene changes.
            for (float waited = 0f; waited < 120f; waited += 1f)
            {
                if (!InTriggerScene()) yield break;
                foreach (var pi in FindObjectsOfType<PurchaseInteraction>())
                {
                    // Skips destroyed objects, anything whose name doesn't start with
                    // ShrineChance, and objects that already carry WagerShrineVisuals.
                    if (!pi || !pi.gameObject.name.StartsWith("ShrineChance") || pi.GetComponent<WagerShrineVisuals>()) continue;
                    // No way to tell gamble shrines from the wager: we'll relabel the first one
                    // that appears.
                    pi.displayNameToken = "Shrine of the Void's Wager";
                    pi.contextToken = "Call the coin";
                    WagerShrineVisuals.Apply(pi.gameObject);
                    // Cleared so the next OnStageStartGlobal has nothing left to stop.
                    clientDecorate = null;
                    yield break;
                }
                yield return new WaitForSeconds(1f);
            }
            clientDecorate = null;
        }

        // ------------------------------------------------------------------
        // Server-side shrine swap
        // ------------------------------------------------------------------
        private void OnServerStageBegin(Stage stage)
        {
            // Every per-stage field is reset before the scene check, so leaving the wager stage
            // also drops a pending call, an open popup or exit mode.
            CloseDialog();
            awaitingCall = false;
            wagerUsed = false;
            exitMode = false;
            // Clearing this also ends any RelockVents loop still running from the previous stage.
            MusicSilencer.WagerWon = false;
            shrine = null;
            caller = null;
            if (flow != null) StopCoroutine(flow);
            if (shrineSpawn != null) StopCoroutine(shrineSpawn);

            if (!InTriggerScene()) return;
            Log.LogInfo("Entered the Void Fields, spawning the wager shrine.");
            // Handle kept so the next stage start can stop a spawn still in progress.
            shrineSpawn = StartCoroutine(SpawnShrineWhenReady());
        }

        private IEnumerator SpawnShrineWhenReady()
        {
            // Counts frame time, so the wait lasts up to 30 seconds for at least one living player
            // body. A further second then passes before placement.
            float timeout = 30f;
            while (timeout > 0f && !AllPlayerBodies().Any())
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(1f);

            // The first living body serves as the fallback anchor. If nobody is alive after the
            // wait, no shrine is placed this stage.
            var anchor = AllPlayerBodies().FirstOrDefault();
            if (!anchor) { Log.LogWarning("No players found; not spawning the shrine."); yield break; }

            // Wait for a cell vent to show up.
            GameObject firstVent = null;
            // The assignment inside the condition ends the loop as soon as a ready ward is found.
            // Otherwise it tries every 0.5 s, 20 times in all.
            for (float t = 0f; t < 10f && !(firstVent = FindReadyVent()); t += 0.5f)
                yield return new WaitForSeconds(0.5f);

            // Without a ward, the director places the shrine 6 to 20 m from the anchor player.
            var go = firstVent ? SpawnShrineInVent(firstVent) : SpawnShrineNear(anchor.footPosition, 6f, 20f);
            if (!firstVent) Log.LogWarning("Couldn't find the first cell vent; spawning the shrine near the players instead.");
            if (!go) { Log.LogError("Couldn't spawn the wager shrine."); yield break; }

            // Must be set before ConvertToWagerShrine, which returns early while shrine is null
            // and would leave the shrine costly and unlabelled.
            shrine = go.GetComponent<PurchaseInteraction>();
            ConvertToWagerShrine(go);
            Broadcast("<color=#c08cff>A <b>Shrine of the Void's Wager</b> has appeared by the first cell vent. Gamble on a coin flip, or activate the vent to face the trials. You can't do both.</color>");
            // Started after shrine is assigned, because the watcher's loop exits at once when
            // shrine is null.
            StartCoroutine(WithdrawShrineIfVentStarted());
        }

        // Any ward that's in its ready state — used to host the shrine just outside its
        // safe zone.
        internal static GameObject FindReadyVent()
        {
            // Returns the first ward whose state name reads WardOnAndReady. It returns null when
            // there is no mission controller, no ward list or no ward in that state.
            var mission = ArenaMissionController.instance;
            if (!mission || mission.nullWards == null) return null;
            return mission.nullWards.FirstOrDefault(w => w && MusicSilencer.WardState(w) == "WardOnAndReady");
        }

        /// <summary>
        /// Tries a radius property first, then a field, through reflection. Only a float above 1 is
        /// accepted: a field of 20 gives 20 m, while 0.5 or nothing found gives the 15 m default.
        /// </summary>
        private static float VentSafeRadius(GameObject vent)
        {
            // Read the radius off the ward's SphereZone child.
            var zone = vent.GetComponentInChildren<SphereZone>();
            if (zone)
            {
                object radius = AccessTools.Property(typeof(SphereZone), "radius")?.GetValue(zone)
                                ?? AccessTools.Field(typeof(SphereZone), "radius")?.GetValue(zone);
                if (radius is float r && r > 1f) return r;
            }
            return 15f;
        }

        private GameObject SpawnShrineInVent(GameObject vent)
        {
            float radius = VentSafeRadius(vent);
            var c = vent.transform.position;

            // The approach direction is the flat vector from the ward centre to the players'
            // average foot position. With players at (10,0,0) and (10,0,4) and the ward at the
            // origin, the mean is (10,0,2), and its normalized form is used.
            var players = AllPlayerBodies().ToList();
            Vector3 approach = Vector3.forward;
            if (players.Count > 0)
            {
                Vector3 sum = players.Aggregate(Vector3.zero, (acc, b) => acc + b.footPosition);
                Vector3 toward = sum / players.Count - c;
                toward.y = 0f;
                // Players within 0.5 m of the centre (sqrMagnitude 0.25) leave the world-forward
                // default in place.
                if (toward.sqrMagnitude > 0.25f) approach = toward.normalized;   // in from the players' side
            }

            // Look for ground on the edge of the safe zone, swinging round to other points on the
            // circle until there's somewhere to put it.
            for (int i = 0; i < 12; i++)
            {
                // Traced: i = 1 gives -1 * 1 * 30 = -30, i = 2 gives +30, i = 3 gives -60, and i =
                // 11 gives -180. The twelve tries therefore visit every 30-degree step around the
                // circle once.
                float angle = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 30f;   // 0, +30, -30, +60, -60...
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * approach;
                // The ray starts 15 m above the circle point and reaches 40 m down against world
                // geometry. It finds ground from 15 m above to 25 m below the ward centre's
                // height.
                if (Physics.Raycast(c + dir * radius + Vector3.up * 15f, Vector3.down, out var hit, 40f, LayerIndex.world.mask))
                {
                    // Face back toward the vent's centre.
                    var rot = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 180f, 0f);
                    Log.LogInfo($"Placing the shrine on the edge of {vent.name}'s safe zone (radius {radius:0.0}m).");
                    return SpawnShrineAt(hit.point, rot);
                }
            }
            Log.LogWarning("No ground at the vent's edge; using a nearby spot instead.");
            // Last resort: director placement in a ring from 0.8 to 1.2 times the safe radius, for
            // example 12 to 18 m when the radius is 15.
            return SpawnShrineNear(c, radius * 0.8f, radius * 1.2f);
        }

        /// <summary>
        /// Instantiates the card's prefab directly at an exact spot, bypassing director placement,
        /// and spawns it on the network so clients receive it. It returns null if the card or
        /// prefab is missing or anything throws.
        /// </summary>
        private GameObject SpawnShrineAt(Vector3 position, Quaternion rotation)
        {
            try
            {
                var card = Addressables.LoadAssetAsync<InteractableSpawnCard>(ShrineCardKey).WaitForCompletion();
                if (!card || !card.prefab) return null;
                var go = UnityEngine.Object.Instantiate(card.prefab, position, rotation);
                NetworkServer.Spawn(go);
                return go;
            }
            catch (Exception ex) { Log.LogError(ex); return null; }
        }

        /// <summary>
        /// Tries director placement first, using the stage's RNG. If that yields nothing, it
        /// raycasts at eight points 45 degrees apart at the middle distance, e.g. 13 m for 6 to 20.
        /// If no ray hits, it uses the unchecked point straight forward from the centre.
        /// </summary>
        private GameObject SpawnShrineNear(Vector3 center, float minDistance, float maxDistance)
        {
            try
            {
                var card = Addressables.LoadAssetAsync<InteractableSpawnCard>(ShrineCardKey).WaitForCompletion();
                if (!card || !DirectorCore.instance) return null;

                var placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = center,
                    minDistance = minDistance,
                    maxDistance = maxDistance,
                };
                var req = new DirectorSpawnRequest(card, placement, Run.instance.stageRng);
                var go = DirectorCore.instance.TrySpawnObject(req);
                if (go) return go;

                // Backup: look for ground around the center if placement rules don't produce anything.
                Log.LogWarning("Placement failed; finding ground for the shrine manually.");
                float d = (minDistance + maxDistance) * 0.5f;
                var target = center + Vector3.forward * d;
                for (int i = 0; i < 8; i++)
                {
                    var dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                    if (Physics.Raycast(center + dir * d + Vector3.up * 15f, Vector3.down, out var h, 40f,
                        LayerIndex.world.mask))
                    { target = h.point; break; }
                }
                var fallback = UnityEngine.Object.Instantiate(card.prefab, target, Quaternion.identity);
                NetworkServer.Spawn(fallback);
                return fallback;
            }
            catch (Exception ex) { Log.LogError(ex); return null; }
        }

        // If the players light a vent instead of calling the coin, the shrine has nothing to do:
        // withdraw it and let the segment proceed as usual.
        private IEnumerator WithdrawShrineIfVentStarted()
        {
            while (shrine && !wagerUsed)
            {
                var mission = ArenaMissionController.instance;
                bool ventStarted = mission && mission.nullWards != null &&
                                   mission.nullWards.Any(w => w && MusicSilencer.WardState(w) == "Active");
                if (ventStarted)
                {
                    // A caller still deciding has their wait stopped and popup closed first, so
                    // the flip cannot resolve after the shrine is gone.
                    if (awaitingCall)
                    {
                        if (flow != null) StopCoroutine(flow);
                        awaitingCall = false;
                        caller = null;
                        CloseDialog();
                    }
                    Broadcast("<color=#c08cff>A cell vent has been activated. The void's wager is withdrawn.</color>");
                    Log.LogInfo("Cell vent started normally; removing the wager shrine.");
                    // NetworkServer.Destroy removes the shrine on every client as well as the
                    // host.
                    NetworkServer.Destroy(shrine.gameObject);
                    shrine = null;
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        private void ConvertToWagerShrine(GameObject shrineObject)
        {
            // Removing the gamble component stops the vanilla chance logic from reacting to
            // purchases. Object.Destroy takes effect at the end of the frame.
            var old = shrineObject.GetComponent<ShrineChanceBehavior>();
            if (old) UnityEngine.Object.Destroy(old);

            if (!shrine) return;
            shrine.displayNameToken = "Shrine of the Void's Wager";
            shrine.contextToken = "Call the coin";
            WagerShrineVisuals.Apply(shrineObject);
            // With no cost type and the networked cost at zero, activating the shrine costs
            // nothing.
            shrine.costType = CostTypeIndex.None;
            shrine.Networkcost = 0;
        }

        // ------------------------------------------------------------------
        // Shrine activation
        // ------------------------------------------------------------------
        internal bool IsWagerShrine(PurchaseInteraction pi) => pi && pi == shrine;

        internal void OnShrineActivated(Interactor interactor)
        {
            // Exit mode is checked first, so after a win the same shrine becomes the way out. It
            // is disabled at once to prevent a second leave.
            if (exitMode)
            {
                exitMode = false;
                if (shrine) shrine.SetAvailable(false);
                Broadcast("<color=#c08cff>Leaving the void...</color>");
                StartCoroutine(LeaveAfter(2f));
                return;
            }

            // Ignores activations once a call is locked in or while a caller is already deciding.
            if (wagerUsed || awaitingCall) return;

            // Only a player-controlled body with a network user can accept the wager; other
            // interactors are ignored.
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            var user = body && body.master && body.master.playerCharacterMasterController
                ? body.master.playerCharacterMasterController.networkUser
                : null;
            if (!user) return;

            // Disabling the shrine during the wait stops anyone else from starting a second flow.
            // CoinFlipFlow re-enables it if no call is made.
            shrine.SetAvailable(false);
            if (flow != null) StopCoroutine(flow);
            flow = StartCoroutine(CoinFlipFlow(user));
        }

        private IEnumerator CoinFlipFlow(NetworkUser user)
        {
            caller = user;
            pendingCall = Call.None;
            walkedAway = false;
            awaitingCall = true;

            // The host's own player gets the popup. A remote caller is told to type the call,
            // which OnChatMessage picks up.
            bool local = user.isLocalPlayer;
            string name = user.userName;
            if (local)
            {
                Broadcast($"<color=#c08cff><b>{name}</b> accepts the void's wager and is calling the coin...</color>");
                OpenDialog();
            }
            else
            {
                Broadcast($"<color=#c08cff><b>{name}</b> accepts the void's wager. <b>{name}</b>: type <b>heads</b> or <b>tails</b> in chat.</color>");
            }

            // Counts frame time against the configured timeout. The coroutine ends quietly if the
            // server stops while it waits.
            float waited = 0f;
            while (pendingCall == Call.None && !walkedAway && waited < callTimeout.Value)
            {
                if (!NetworkServer.active) yield break;
                waited += Time.deltaTime;
                yield return null;
            }
            awaitingCall = false;
            CloseDialog();

            // No call, whether through walking away or timeout, leaves wagerUsed false, so the
            // shrine becomes usable again for anyone.
            if (pendingCall == Call.None)
            {
                Broadcast(walkedAway
                    ? $"<color=#c08cff><b>{name}</b> walks away from the wager. The shrine waits for another taker.</color>"
                    : "<color=#c08cff>No call was made. The shrine waits for another taker.</color>");
                caller = null;
                if (shrine) shrine.SetAvailable(true);
                yield break;
            }

            // Set before the flip resolves, so the withdraw watcher stops and later activations
            // are ignored whatever the outcome.
            wagerUsed = true;
            // Picks Heads or Tails with even odds; None is never produced, so result can only
            // match a real call.
            var result = rng.Next(2) == 0 ? Call.Heads : Call.Tails;   // 50/50

            // Debug: rig the flip if a forced outcome is armed.
            if (rigNextFlip != Rig.None)
            {
                // A forced outcome overrides the random result: calling Heads with Loss armed
                // gives Tails, and with Win armed gives Heads.
                bool win = rigNextFlip == Rig.Win;
                result = win ? pendingCall : (pendingCall == Call.Heads ? Call.Tails : Call.Heads);
                Log.LogInfo($"[Debug] Forced {(win ? "win" : "loss")} used.");
                rigNextFlip = Rig.None;
            }

            Broadcast($"<color=#c08cff><b>{name}</b> calls <b>{pendingCall}</b>. The coin spins...</color>");
            yield return new WaitForSeconds(1.5f);

            // A win reuses the vanilla completion; completed decides between the portal message
            // and exit mode.
            if (result == pendingCall)
            {
                Broadcast($"<color=#7fff7f>It lands <b>{result}</b>! The void trials are passed.</color>");

                if (winChimeEnabled.Value) WinChime.Play();
                MusicSilencer.WagerWon = true;

                // Same endgame the vents would have produced, reached directly.
                bool completed = VoidFieldsCompletion.Finish();
                // RelockVents keeps running until WagerWon is cleared at the next stage start.
                StartCoroutine(RelockVents());
                StartCoroutine(RemoveVentShortly());

                yield return new WaitForSeconds(PauseAfterWinMessage);
                // Yielding the nested enumerator makes this flow wait until every player's drops
                // are out before the gold bonus.
                yield return DropRewards();
                yield return new WaitForSeconds(1f);
                ApplyWinBonus();
                yield return new WaitForSeconds(2f);

                if (completed)
                {
                    Broadcast("<color=#c08cff>The void is beaten. Take a portal when you're ready.</color>");
                }
                else
                {
                    // Completion didn't succeed, so the shrine is re-enabled as an exit. Its next
                    // activation goes to LeaveAfter.
                    exitMode = true;
                    if (shrine)
                    {
                        shrine.contextToken = "Leave the void";
                        shrine.SetAvailable(true);
                    }
                    Broadcast("<color=#c08cff>The fog lifts. Use the shrine again when you're ready to leave.</color>");
                }
            }
            else if (lossOutcome.Value == LossOutcome.SkipVoidFields)
            {
                Broadcast($"<color=#ff5050>It lands <b>{result}</b>. The void casts you out empty-handed.</color>");
                yield return new WaitForSeconds(3f);
                // Leaving through AdvanceToNextStage also turns everyone's unspent gold into team
                // experience.
                AdvanceToNextStage();
            }
            else
            {
                // Die: trigger the Fuel Array death for each player.
                Broadcast($"<color=#ff5050>It lands <b>{result}</b>.</color>");
                Broadcast("<color=#ff5050>You have lost the void's wager. Your soul is now forfeit.</color>");
                yield return new WaitForSeconds(0.5f);
                // Only bodies alive at this moment are handed to the Fuel Array death.
                yield return FuelArrayDeath.Run(AllPlayerBodies().ToList());
            }
        }

        // ------------------------------------------------------------------
        // Chat
        // ------------------------------------------------------------------
        internal void OnChatMessage(NetworkUser sender, string text)
        {
            // Only the current caller's messages count, and only while a call is pending. The
            // check is trimmed and case-insensitive, so "  Heads" and "h" both call heads; any
            // other text is ignored.
            if (!awaitingCall || !sender || sender != caller || text == null) return;
            var word = text.Trim().ToLowerInvariant();
            if (word == "heads" || word == "h") pendingCall = Call.Heads;
            else if (word == "tails" || word == "t") pendingCall = Call.Tails;
        }

        // ------------------------------------------------------------------
        // Debug helpers (only active when EnableDebugKeys is on)
        // ------------------------------------------------------------------
        private void ToggleRig(Rig rig)
        {
            // Pressing the armed key again cancels it. Pressing the other key switches, so Win
            // armed plus the loss key gives Loss.
            rigNextFlip = rigNextFlip == rig ? Rig.None : rig;
            Log.LogInfo(rigNextFlip == Rig.None
                ? "[Debug] Forced outcome cancelled; the next flip is random."
                : $"[Debug] Next coin flip will be a {(rigNextFlip == Rig.Win ? "win" : "loss")}.");
        }

        private void JumpToVoidFields()
        {
            // Moves straight to the Void Fields without using the queued next stage.
            // OnServerStageBegin then resets the state and spawns a fresh shrine.
            var run = Run.instance;
            if (!run) { Log.LogInfo("[Debug] Start a run first, then press the jump key."); return; }
            var sceneDef = SceneCatalog.FindSceneDef(VoidFieldsScene);
            if (!sceneDef) { Log.LogWarning("[Debug] Couldn't find the Void Fields scene."); return; }

            Log.LogInfo("[Debug] Jumping to the Void Fields.");
            run.AdvanceStage(sceneDef);
        }

        void OnChatChangedForChime()
        {
            // Checked on every chat change, so turning the chime off in the config takes effect
            // without a restart.
            if (winChimeEnabled.Value) WinChime.OnChatChanged();
        }

        void Update()
        {
            // The chime and voice test keys need only the debug switch, so they work off the host
            // and at the main menu. The flip and jump keys need an active server.
            if (debugKeys.Value && chimeTestKey.Value != KeyCode.None && Input.GetKeyDown(chimeTestKey.Value))
            {
                Log.LogInfo("Win chime: test key pressed.");
                WinChime.Play();
            }
            if (debugKeys.Value && NetworkServer.active)
            {
                if (forceWinKey.Value != KeyCode.None && Input.GetKeyDown(forceWinKey.Value)) ToggleRig(Rig.Win);
                if (forceLossKey.Value != KeyCode.None && Input.GetKeyDown(forceLossKey.Value)) ToggleRig(Rig.Loss);
                if (jumpToVoidKey.Value != KeyCode.None && Input.GetKeyDown(jumpToVoidKey.Value)) JumpToVoidFields();
            }

            if (debugKeys.Value && voiceTestKey.Value != KeyCode.None && Input.GetKeyDown(voiceTestKey.Value)
                && WagerShrineVisuals.VoiceEnabled && ShrineVoice.Lines.Count > 0)
            {
                Log.LogInfo("Shrine voice: test key pressed.");
                // Random.Range with integers excludes the upper bound, so the index always falls
                // inside the list.
                ShrineVoice.Play(ShrineVoice.Lines[UnityEngine.Random.Range(0, ShrineVoice.Lines.Count)],
                                 WagerShrineVisuals.VoiceVolume, 0f);
            }

            // The key fallback applies only when the caller is the local player. Heads is checked
            // first, so pressing both keys in one frame calls heads.
            if (!awaitingCall || !caller || !caller.isLocalPlayer) return;

            // Keyboard fallback for the local caller.
            if (Input.GetKeyDown(headsKey.Value)) pendingCall = Call.Heads;
            else if (Input.GetKeyDown(tailsKey.Value)) pendingCall = Call.Tails;
        }

        private void OpenDialog()
        {
            try
            {
                // The popup uses the first local user's event system. Its loss line reflects the
                // loss outcome setting at the moment it opens.
                var user = LocalUserManager.GetFirstLocalUser();
                dialog = SimpleDialogBox.Create(user?.eventSystem);
                dialog.headerToken = new SimpleDialogBox.TokenParamsPair("THE VOID'S WAGER");
                dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair(
                    "Call the coin.\n\nRight: skip the void trials and claim their rewards.\n" +
                    (lossOutcome.Value == LossOutcome.Die ? "Wrong: everyone dies.\n\n" : "Wrong: leave the Void Fields with nothing.\n\n") +
                    $"(Or press {headsKey.Value} for heads, {tailsKey.Value} for tails. Escape to walk away.)");

                // Each button only sets a field, and the wait loop in CoinFlipFlow picks that
                // field up on its next frame.
                dialog.AddActionButton(() => pendingCall = Call.Heads, "Heads", true);
                dialog.AddActionButton(() => pendingCall = Call.Tails, "Tails", true);
                dialog.AddActionButton(() => walkedAway = true, "Walk away", true);

                // Make sure the cursor is shown for the popup.
                if (dialog.rootObject && !dialog.rootObject.GetComponent<CursorOpener>())
                    dialog.rootObject.AddComponent<CursorOpener>();
            }
            catch (Exception ex)
            {
                // The flip still works without the popup, because the keys and chat set the same
                // fields.
                Log.LogWarning($"Couldn't open the popup, use the keys instead. {ex}");
                Broadcast($"<color=#c08cff>Press <b>{headsKey.Value}</b> for heads or <b>{tailsKey.Value}</b> for tails, or type it in chat.</color>");
            }
        }

        // Set when the dialog has been opened; cleared by CloseDialog below.
        internal bool IsDialogOpen => dialog && dialog.rootObject;

        // Treat Escape the same as the Walk away button.
        internal void WalkAwayFromDialog()
        {
            // Escape outside a pending wager changes nothing here.
            if (!awaitingCall) return;
            walkedAway = true;
            CloseDialog();
        }

        private void CloseDialog()
        {
            // Can be called when no popup is open; it then only clears the field.
            if (dialog && dialog.rootObject) Destroy(dialog.rootObject);
            dialog = null;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static IEnumerable<CharacterBody> AllPlayerBodies()
        {
            // Lazily evaluated, so each enumeration queries again. Callers take ToList when they
            // need a fixed snapshot. Dead players are left out, so they are neither anchors nor
            // reward recipients.
            return PlayerCharacterMasterController.instances
                .Where(p => p && p.master)
                .Select(p => p.master.GetBody())
                .Where(b => b && b.healthComponent && b.healthComponent.alive);
        }

        /// <summary>
        /// Cached after the first successful load. A failed load leaves it null, so the load is
        /// tried again on the next access.
        /// </summary>
        private static GameObject optionPickupPrefab;
        private static GameObject OptionPickupPrefab
        {
            get
            {
                if (!optionPickupPrefab)
                {
                    try
                    {
                        optionPickupPrefab = Addressables
                            .LoadAssetAsync<GameObject>("RoR2/DLC1/OptionPickup/OptionPickup.prefab")
                            .WaitForCompletion();
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning($"Couldn't load the choice pickup; rewards will be single items. {ex}");
                    }
                }
                return optionPickupPrefab;
            }
        }

        // Each player's rewards drop in turn at their own spot around the shrine.
        private IEnumerator DropRewards()
        {
            var run = Run.instance;
            if (!run) yield break;
            // Splits the setting on commas and drops blank cells: "Tier1, ,Tier3" gives two drops
            // per player, and an empty setting gives none.
            var tiers = winRewards.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (tiers.Count == 0) yield break;

            var prefab = OptionPickupPrefab;
            // The living bodies are snapshotted once, and each player's drops are released in
            // turn, with a 2 s gap between players.
            var bodies = AllPlayerBodies().ToList();
            var piles = PilePositions(bodies);

            for (int p = 0; p < bodies.Count; p++)
            {
                var body = bodies[p];
                if (!body) continue;

                string name = body.master && body.master.playerCharacterMasterController &&
                              body.master.playerCharacterMasterController.networkUser
                            ? body.master.playerCharacterMasterController.networkUser.userName
                            : body.GetDisplayName();
                Broadcast($"<color=#c08cff>Here are <b>{name}</b>'s rewards</color>");
                yield return new WaitForSeconds(PauseAfterRewardMessage);

                // Drops start 4 m above the player's pile point from PilePositions.
                var origin = piles[body] + Vector3.up * 4f;

                for (int i = 0; i < tiers.Count; i++)
                {
                    var list = DropListFor(run, tiers[i]);
                    if (list == null || list.Count == 0) continue;

                    // Shuffles with a random sort key and keeps at least one option. A setting of
                    // 0 or below still offers one item, and 3 offers three.
                    var options = list.OrderBy(_ => rng.Next())
                                      .Take(Math.Max(1, optionsPerPick.Value)).ToArray();
                    // Spreads the drops around a circle: with the nine default cells, drop i heads
                    // out at 40 * i degrees at 2.5 speed, with an upward speed of 6.
                    var velocity = Quaternion.AngleAxis(360f / tiers.Count * i, Vector3.up) * (Vector3.forward * 2.5f)
                                 + Vector3.up * 6f;

                    if (prefab)
                    {
                        var info = new GenericPickupController.CreatePickupInfo
                        {
                            pickerOptions = PickupPickerController.GenerateOptionsFromArray(options),
                            prefabOverride = prefab,
                            position = origin,
                            rotation = Quaternion.identity,
                        };
                        // The droplet carries the tier's own pickup index, while the actual
                        // choices come from pickerOptions.
                        info.pickupIndex = PickupCatalog.FindPickupIndex(ItemTierFor(tiers[i]));
                        PickupDropletController.CreatePickupDroplet(info, origin, velocity);
                    }
                    else
                    {
                        // Without the choice prefab, the first shuffled option drops as a plain
                        // item.
                        PickupDropletController.CreatePickupDroplet(options[0], origin, velocity);
                    }
                    // The pause is skipped after the last drop, and likewise the player gap after
                    // the last player.
                    if (i < tiers.Count - 1)
                        yield return new WaitForSeconds(PauseBetweenItems);
                }

                if (p < bodies.Count - 1)
                    yield return new WaitForSeconds(2f);
            }
        }

        // Where each player's drops should land: around the shrine, with players spread out so
        // they don't overlap.
        private Dictionary<CharacterBody, Vector3> PilePositions(List<CharacterBody> bodies)
        {
            // Returns an empty map for no bodies. Otherwise each body maps to a point 6 m from the
            // shrine, or from the first player if the shrine is gone.
            var result = new Dictionary<CharacterBody, Vector3>();
            if (bodies.Count == 0) return result;

            var center = shrine ? shrine.transform.position : bodies[0].footPosition;

            // Sort by angle around the shrine, and give any two neighbours at least this much
            // room on the circle.
            var ordered = bodies.Select(b =>
            {
                var offset = b.footPosition - center; offset.y = 0f;
                // Atan2(x, z) measures the compass angle from +z, matching the Euler-times-forward
                // turn used below, so each pile lies toward its player. Players standing on the
                // centre get 0.
                float angle = offset.sqrMagnitude < 0.01f ? 0f : Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
                return (body: b, angle: (angle + 360f) % 360f);
            }).OrderBy(x => x.angle).ToList();

            // The gap is 70 degrees unless more players force less: two players get min(70, 180) =
            // 70, and six get 60.
            float minSeparation = Mathf.Min(70f, 360f / bodies.Count);
            // Any player too close to the previous one is pushed along the circle. With two
            // players at 10 and 30 degrees, the second moves to 80. Pushes can chain and pass 360,
            // which the rotation below wraps naturally.
            for (int i = 1; i < ordered.Count; i++)
                if (ordered[i].angle - ordered[i - 1].angle < minSeparation)
                    ordered[i] = (ordered[i].body, ordered[i - 1].angle + minSeparation);

            foreach (var (body, angle) in ordered)
            {
                var dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                result[body] = center + dir * 6f;
            }
            return result;
        }

        private static ItemTier ItemTierFor(string tier)
        {
            // Unknown names fall to Tier1 here. DropListFor returns null for those names first, so
            // such a cell is skipped before this is reached.
            switch (tier.ToLowerInvariant())
            {
                case "tier2": case "green": return ItemTier.Tier2;
                case "tier3": case "red": return ItemTier.Tier3;
                case "boss": case "yellow": return ItemTier.Boss;
                case "lunar": case "blue": return ItemTier.Lunar;
                case "void": case "purple": return ItemTier.VoidTier1;
                default: return ItemTier.Tier1;
            }
        }

        private static List<PickupIndex> DropListFor(Run run, string tier)
        {
            // Returns the run's own lists for single tiers, which the caller only reads. Void
            // builds a new combined list of all three void tiers on each call.
            switch (tier.ToLowerInvariant())
            {
                case "tier1": case "white": return run.availableTier1DropList;
                case "tier2": case "green": return run.availableTier2DropList;
                case "tier3": case "red": return run.availableTier3DropList;
                case "boss": case "yellow": return run.availableBossDropList;
                case "lunar": case "blue": return run.availableLunarItemDropList;
                case "void": case "purple":
                    return run.availableVoidTier1DropList.Concat(run.availableVoidTier2DropList)
                              .Concat(run.availableVoidTier3DropList).ToList();
                default:
                    Log.LogWarning($"Unknown reward tier '{tier}', skipping.");
                    return null;
            }
        }

        private IEnumerator RelockVents()
        {
            // Relocks every 0.5 s until WagerWon is cleared at the next stage start, or until the
            // mission controller is gone.
            while (MusicSilencer.WagerWon && ArenaMissionController.instance)
            {
                VoidFieldsCompletion.LockVents();
                yield return new WaitForSeconds(0.5f);
            }
        }

        private IEnumerator RemoveVentShortly()
        {
            yield return new WaitForSeconds(1.0f);
            VoidFieldsCompletion.RemoveReadyVent();
        }

        private IEnumerator LeaveAfter(float seconds)
        {
            // Gives the leaving message two seconds on screen before the stage changes.
            yield return new WaitForSeconds(seconds);
            AdvanceToNextStage();
        }

        private void ApplyWinBonus()
        {
            var run = Run.instance;
            if (!run || !goldBonus.Value) return;

            // The cost is scaled by the run's difficulty and then multiplied by GoldChestsWorth. A
            // scaled cost of 50 with the default of 5 gives 250 per player. A setting of zero or
            // below pays nothing.
            int chestCost = run.GetDifficultyScaledCost(25);     // vanilla small chest cost
            uint amount = (uint)Math.Max(0, chestCost * goldChestsWorth.Value);
            if (amount == 0) return;

            // Every player with a master is paid, dead ones included, unlike the item rewards,
            // which need a living body.
            foreach (var pcmc in PlayerCharacterMasterController.instances.Where(p => p && p.master))
                pcmc.master.GiveMoney(amount);

            Broadcast($"<color=#ffd34d>The void pays out <b>${amount}</b> to each survivor.</color>");
        }

        // Unspent gold of all players goes into team experience when leaving.
        private static void ConvertGoldToExperience()
        {
            // Summed as ulong so that many players' uint balances can't wrap. Each balance is
            // zeroed as it is counted.
            ulong total = 0;
            foreach (var pcmc in PlayerCharacterMasterController.instances.Where(p => p && p.master))
            {
                uint g = pcmc.master.money;
                if (g == 0) continue;
                total += g;
                pcmc.master.money = 0u;
            }
            if (total == 0) return;

            if (TeamManager.instance)
            {
                TeamManager.instance.GiveTeamExperience(TeamIndex.Player, total);
                Log.LogInfo($"Converted ${total} of unspent gold into experience.");
            }
            else
            {
                Log.LogWarning("Couldn't find the team manager; unspent gold wasn't converted.");
            }
        }

        private void AdvanceToNextStage()
        {
            var run = Run.instance;
            // Gold turns into experience before the stage changes, on both the loss skip and the
            // post-win exit.
            if (!run) return;

            ConvertGoldToExperience();

            // With no stage queued, the game is asked to choose one from the current scene's
            // destinations. If that also yields nothing, the players stay put.
            if (!run.nextStageScene)
            {
                Log.LogWarning("No next stage queued; letting the game pick one.");
                run.PickNextStageSceneFromCurrentSceneDestinations();
            }
            if (run.nextStageScene)
            {
                run.AdvanceStage(run.nextStageScene);
            }
            else
            {
                Log.LogError("Couldn't find a stage to move to. Use the normal exit.");
            }
        }

        private static void Broadcast(string text)
        {
            // Sends the rich-text string as the message token through the game's broadcast chat,
            // which reaches every player.
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = text });
        }
    }
}
