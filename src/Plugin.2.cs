/*
 * BepInEx entry point that wires the settings, Harmony patches, networked events and per-frame
 * work together. While the master client is in an online room, it sends the settings payload to
 * the other players whenever the room's player count or the settings signature changes, and
 * clients apply what they receive. Kill rewards travel as an event carrying a player id: receivers
 * queue the id, and the card-pick coroutine wrapper drains the queue after the normal pick
 * finishes. While the GM_Test game mode is active, F6 spawns an extra player whose PlayerAI
 * components are disabled.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxdaNo;

[BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(ModId, ModName, Version)]
[BepInProcess("Rounds.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string ModId = "sample.ixdanopatches";
    public const string ModName = "LOQ Patches";
    public const string Version = "0.1.7";

    internal const string RewardEvent = "IxdaNo_BeginRewardPick";
    private const string SettingsEvent = "IxdaNo_SettingsSync";

    internal static Plugin Instance { get; private set; }
    /// <summary>
    /// Counts the local PlayerManager players, not room members, and is false before PlayerManager
    /// exists.
    /// </summary>
    internal static bool HasEnoughPlayers => PlayerManager.instance != null
        && PlayerManager.instance.players.Count >= LoqSettings.RequiredPlayers;
    /// <summary>
    /// Decides who may send kill rewards in AwardKillReward.
    /// </summary>
    internal static bool IsAuthority => PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
    /// <summary>
    /// Editing is allowed offline, before joining a room, or as master client, so other clients in
    /// a room cannot change settings.
    /// </summary>
    internal static bool CanEditSettings => PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    /// <summary>
    /// rewardPickRunning keeps a second drain of PendingRewardPicks from starting while one is
    /// already running. Both are static and are cleared when a menu or character scene loads.
    /// </summary>
    private static bool rewardPickRunning;
    private static readonly Queue<int> PendingRewardPicks = new();
    private static bool syncingSettings;

    /// <summary>
    /// Cache of the last payload sent. Because the player count is never -1, the first check as
    /// master always sends.
    /// </summary>
    private string lastSettingsSignature = "";
    private int lastRoomPlayerCount = -1;
    private bool dummySpawnInProgress;

    /// <summary>
    /// Bind runs before patching and event registration, so patched code and incoming settings find
    /// the config entries already set.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        LoqSettings.Bind(Config);
        Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), ModId);

        NetworkingManager.RegisterEvent(RewardEvent, OnRewardPickRequested);
        NetworkingManager.RegisterEvent(SettingsEvent, OnSettingsReceived);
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
        SyncHostSettingsIfNeeded();
        CheckDummyKey();
        SandboxFaces.Tick();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Scene names are matched case-insensitively. Loading a menu or character scene clears combat
    /// state and any queued reward picks, so they don't carry into the next match.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        var sceneName = scene.name.ToLowerInvariant();
        if (sceneName.Contains("menu") || sceneName.Contains("character"))
        {
            CombatPatchState.Reset();
            PendingRewardPicks.Clear();
            rewardPickRunning = false;
        }
    }

    /// <summary>
    /// Runs every frame but acts only for the master in an online room. Resending when the player
    /// count changes lets players who join later receive the current settings.
    /// </summary>
    private void SyncHostSettingsIfNeeded()
    {
        if (PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
        {
            return;
        }

        var playerCount = PhotonNetwork.CurrentRoom.PlayerCount;
        var signature = LoqSettings.CreateSyncSignature();

        if (playerCount == lastRoomPlayerCount && signature == lastSettingsSignature)
        {
            return;
        }

        lastRoomPlayerCount = playerCount;
        lastSettingsSignature = signature;
        NetworkingManager.RaiseEventOthers(SettingsEvent, LoqSettings.CreateSyncPayload());
    }

    /// <summary>
    /// Updates the cache before sending, so the next Update check does not send the same payload
    /// again.
    /// </summary>
    internal static void BroadcastSettings()
    {
        if (Instance == null || PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
        {
            return;
        }

        Instance.lastSettingsSignature = LoqSettings.CreateSyncSignature();
        Instance.lastRoomPlayerCount = PhotonNetwork.CurrentRoom.PlayerCount;
        NetworkingManager.RaiseEventOthers(SettingsEvent, LoqSettings.CreateSyncPayload());
    }

    /// <summary>
    /// Payloads of the wrong length are ignored. The flag is true only while ApplySyncPayload runs,
    /// and the finally clears it even when a value fails to convert.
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
        catch (System.Exception ex)
        {
            Debug.LogError("[LOQ Patches] Could not apply host settings: " + ex);
        }
        finally
        {
            syncingSettings = false;
        }
    }

    /// <summary>
    /// Read by BroadcastSettingsAfterEdit, so an edit routed there while a received payload is
    /// being applied is not sent back out.
    /// </summary>
    internal static bool IsSyncingSettings => syncingSettings;

    /// <summary>
    /// Does nothing unless GM_Test is active, input isn't locked and no spawn is already in
    /// progress.
    /// </summary>
    private void CheckDummyKey()
    {
        if (!Input.GetKeyDown(KeyCode.F6))
        {
            return;
        }

        var gm = GM_Test.instance;
        if (gm == null || !gm.gameObject.activeInHierarchy)
        {
            return;
        }

        if (GameManager.lockInput || dummySpawnInProgress)
        {
            return;
        }

        StartCoroutine(SpawnPassiveDummy());
    }

    /// <summary>
    /// Checks for a free slot, asks PlayerAssigner to create a player, then polls for up to 5
    /// unscaled seconds for the player list to grow. The last player in the list is taken as the
    /// dummy. Its PlayerAI components, including inactive ones, are disabled and its input is
    /// reset.
    /// </summary>
    private IEnumerator SpawnPassiveDummy()
    {
        var assigner = PlayerAssigner.instance;
        if (assigner == null || PlayerManager.instance == null
            || PlayerManager.instance.players.Count >= assigner.maxPlayers)
        {
            Logger.LogWarning("Sandbox dummy could not be spawned: the player limit has been reached.");
            Unbound.BuildInfoPopup("No free player slots for another dummy.");
            yield break;
        }

        // Set only after the slot check, so the early exit above leaves F6 usable.
        dummySpawnInProgress = true;
        var playerCountBefore = PlayerManager.instance.players.Count;
        yield return assigner.StartCoroutine(assigner.CreatePlayer(null, true));

        var wait = 0f;
        while (PlayerManager.instance.players.Count <= playerCountBefore && wait < 5f)
        {
            wait += Time.unscaledDeltaTime;
            yield return null;
        }

        if (PlayerManager.instance.players.Count > playerCountBefore)
        {
            var dummy = PlayerManager.instance.players[PlayerManager.instance.players.Count - 1];
            foreach (var ai in dummy.GetComponentsInChildren<PlayerAI>(true))
            {
                ai.enabled = false;
            }
            dummy.data.input.ResetInput();
            Logger.LogInfo($"Spawned passive Sandbox dummy with player ID {dummy.playerID}.");
            Unbound.BuildInfoPopup("Passive dummy spawned.");
        }
        else
        {
            Logger.LogWarning("Sandbox dummy spawn did not create a player.");
            Unbound.BuildInfoPopup("Dummy spawn failed. Check BepInEx/LogOutput.log.");
        }
        dummySpawnInProgress = false;
    }

    /// <summary>
    /// Only a boxed int in the first argument is accepted, and any other payload is dropped.
    /// </summary>
    private static void OnRewardPickRequested(object[] args)
    {
        if (args == null || args.Length == 0 || !(args[0] is int playerId))
        {
            return;
        }

        PendingRewardPicks.Enqueue(playerId);
    }

    /// <summary>
    /// Yields through the wrapped pick first, so reward picks begin only after it completes. The
    /// queue is then drained only during an active arms-race pick phase with no battle ongoing. For
    /// each id it waits up to 10 s for the reward cards and up to 10 s for the card choice objects.
    /// If either is still missing, the id has already been dequeued and is skipped.
    /// </summary>
    internal IEnumerator ContinueCardPickWithPendingRewards(IEnumerator normalPick)
    {
        if (normalPick != null)
        {
            while (normalPick.MoveNext())
            {
                yield return normalPick.Current;
            }
        }

        var arms = GM_ArmsRace.instance;
        if (rewardPickRunning || PendingRewardPicks.Count == 0 || arms == null
            || !arms.gameObject.activeInHierarchy || !arms.pickPhase
            || GameManager.instance == null || GameManager.instance.battleOngoing)
        {
            yield break;
        }

        rewardPickRunning = true;
        while (PendingRewardPicks.Count > 0)
        {
            var playerId = PendingRewardPicks.Dequeue();

            var wait = 0f;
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
                yield return Instance.StartCoroutine(RewardCards.ShowRewardChoice(playerId));
            }
        }
        rewardPickRunning = false;
    }

    /// <summary>
    /// Sends only from the authority, with at least RequiredPlayers players and the reward cards
    /// ready. Receivers queue the id through OnRewardPickRequested.
    /// </summary>
    internal static void AwardKillReward(int playerId)
    {
        if (!IsAuthority || !HasEnoughPlayers || !RewardCards.Ready)
        {
            return;
        }

        NetworkingManager.RaiseEvent(RewardEvent, new object[] { playerId });
    }

    /// <summary>
    /// Called by LoqSettings.SetIfHost after a menu edit is stored.
    /// </summary>
    internal static void BroadcastSettingsAfterEdit()
    {
        if (!IsSyncingSettings)
        {
            BroadcastSettings();
        }
    }
}
