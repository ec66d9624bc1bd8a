/*
 * Tests the LOQ Patches settings menu and how settings travel between host and clients. Menu
 * controls write into LoqSettings, a client in a room cannot edit, the master sends all values as
 * one IxdaNo_SettingsSync event, and a client clamps a received payload before using it. Values in
 * use are read through the Effective properties, which reflect the host's payload once one is
 * taken.
 */
using System.Linq;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxdaNo.Tests;

public class SettingsTests : PluginTest
{
    private const string SettingsEvent = "IxdaNo_SettingsSync";

    /// <summary>
    /// Builds the registered menu into a fresh object so its controls can be found by name.
    /// </summary>
    private static GameObject Menu()
    {
        var menu = new GameObject("Menu");
        Unbound.Menus.Single(m => m.Name == "LOQ Patches").Build(menu);
        return menu;
    }

    private static T Control<T>(GameObject menu, string label) where T : Component =>
        menu.transform.GetComponentsInChildren<T>().Single(control => control.name.StartsWith(label));

    private static void InRoom(bool master)
    {
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = master;
    }

    [Fact]
    public void Menu_builds_its_controls_and_stores_a_users_edits()
    {
        var menu = Menu();
        Assert.Equal(6, menu.transform.GetComponentsInChildren<TextMeshProUGUI>().Length);
        Assert.Equal(2, menu.transform.GetComponentsInChildren<Toggle>().Length);
        Assert.Equal(5, menu.transform.GetComponentsInChildren<Slider>().Length);
        // The kills slider stores 7.4 as the whole number 7.
        Control<Slider>(menu, "Kills needed per reward").value = 7.4f;
        Assert.Equal(7, LoqSettings.KillsPerReward.Value);
        // Turning Anti Block Abuse off through its toggle removes the 2.5 s cooldown floor.
        Control<Toggle>(menu, "Anti Block Abuse").isOn = false;
        var block = World.AddComponent<Block>();
        block.cooldown = 1f;
        Assert.Equal(1f, block.Cooldown());
    }

    [Fact]
    public void In_a_room_only_the_master_edits_settings_and_sends_them()
    {
        var menu = Menu();
        InRoom(master: false);
        Control<Slider>(menu, "Maximum bullet bounces").value = 3f;
        // A non-master client's edit leaves the limit at its default of 5 and sends nothing.
        Assert.Equal(5, LoqSettings.BulletBounceLimit.Value);
        Assert.Empty(NetworkingManager.Sent);
        InRoom(master: true);
        Control<Slider>(menu, "Maximum bullet bounces").value = 3f;
        Assert.Equal(3, LoqSettings.BulletBounceLimit.Value);
        // The bounce limit is the fifth value of the payload, at index 4.
        Assert.Equal(3, Sent(SettingsEvent).Single().Data[4]);
    }

    [Fact]
    public void Master_sends_its_settings_once_and_again_when_players_or_settings_change()
    {
        InRoom(master: true);
        PhotonNetwork.CurrentRoom.PlayerCount = 5;
        Wait(0.03f, 0.01f);
        // Becoming master in a room with players sends the settings once, with one value per
        // synced setting.
        Assert.Equal(LoqSettings.SyncValueCount, Sent(SettingsEvent).Single().Data.Length);
        LoqSettings.FriendlyDamageMultiplier.Value = 0.5f;
        Engine.Step(0.01f);
        PhotonNetwork.CurrentRoom.PlayerCount = 6;
        Wait(0.03f, 0.01f);
        // The settings change sends a second time and the new player count a third; the second
        // payload carries 0.5 at index 5.
        Assert.Equal(3, Sent(SettingsEvent).Count);
        Assert.Equal(0.5f, Sent(SettingsEvent)[1].Data[5]);
    }

    [Fact]
    public void Client_takes_the_hosts_clamped_settings_and_ignores_a_payload_of_another_length()
    {
        InRoom(master: false);
        // The payload order is kills per reward, damage threshold percent, anti-block,
        // anti-silence, bounce limit, friendly multiplier and latency window in ms.
        NetworkingManager.Receive(SettingsEvent, new object[] { 2, 40f, true, false, 3, 0.5f, 20 });
        Assert.Equal(3, LoqSettings.EffectiveBulletBounceLimit);
        Assert.Equal(0.5f, LoqSettings.EffectiveFriendlyDamageMultiplier);
        Assert.False(LoqSettings.EffectiveAntiSilenceEnabled);
        NetworkingManager.Receive(SettingsEvent, new object[] { 0, 400f, true, true, 99, 5f, 80 });
        // Out-of-range values are clamped: kills 0 to 1, threshold 400 to 100, bounces 99 to 50,
        // multiplier 5 to 2 and window 80 to 50.
        Assert.Equal(new object[] { 1, 100f, 50, 2f, 50 }, new object[] { LoqSettings.EffectiveKillsPerReward,
            LoqSettings.EffectiveDamageThresholdPercent, LoqSettings.EffectiveBulletBounceLimit,
            LoqSettings.EffectiveFriendlyDamageMultiplier, LoqSettings.EffectiveBlockLatencyWindowMs });
        // A six-value payload is ignored, so the limit stays at the 50 taken before.
        NetworkingManager.Receive(SettingsEvent, new object[] { 4, 50f, true, true, 1, 1f });
        Assert.Equal(50, LoqSettings.EffectiveBulletBounceLimit);
    }
}
