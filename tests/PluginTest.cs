/*
 * Tests never run in parallel because the plug-in, the Photon flags and the settings are all
 * static. Objects alive right after start-up are recorded in Kept and survive every Dispose, while
 * any later object is destroyed. The helpers below drive time, spawning, damage and card picks, so
 * tests only set values and assert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdaNo.Tests;

/// <summary>
/// Starts the plug-in once, as the host does (it keeps static state, like in the game), and gives
/// each test a fresh round: an offline game with default settings and cleared plug-in records.
/// </summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// These objects exist once the plug-in has started; Dispose spares them so the plug-in
    /// survives between tests.
    /// </summary>
    private static readonly HashSet<GameObject> Kept;
    protected readonly GameObject World = new("World");

    static PluginTest()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // One 0.01 s step lets the plug-in run its start-up before the survivors are recorded.
        Engine.Step(0.01f);
        Kept = Engine.Objects.ToHashSet();
    }

    protected PluginTest()
    {
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = GameManager.lockInput = false;
        PhotonNetwork.CurrentRoom.PlayerCount = 0;
        // These are the defaults every test starts from; the latency window of 0 means hits land
        // at once unless a test opens it.
        LoqSettings.KillsPerReward.Value = 4;
        LoqSettings.DamageThresholdPercent.Value = 50f;
        LoqSettings.AntiBlockEnabled.Value = LoqSettings.AntiSilenceEnabled.Value = true;
        LoqSettings.BulletBounceLimit.Value = 5;
        LoqSettings.FriendlyDamageMultiplier.Value = 1f;
        LoqSettings.BlockLatencyWindowMs.Value = 0;
        World.AddComponent<PlayerManager>();
        World.AddComponent<PlayerAssigner>();
        World.AddComponent<GameManager>();
        // Loading the main menu also clears the plug-in's block records and pending picks, as
        // StartTests checks.
        SceneManager.LoadScene("MainMenu");
        NetworkingManager.Sent.Clear();
        Unbound.Popups.Clear();
    }

    public void Dispose()
    {
        // The objects are copied to an array first, so the loop does not enumerate Engine.Objects
        // while it changes.
        foreach (var gameObject in Engine.Objects.Where(o => !Kept.Contains(o)).ToArray()) UnityEngine.Object.Destroy(gameObject);
    }

    protected static void Wait(float seconds, float step = 0.05f)
    {
        // The 0.0001 s slack keeps float drift from adding a step: Wait(1f) with 0.05 s steps runs
        // 20 steps, not 21.
        for (var time = 0f; time < seconds - 0.0001f; time += step) Engine.Step(step);
    }

    protected static Player Spawn()
    {
        var assigner = PlayerAssigner.instance;
        // CreatePlayer runs as a coroutine, so two 0.01 s steps let it finish before the newest
        // player, the last in the list, is returned.
        assigner.StartCoroutine(assigner.CreatePlayer(null));
        Wait(0.02f, 0.01f);
        return PlayerManager.instance.players[^1];
    }

    protected static void Hit(Player victim, float damage, Player by) =>
        victim.GetComponent<HealthHandler>().DoDamage(new Vector2(damage, 0f), default, default, null, by);

    protected static List<(string Name, object[] Data)> Sent(string name) =>
        NetworkingManager.Sent.Where(e => e.Name == name).ToList();

    /// <summary>The arms race's pick phase, with a normal deck of one card.</summary>
    protected CardChoice PickPhase()
    {
        World.AddComponent<CardChoiceVisuals>();
        World.AddComponent<GM_ArmsRace>().pickPhase = true;
        var choice = World.AddComponent<CardChoice>();
        choice.cards = new[] { World.AddComponent<CardInfo>() };
        return choice;
    }

    protected static void Pick(CardChoice choice, Player player)
    {
        // Starts one pick for the player and gives the coroutine 0.1 s, in 0.01 s steps, to offer
        // its cards.
        choice.StartCoroutine(choice.DoPick(1, player.playerID, PickerType.Player));
        Wait(0.1f, 0.01f);
    }
}
