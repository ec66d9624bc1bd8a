/*
 * Sets up the mod's settings, patches, network events and per-frame checks, and coordinates kill
 * rewards and settings sync between players. Settings live in BepInEx config entries inside
 * LoqSettings. The master client sends them as a fixed six-value payload whenever they or the
 * room's player count change, and other clients copy that payload into both their entries and the
 * host copies read by the Effective properties. Kill rewards go out as network events carrying a
 * player ID. Receivers queue them, and ContinueCardPickWithPendingRewards wraps a normal card-pick
 * coroutine and shows the queued reward picks one at a time once it ends. Menu or character scenes
 * clear this reward state, and F6 in the test game mode spawns a passive dummy.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxdaNo
{
    [BepInEx.BepInDependency("com.willis.rounds.unbound")]
    [BepInEx.BepInPlugin(ModId, ModName, Version)]
    [BepInEx.BepInProcess("Rounds.exe")]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when patching in Awake.
        /// </summary>
        public const string ModId = "modauthor.ixdanopatches";
        public const string ModName = "Zip's LOQ Patches";
        public const string Version = "0.1.5";
        /// <summary>
        /// Together with lastRoomPlayerCount, this records what was last sent so
        /// SyncHostSettingsIfNeeded raises the event only on a change; the -1 count makes the first
        /// check in a room always send, because a room's player count is never negative.
        /// </summary>
        private string lastSettingsSignature = "";
        private int lastRoomPlayerCount = -1;
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// Counts the local PlayerManager list against RequiredPlayers (3), so with two players
        /// AwardKillReward does nothing.
        /// </summary>
        internal static bool HasEnoughPlayers =>
            PlayerManager.instance != null && PlayerManager.instance.players.Count >= LoqSettings.RequiredPlayers;

        internal static bool IsAuthority =>
            Photon.Pun.PhotonNetwork.OfflineMode || Photon.Pun.PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Unlike IsAuthority, this is also true when not in a room, so local settings can be
        /// edited before joining.
        /// </summary>
        internal static bool CanEditSettings =>
            Photon.Pun.PhotonNetwork.OfflineMode || !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient;

        internal const string RewardEvent = "IxdaNo_BeginRewardPick";
        private const string SettingsEvent = "IxdaNo_SettingsSync";
        /// <summary>
        /// Player IDs from reward events, one entry per reward pick; the same ID may appear several
        /// times and then gets that many picks.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<int> PendingRewardPicks = new System.Collections.Generic.Queue<int>();
        /// <summary>
        /// Stops a second wrapper call from draining the queue while an earlier drain is still
        /// showing picks.
        /// </summary>
        private static bool rewardPickRunning;
        /// <summary>
        /// True only while a received payload is being written, so BroadcastSettingsAfterEdit does
        /// not send those values back out.
        /// </summary>
        private static bool syncingSettings;

        /// <summary>
        /// Config entries are bound before patching, so patched code that reads LoqSettings finds
        /// non-null entries, and both events are registered before any message can arrive.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            LoqSettings.Bind(Config);
            Harmony.CreateAndPatchAll(System.Reflection.Assembly.GetExecutingAssembly(), ModId);
            UnboundLib.NetworkingManager.RegisterEvent(RewardEvent, OnRewardPickRequested);
            UnboundLib.NetworkingManager.RegisterEvent(SettingsEvent, OnSettingsReceived);
            Logger.LogInfo($"{ModName} loaded.");
        }

        private void Start()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            LoqSettings.RegisterMenu();
            RewardCards.Register();
        }

        private void Update()
        {
            // Runs every frame; each call returns early unless its conditions hold.
            SyncHostSettingsIfNeeded();
            CheckDummyKey();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Clears the static only if it still points at this object.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Matching is case-insensitive on a substring, so for example "MainMenu" becomes
        /// "mainmenu" and triggers the reset. Clearing the queue drops rewards not yet shown, and
        /// resetting the flag lets a later drain start even if an earlier one was cut off.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            string sceneName = scene.name.ToLowerInvariant();
            if (sceneName.Contains("menu") || sceneName.Contains("character"))
            {
                CombatPatchState.Reset();
                PendingRewardPicks.Clear();
                rewardPickRunning = false;
            }
        }

        /// <summary>
        /// Only the master of an online room sends. Example: the host has two players, a third
        /// joins, the count 3 differs from the stored 2, and the payload is sent so the newcomer
        /// gets current values; a player leaving also causes a resend.
        /// </summary>
        private void SyncHostSettingsIfNeeded()
        {
            if ((Photon.Pun.PhotonNetwork.OfflineMode || !Photon.Pun.PhotonNetwork.IsMasterClient) || !Photon.Pun.PhotonNetwork.InRoom)
            {
                return;
            }

            int playerCount = Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount;
            string signature = LoqSettings.CreateSyncSignature();
            if (playerCount != this.lastRoomPlayerCount || signature != this.lastSettingsSignature)
            {
                this.lastRoomPlayerCount = playerCount;
                this.lastSettingsSignature = signature;
                UnboundLib.NetworkingManager.RaiseEventOthers(SettingsEvent, LoqSettings.CreateSyncPayload());
            }
        }

        /// <summary>
        /// Sends at once after a menu edit and refreshes the stored signature and count, so the
        /// next Update does not send the same payload again.
        /// </summary>
        internal static void BroadcastSettings()
        {
            if (Instance == null || Photon.Pun.PhotonNetwork.OfflineMode || !Photon.Pun.PhotonNetwork.IsMasterClient || !Photon.Pun.PhotonNetwork.InRoom)
            {
                return;
            }

            Instance.lastSettingsSignature = LoqSettings.CreateSyncSignature();
            Instance.lastRoomPlayerCount = Photon.Pun.PhotonNetwork.CurrentRoom.PlayerCount;
            UnboundLib.NetworkingManager.RaiseEventOthers(SettingsEvent, LoqSettings.CreateSyncPayload());
        }

        /// <summary>
        /// A payload whose length is not SyncValueCount (6) is ignored. A conversion failure is
        /// logged and swallowed; since ApplySyncPayload writes in order, entries before the failing
        /// index are already changed, while the host copies and hasHostSettings keep their old
        /// values. The finally block clears the flag in every case.
        /// </summary>
        private static void OnSettingsReceived(object[] args)
        {
            if (args == null || args.Length != LoqSettings.SyncValueCount)
            {
                return;
            }

            syncingSettings = true;
            try
            {
                LoqSettings.ApplySyncPayload(args);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[{ModName}] Could not apply host settings: {exception}");
            }
            finally
            {
                syncingSettings = false;
            }
        }

        internal static bool IsSyncingSettings => syncingSettings;

        /// <summary>
        /// Blocks a second F6 spawn while one is still waiting for its player.
        /// </summary>
        private bool dummySpawnInProgress;

        private void CheckDummyKey()
        {
            if (!Input.GetKeyDown(KeyCode.F6))
            {
                return;
            }

            // F6 acts only while the GM_Test instance exists and is active, and never while input
            // is locked.
            if (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy)
            {
                return;
            }

            if (GameManager.lockInput || this.dummySpawnInProgress)
            {
                return;
            }

            StartCoroutine(SpawnPassiveDummy());
        }

        /// <summary>
        /// The slot check comes before the flag is set, so an early exit leaves F6 usable. The
        /// player count is recorded before CreatePlayer, and the code then polls for up to 5
        /// seconds of unscaled time, so the wait still advances if the time scale is 0.
        /// </summary>
        private IEnumerator SpawnPassiveDummy()
        {
            PlayerAssigner assigner = PlayerAssigner.instance;
            if (assigner == null || PlayerManager.instance == null || PlayerManager.instance.players.Count >= assigner.maxPlayers)
            {
                Logger.LogWarning("Sandbox dummy could not be spawned: the player limit has been reached.");
                Unbound.BuildInfoPopup("No free player slots for another dummy.");
                yield break;
            }

            this.dummySpawnInProgress = true;
            int playerCountBefore = PlayerManager.instance.players.Count;
            yield return assigner.StartCoroutine(assigner.CreatePlayer(null, true));

            Player spawned = null;
            float wait = 0f;
            while (PlayerManager.instance.players.Count <= playerCountBefore && wait < 5f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }

            // The new player is taken to be the last list entry; if the count never grew within
            // the wait, nothing is changed and a failure popup is shown.
            if (PlayerManager.instance.players.Count > playerCountBefore)
            {
                spawned = PlayerManager.instance.players[PlayerManager.instance.players.Count - 1];

                // The dummy is intentionally passive: its AI controllers are disabled.
                PlayerAI[] aiControllers = spawned.GetComponentsInChildren<PlayerAI>(true);
                for (int i = 0; i < aiControllers.Length; i++)
                {
                    aiControllers[i].enabled = false;
                }
                // Clears input state left on the new player after its controllers are switched
                // off.
                spawned.data.input.ResetInput();
                Logger.LogInfo($"Spawned passive Sandbox dummy with player ID {spawned.playerID}.");
                Unbound.BuildInfoPopup("Passive dummy spawned.");
            }
            else
            {
                Logger.LogWarning("Sandbox dummy spawn did not create a player.");
                Unbound.BuildInfoPopup("Dummy spawn failed. Check BepInEx/LogOutput.log.");
            }

            // Reached on both the success and the failure path, so another F6 press works
            // afterwards.
            this.dummySpawnInProgress = false;
        }

        /// <summary>
        /// The first argument must be a boxed int; any other payload is dropped without a message.
        /// </summary>
        private static void OnRewardPickRequested(object[] args)
        {
            if (args == null || args.Length == 0 || !(args[0] is int))
            {
                return;
            }

            PendingRewardPicks.Enqueue((int)args[0]);
        }

        /// <summary>
        /// Steps the original pick coroutine by hand and yields each of its values, so Unity sees
        /// the same sequence of waits; reward picks run only after it finishes. If any start
        /// condition fails, the queue is left as it is for a later call.
        /// </summary>
        internal IEnumerator ContinueCardPickWithPendingRewards(IEnumerator normalPick)
        {
            while (normalPick != null && normalPick.MoveNext())
            {
                yield return normalPick.Current;
            }

            GM_ArmsRace roundGame = GM_ArmsRace.instance;
            bool canStart = !rewardPickRunning &&
                PendingRewardPicks.Count > 0 &&
                roundGame != null &&
                roundGame.gameObject.activeInHierarchy &&
                roundGame.pickPhase &&
                GameManager.instance != null &&
                !GameManager.instance.battleOngoing;

            if (!canStart)
            {
                yield break;
            }

            rewardPickRunning = true;
            // The count is rechecked on each pass, so rewards queued during the drain are shown in
            // the same run.
            while (PendingRewardPicks.Count > 0)
            {
                int playerId = PendingRewardPicks.Dequeue();
                float wait = 0f;
                // Each pick waits up to 10 unscaled seconds for RewardCards and up to 10 more for
                // the choice objects; if they are still missing, the dequeued ID is discarded and
                // the loop goes on.
                while (!RewardCards.Ready && wait < 10f)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }

                wait = 0f;
                while ((CardChoice.instance == null || CardChoiceVisuals.instance == null) && wait < 10f)
                {
                    wait += Time.unscaledDeltaTime;
                    yield return null;
                }

                if (RewardCards.Ready && CardChoice.instance != null && CardChoiceVisuals.instance != null)
                {
                    // Runs the choice on this plugin object and waits for it to end before
                    // dequeuing the next ID.
                    yield return Instance.StartCoroutine(RewardCards.ShowRewardChoice(playerId));
                }
            }

            rewardPickRunning = false;
        }

        /// <summary>
        /// Only the authority raises the event, and only with enough players and ready reward
        /// cards; the event carries the ID to every receiver, and each one queues it.
        /// </summary>
        internal static void AwardKillReward(int playerId)
        {
            if (!IsAuthority || !HasEnoughPlayers || !RewardCards.Ready)
            {
                return;
            }

            UnboundLib.NetworkingManager.RaiseEvent(RewardEvent, playerId);
        }

        /// <summary>
        /// Called after every accepted menu edit.
        /// </summary>
        internal static void BroadcastSettingsAfterEdit()
        {
            if (!IsSyncingSettings)
            {
                BroadcastSettings();
            }
        }
    }

    internal static class LoqSettings
    {
        /// <summary>
        /// Must equal the length of CreateSyncPayload's array and cover the indexes 0 to 5 read by
        /// ApplySyncPayload.
        /// </summary>
        internal const int SyncValueCount = 6;

        internal const int RequiredPlayers = 3;
        internal static ConfigEntry<int> KillsPerReward;
        internal static ConfigEntry<float> DamageThresholdPercent;
        internal static ConfigEntry<bool> AntiBlockEnabled;
        internal static ConfigEntry<bool> AntiSilenceEnabled;
        internal static ConfigEntry<int> BulletBounceLimit;
        internal static ConfigEntry<float> FriendlyDamageMultiplier;

        private const int DefaultBulletBounceLimit = 5;
        private const float DefaultFriendlyDamageMultiplier = 1.0f;
        /// <summary>
        /// Host copies begin at the same defaults as the config entries and are read only when
        /// UseHostSettings is true.
        /// </summary>
        private static int hostKillsPerReward = 4;
        private static float hostDamageThresholdPercent = 50f;
        private static bool hostAntiBlockEnabled = true;
        private static bool hostAntiSilenceEnabled = true;
        private static int hostBulletBounceLimit = DefaultBulletBounceLimit;
        private static float hostFriendlyDamageMultiplier = DefaultFriendlyDamageMultiplier;
        /// <summary>
        /// Until the first payload arrives, a non-master client uses the defaults on the lines
        /// above, not its own config.
        /// </summary>
        private static bool hasHostSettings;

        internal const float DamageBuff = 15f;
        internal const float SpeedBuff = 15f;
        internal const float HealthBuff = 20f;
        internal const float AttackSpeedBuff = 25f;
        internal const float ReloadSpeedBuff = 15f;
        internal const int AmmoBuff = 1;
        internal const float RegenBuff = 3f;
        internal const float BlockCooldownBuff = 0.35f;
        internal const float BulletSpeedBuff = 20f;

        /// <summary>
        /// True only for a non-master client in an online room; the master, offline mode and menus
        /// use local config.
        /// </summary>
        private static bool UseHostSettings =>
            Photon.Pun.PhotonNetwork.InRoom && !Photon.Pun.PhotonNetwork.OfflineMode && !Photon.Pun.PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Local values are clamped to 1 to 20: a config value of 0 gives 1, and 35 gives 20.
        /// </summary>
        internal static int EffectiveKillsPerReward =>
            UseHostSettings ? (hasHostSettings ? hostKillsPerReward : 4) : UnityEngine.Mathf.Clamp(KillsPerReward.Value, 1, 20);

        internal static float EffectiveDamageThresholdPercent =>
            UseHostSettings ? (hasHostSettings ? hostDamageThresholdPercent : 50f) : UnityEngine.Mathf.Clamp(DamageThresholdPercent.Value, 1f, 100f);

        internal static bool EffectiveAntiBlockEnabled =>
            UseHostSettings ? (hasHostSettings ? hostAntiBlockEnabled : true) : AntiBlockEnabled.Value;

        internal static bool EffectiveAntiSilenceEnabled =>
            UseHostSettings ? (hasHostSettings ? hostAntiSilenceEnabled : true) : AntiSilenceEnabled.Value;

        /// <summary>
        /// Local values are clamped to 0 to 50 bounces, and the multiplier below to 0 to 2.
        /// </summary>
        internal static int EffectiveBulletBounceLimit =>
            (UseHostSettings ? (hasHostSettings ? hostBulletBounceLimit : DefaultBulletBounceLimit) : UnityEngine.Mathf.Clamp(BulletBounceLimit.Value, 0, 50));

        internal static float EffectiveFriendlyDamageMultiplier =>
            (UseHostSettings ? (hasHostSettings ? hostFriendlyDamageMultiplier : DefaultFriendlyDamageMultiplier) : UnityEngine.Mathf.Clamp(FriendlyDamageMultiplier.Value, 0f, 2f));

        internal static void Bind(ConfigFile config)
        {
            KillsPerReward = config.Bind("Kill Incentivizer", "Kills per reward", 4, "Qualifying kills required for each reward.");
            DamageThresholdPercent = config.Bind("Kill Incentivizer", "Damage required percent", 50f, "Damage required against a victim's max health. The killer must deal more than this amount.");
            AntiBlockEnabled = config.Bind("Anti Block Abuse", "Enabled", true, "Enforce the fixed block limits.");
            AntiSilenceEnabled = config.Bind("Anti Silence Abuse", "Enabled", true, "Enforce the fixed silence limits.");
            BulletBounceLimit = config.Bind("Anti Bounce Abuse", "Maximum bullet bounces", DefaultBulletBounceLimit, "Hard maximum number of times each bullet can bounce.");
            FriendlyDamageMultiplier = config.Bind("Friendly Damage", "Damage multiplier", DefaultFriendlyDamageMultiplier, "Multiplier for damage dealt to yourself or a teammate.");
        }

        internal static void RegisterMenu()
        {
            Unbound.RegisterMenu(Plugin.ModName, () => { }, BuildMenu, null, true);
        }

        /// <summary>
        /// The order of the values is fixed, because ApplySyncPayload reads them by index. Only the
        /// master sends, and there UseHostSettings is false, so the Effective values are the
        /// clamped local config.
        /// </summary>
        internal static object[] CreateSyncPayload()
        {
            return new object[]
            {
                EffectiveKillsPerReward,
                EffectiveDamageThresholdPercent,
                AntiBlockEnabled.Value,
                AntiSilenceEnabled.Value,
                EffectiveBulletBounceLimit,
                EffectiveFriendlyDamageMultiplier
            };
        }

        /// <summary>
        /// Each value is formatted with the invariant culture and joined with "|": the defaults
        /// give "4|50|True|True|5|1". This keeps decimal separators the same on every machine.
        /// </summary>
        internal static string CreateSyncSignature()
        {
            return string.Join("|", System.Linq.Enumerable.Select(CreateSyncPayload(), value => System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Values are clamped when written to this client's config entries and again when copied to
        /// the host fields; only after all six succeed is hasHostSettings set.
        /// </summary>
        internal static void ApplySyncPayload(object[] values)
        {
            KillsPerReward.Value = UnityEngine.Mathf.Clamp(Convert.ToInt32(values[0]), 1, 20);
            DamageThresholdPercent.Value = UnityEngine.Mathf.Clamp(Convert.ToSingle(values[1]), 1f, 100f);
            AntiBlockEnabled.Value = Convert.ToBoolean(values[2]);
            AntiSilenceEnabled.Value = Convert.ToBoolean(values[3]);
            BulletBounceLimit.Value = UnityEngine.Mathf.Clamp(Convert.ToInt32(values[4]), 0, 50);
            FriendlyDamageMultiplier.Value = UnityEngine.Mathf.Clamp(Convert.ToSingle(values[5]), 0f, 2f);

            hostKillsPerReward = UnityEngine.Mathf.Clamp(KillsPerReward.Value, 1, 20);
            hostDamageThresholdPercent = UnityEngine.Mathf.Clamp(DamageThresholdPercent.Value, 1f, 100f);
            hostAntiBlockEnabled = AntiBlockEnabled.Value;
            hostAntiSilenceEnabled = AntiSilenceEnabled.Value;
            hostBulletBounceLimit = UnityEngine.Mathf.Clamp(BulletBounceLimit.Value, 0, 50);
            hostFriendlyDamageMultiplier = UnityEngine.Mathf.Clamp(FriendlyDamageMultiplier.Value, 0f, 2f);
            hasHostSettings = true;
        }

        /// <summary>
        /// Slider labels show the value at the time the menu is built.
        /// </summary>
        private static void BuildMenu(GameObject menu)
        {
            UnboundLib.Utils.UI.MenuHandler.CreateText("Kill Incentivizer", menu, out _, 36, true);
            SliderInt("Kills needed per reward", menu, KillsPerReward, 1, 20);
            SliderFloat("Damage needed (% max health)", menu, DamageThresholdPercent, 1f, 100f, 1f);
            UnboundLib.Utils.UI.MenuHandler.CreateText("Abuse limits", menu, out _, 36, true);
            UnboundLib.Utils.UI.MenuHandler.CreateToggle(AntiBlockEnabled.Value, "Anti Block Abuse", menu, v => SetIfHost(AntiBlockEnabled, v));
            UnboundLib.Utils.UI.MenuHandler.CreateToggle(AntiSilenceEnabled.Value, "Anti Silence Abuse", menu, v => SetIfHost(AntiSilenceEnabled, v));
            UnboundLib.Utils.UI.MenuHandler.CreateText("Anti Bounce Abuse", menu, out _, 36, true);
            SliderInt("Maximum bullet bounces", menu, BulletBounceLimit, 0, 50);
            UnboundLib.Utils.UI.MenuHandler.CreateText("Friendly Damage", menu, out _, 36, true);
            SliderFriendlyDamage(menu);
            UnboundLib.Utils.UI.MenuHandler.CreateText("Kill rewards require 3+ players. Anti-abuse patches also apply in 2-player matches. In Sandbox, press F6 to spawn a passive dummy.", menu, out _, 24);
        }

        /// <summary>
        /// Slider floats are rounded and clamped to whole numbers, so 7.6 is stored as 8.
        /// </summary>
        private static void SliderInt(string label, GameObject menu, ConfigEntry<int> entry, float min, float max)
        {
            UnboundLib.Utils.UI.MenuHandler.CreateSlider($"{label}: {entry.Value}", menu, 22, min, max, entry.Value,
                value => SetIfHost(entry, UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(value), UnityEngine.Mathf.RoundToInt(min), UnityEngine.Mathf.RoundToInt(max))), out _, true);
        }

        private static void SliderFloat(string label, GameObject menu, ConfigEntry<float> entry, float min, float max, float step)
        {
            // Rounds to the nearest step: with a step of 1, 37.4 becomes 37.
            UnboundLib.Utils.UI.MenuHandler.CreateSlider($"{label}: {entry.Value:0.##}", menu, 22, min, max, entry.Value,
                value => SetIfHost(entry, UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round(value / step) * step, min, max)), out _);
        }

        private static void SliderFriendlyDamage(GameObject menu)
        {
            // Rounds to hundredths, so 1.234 is stored as 1.23.
            UnboundLib.Utils.UI.MenuHandler.CreateSlider($"Damage multiplier: {FriendlyDamageMultiplier.Value:0.00}x", menu, 22, 0f, 2f,
                FriendlyDamageMultiplier.Value,
                value => SetIfHost(FriendlyDamageMultiplier, UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Round(value * 100f) / 100f, 0f, 2f)), out _);
        }

        /// <summary>
        /// When CanEditSettings is false, the edit is dropped and the config is left unchanged;
        /// accepted edits are broadcast at once.
        /// </summary>
        private static void SetIfHost<T>(ConfigEntry<T> entry, T value)
        {
            if (!Plugin.CanEditSettings)
            {
                return;
            }

            entry.Value = value;
            Plugin.BroadcastSettingsAfterEdit();
        }
    }
}
