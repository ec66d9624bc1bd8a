/*
 * Holds the mod's BepInEx config entries and resolves which values are in effect. The host and
 * offline players read their own clamped config, while non-master clients in an online room read
 * the values last received from the host, or built-in defaults until a payload arrives. The host
 * packs the effective values into a seven-element payload and a pipe-joined signature that Plugin
 * sends and compares, and clients unpack it with ApplySyncPayload. The UnboundLib menu built here
 * writes every edit through SetIfHost, so values change only for a player allowed to edit, and
 * each stored edit asks Plugin to rebroadcast.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxdaNo;

internal static class LoqSettings
{
    /// <summary>
    /// Must equal the number of elements CreateSyncPayload returns, because Plugin drops received
    /// payloads of any other length.
    /// </summary>
    internal const int SyncValueCount = 7;
    /// <summary>
    /// Minimum local player count for kill rewards, checked by Plugin.HasEnoughPlayers.
    /// </summary>
    internal const int RequiredPlayers = 3;
    private const int DefaultBulletBounceLimit = 5;
    private const float DefaultFriendlyDamageMultiplier = 1f;

    internal const float DamageBuff = 15f;
    internal const float SpeedBuff = 15f;
    internal const float HealthBuff = 20f;
    internal const float AttackSpeedBuff = 25f;
    internal const float ReloadSpeedBuff = 15f;
    internal const int AmmoBuff = 1;
    internal const float RegenBuff = 3f;
    internal const float BlockCooldownBuff = 0.35f;
    internal const float BulletSpeedBuff = 20f;

    internal static ConfigEntry<int> KillsPerReward;
    internal static ConfigEntry<float> DamageThresholdPercent;
    internal static ConfigEntry<bool> AntiBlockEnabled;
    internal static ConfigEntry<bool> AntiSilenceEnabled;
    internal static ConfigEntry<int> BulletBounceLimit;
    internal static ConfigEntry<float> FriendlyDamageMultiplier;
    internal static ConfigEntry<int> BlockLatencyWindowMs;

    /// <summary>
    /// Set once a host payload has been applied, and until then clients fall back to the defaults
    /// below. These host fields are read only when UseHostSettings is true.
    /// </summary>
    private static bool hasHostSettings;
    private static int hostKillsPerReward = 4;
    private static float hostDamageThresholdPercent = 50f;
    private static bool hostAntiBlockEnabled = true;
    private static bool hostAntiSilenceEnabled = true;
    private static int hostBulletBounceLimit = DefaultBulletBounceLimit;
    private static float hostFriendlyDamageMultiplier = DefaultFriendlyDamageMultiplier;
    private static int hostBlockLatencyWindowMs;

    /// <summary>
    /// True only for a non-master client in an online room, so offline play, play outside a room
    /// and the host all use local config.
    /// </summary>
    private static bool UseHostSettings =>
        PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient;

    /// <summary>
    /// The local path clamps the config to 1..20, so a stored 0 yields 1 and 25 yields 20. The
    /// client path returns the host value, or 4 before any payload.
    /// </summary>
    internal static int EffectiveKillsPerReward
    {
        get
        {
            if (!UseHostSettings)
            {
                return Mathf.Clamp(KillsPerReward.Value, 1, 20);
            }

            return hasHostSettings ? hostKillsPerReward : 4;
        }
    }

    internal static float EffectiveDamageThresholdPercent
    {
        get
        {
            if (!UseHostSettings)
            {
                return Mathf.Clamp(DamageThresholdPercent.Value, 1f, 100f);
            }

            return hasHostSettings ? hostDamageThresholdPercent : 50f;
        }
    }

    /// <summary>
    /// A client that has no host settings yet treats the protection as enabled. Otherwise the local
    /// config value is used as is, with no clamping.
    /// </summary>
    internal static bool EffectiveAntiBlockEnabled =>
        UseHostSettings ? !hasHostSettings || hostAntiBlockEnabled : AntiBlockEnabled.Value;

    internal static bool EffectiveAntiSilenceEnabled =>
        UseHostSettings ? !hasHostSettings || hostAntiSilenceEnabled : AntiSilenceEnabled.Value;

    internal static int EffectiveBulletBounceLimit
    {
        get
        {
            if (!UseHostSettings)
            {
                return Mathf.Clamp(BulletBounceLimit.Value, 0, 50);
            }

            return hasHostSettings ? hostBulletBounceLimit : DefaultBulletBounceLimit;
        }
    }

    /// <summary>
    /// Clamped to 0..2, the same range as the menu slider and ApplySyncPayload.
    /// </summary>
    internal static float EffectiveFriendlyDamageMultiplier
    {
        get
        {
            if (!UseHostSettings)
            {
                return Mathf.Clamp(FriendlyDamageMultiplier.Value, 0f, 2f);
            }

            return hasHostSettings ? hostFriendlyDamageMultiplier : DefaultFriendlyDamageMultiplier;
        }
    }

    /// <summary>
    /// Until the host's window arrives, a client uses 0 ms.
    /// </summary>
    internal static int EffectiveBlockLatencyWindowMs
    {
        get
        {
            if (!UseHostSettings)
            {
                return Mathf.Clamp(BlockLatencyWindowMs.Value, 0, 50);
            }

            return hasHostSettings ? hostBlockLatencyWindowMs : 0;
        }
    }

    /// <summary>
    /// Must run before any Effective property or menu code reads an entry, since the entries are
    /// null until bound. Plugin.Awake calls it first.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        KillsPerReward = config.Bind(
            "Kill Incentivizer",
            "Kills per reward",
            4,
            "Qualifying kills required for each reward.");
        DamageThresholdPercent = config.Bind(
            "Kill Incentivizer",
            "Damage required percent",
            50f,
            "Damage required against a victim's max health. The killer must deal more than this amount.");

        AntiBlockEnabled = config.Bind("Anti Block Abuse", "Enabled", true, "Enforce the fixed block limits.");
        AntiSilenceEnabled = config.Bind("Anti Silence Abuse", "Enabled", true, "Enforce the fixed silence limits.");
        BulletBounceLimit = config.Bind(
            "Anti Bounce Abuse",
            "Maximum bullet bounces",
            DefaultBulletBounceLimit,
            "Hard maximum number of times each bullet can bounce.");
        FriendlyDamageMultiplier = config.Bind(
            "Friendly Damage",
            "Damage multiplier",
            DefaultFriendlyDamageMultiplier,
            "Multiplier for damage dealt to yourself or a teammate.");
        BlockLatencyWindowMs = config.Bind(
            "Block Latency Fixer",
            "Block grace window (ms)",
            0,
            "Wait this many milliseconds after a bullet hit before deciding whether the hit was blocked.");
    }

    internal static void RegisterMenu()
    {
        Unbound.RegisterMenu("LOQ Patches", () => { }, BuildMenu, null, true);
    }

    /// <summary>
    /// The element order is the wire format, because ApplySyncPayload reads the same indexes, so
    /// reorder both together. Most elements are clamped effective values, but the two toggles are
    /// taken straight from config.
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
            EffectiveFriendlyDamageMultiplier,
            EffectiveBlockLatencyWindowMs
        };
    }

    /// <summary>
    /// Each value is converted with the invariant culture so the string does not depend on locale.
    /// For example, the defaults give "4|50|True|True|5|1|0". Plugin compares it every frame to
    /// detect a change.
    /// </summary>
    internal static string CreateSyncSignature()
    {
        return string.Join("|", CreateSyncPayload().Select(value =>
            System.Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Writes the host values into the local config entries and then into the host fields, clamping
    /// each to the same ranges as the Effective properties. A value of the wrong type makes Convert
    /// throw, which Plugin catches. Entries written before the failing one keep their new values,
    /// and hasHostSettings is left as it was.
    /// </summary>
    internal static void ApplySyncPayload(object[] values)
    {
        KillsPerReward.Value = Mathf.Clamp(System.Convert.ToInt32(values[0]), 1, 20);
        DamageThresholdPercent.Value = Mathf.Clamp(System.Convert.ToSingle(values[1]), 1f, 100f);
        AntiBlockEnabled.Value = System.Convert.ToBoolean(values[2]);
        AntiSilenceEnabled.Value = System.Convert.ToBoolean(values[3]);
        BulletBounceLimit.Value = Mathf.Clamp(System.Convert.ToInt32(values[4]), 0, 50);
        FriendlyDamageMultiplier.Value = Mathf.Clamp(System.Convert.ToSingle(values[5]), 0f, 2f);
        BlockLatencyWindowMs.Value = Mathf.Clamp(System.Convert.ToInt32(values[6]), 0, 50);

        hostKillsPerReward = Mathf.Clamp(KillsPerReward.Value, 1, 20);
        hostDamageThresholdPercent = Mathf.Clamp(DamageThresholdPercent.Value, 1f, 100f);
        hostAntiBlockEnabled = AntiBlockEnabled.Value;
        hostAntiSilenceEnabled = AntiSilenceEnabled.Value;
        hostBulletBounceLimit = Mathf.Clamp(BulletBounceLimit.Value, 0, 50);
        hostFriendlyDamageMultiplier = Mathf.Clamp(FriendlyDamageMultiplier.Value, 0f, 2f);
        hostBlockLatencyWindowMs = Mathf.Clamp(BlockLatencyWindowMs.Value, 0, 50);
        // Set last, so a payload that throws partway through leaves the client on whatever values
        // it was using before.
        hasHostSettings = true;
    }

    /// <summary>
    /// Sliders and toggles show the config value at the time the menu is built. Their callbacks go
    /// through SetIfHost, so on a non-host client in a room the widgets move but nothing is stored.
    /// </summary>
    private static void BuildMenu(GameObject menu)
    {
        MenuHandler.CreateText("Kill Incentivizer", menu, out _, 36, true);
        SliderInt("Kills needed per reward", menu, KillsPerReward, 1f, 20f);
        SliderFloat("Damage needed (% max health)", menu, DamageThresholdPercent, 1f, 100f, 1f);

        MenuHandler.CreateText("Abuse limits", menu, out _, 36, true);
        MenuHandler.CreateToggle(
            AntiBlockEnabled.Value,
            "Anti Block Abuse",
            menu,
            value => SetIfHost(AntiBlockEnabled, value),
            25,
            false);
        MenuHandler.CreateToggle(
            AntiSilenceEnabled.Value,
            "Anti Silence Abuse",
            menu,
            value => SetIfHost(AntiSilenceEnabled, value),
            25,
            false);
        MenuHandler.CreateText("Anti Bounce Abuse", menu, out _, 36, true);
        SliderInt("Maximum bullet bounces", menu, BulletBounceLimit, 0f, 50f);
        MenuHandler.CreateText("Friendly Damage", menu, out _, 36, true);
        SliderFriendlyDamage(menu);
        MenuHandler.CreateText("Block Latency Fixer", menu, out _, 36, true);
        SliderInt("Block grace window (ms)", menu, BlockLatencyWindowMs, 0f, 50f);

        MenuHandler.CreateText(
            "Kill rewards require 3+ players. Anti-abuse patches also apply in 2-player matches. In Sandbox, press F6 to spawn a passive dummy.",
            menu,
            out _,
            24,
            false);
    }

    /// <summary>
    /// Rounds the slider's float to the nearest integer and clamps it to the rounded bounds, so 4.6
    /// stores 5. The label keeps the value from when the menu was built.
    /// </summary>
    private static void SliderInt(
        string label,
        GameObject menu,
        ConfigEntry<int> entry,
        float min,
        float max)
    {
        MenuHandler.CreateSlider(
            label + ": " + entry.Value,
            menu,
            22,
            min,
            max,
            entry.Value,
            value => SetIfHost(
                entry,
                Mathf.Clamp(Mathf.RoundToInt(value), Mathf.RoundToInt(min), Mathf.RoundToInt(max))),
            out _,
            true);
    }

    /// <summary>
    /// Snaps to the nearest multiple of step before clamping: with step 1, 37.6 becomes 38.
    /// </summary>
    private static void SliderFloat(
        string label,
        GameObject menu,
        ConfigEntry<float> entry,
        float min,
        float max,
        float step)
    {
        MenuHandler.CreateSlider(
            label + ": " + entry.Value.ToString("0.##"),
            menu,
            22,
            min,
            max,
            entry.Value,
            value => SetIfHost(entry, Mathf.Clamp(Mathf.Round(value / step) * step, min, max)),
            out _);
    }

    /// <summary>
    /// Rounds to hundredths, so 1.237 becomes 1.24, and the label shows two decimals with an x
    /// suffix.
    /// </summary>
    private static void SliderFriendlyDamage(GameObject menu)
    {
        MenuHandler.CreateSlider(
            "Damage multiplier: " + FriendlyDamageMultiplier.Value.ToString("0.00") + "x",
            menu,
            22,
            0f,
            2f,
            FriendlyDamageMultiplier.Value,
            value => SetIfHost(
                FriendlyDamageMultiplier,
                Mathf.Clamp(Mathf.Round(value * 100f) / 100f, 0f, 2f)),
            out _);
    }

    /// <summary>
    /// Single write path for menu edits. It drops the value when CanEditSettings is false,
    /// otherwise stores it and asks Plugin to rebroadcast, which does nothing offline or outside a
    /// room.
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
