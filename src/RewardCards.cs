/*
 * Builds nine stat-boost cards through UnboundLib and keeps each built CardInfo under its kind.
 * Each card's name, text and stat fields are rewritten to fixed values whenever the card is added
 * or refreshed. Register starts the builds, and each build callback runs Add, which stores the
 * card in a keyed map and an ordered list and counts it. Once nine cards are counted,
 * ShowRewardChoice refreshes them, swaps the choice deck to just these cards for one pick, then
 * restores the previous deck.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib.Cards;
using UnityEngine;

namespace IxdaNo;

enum RewardKind { Damage, Speed, Health, AttackSpeed, ReloadSpeed, Ammo, Regeneration, BlockCooldown, BulletSpeed }

static class RewardCards
{
    /// <summary>
    /// Keyed by kind, so a second card for the same kind replaces the first here; RefreshAllCards
    /// walks this map.
    /// </summary>
    static readonly Dictionary<RewardKind, CardInfo> Cards = new();
    /// <summary>
    /// Holds the cards in the order their callbacks arrived, and that order becomes the deck order
    /// during the pick.
    /// </summary>
    static readonly List<CardInfo> OrderedCards = new();
    /// <summary>
    /// Rises only when a new CardInfo enters OrderedCards, so a repeat of the same CardInfo is not
    /// counted twice.
    /// </summary>
    static int builtCount;

    /// <summary>
    /// A failed build leaves fewer than nine cards, so Ready stays false and ShowRewardChoice does
    /// nothing.
    /// </summary>
    internal static bool Ready => builtCount == 9 && OrderedCards.Count == 9;

    internal static void Register()
    {
        // Each callback receives the built CardInfo, and Add relies on it being passed with the
        // matching kind.
        CustomCard.BuildCard<DamageRewardCard>(info => Add(RewardKind.Damage, info));
        CustomCard.BuildCard<SpeedRewardCard>(info => Add(RewardKind.Speed, info));
        CustomCard.BuildCard<HealthRewardCard>(info => Add(RewardKind.Health, info));
        CustomCard.BuildCard<AttackSpeedRewardCard>(info => Add(RewardKind.AttackSpeed, info));
        CustomCard.BuildCard<ReloadSpeedRewardCard>(info => Add(RewardKind.ReloadSpeed, info));
        CustomCard.BuildCard<AmmoRewardCard>(info => Add(RewardKind.Ammo, info));
        CustomCard.BuildCard<RegenerationRewardCard>(info => Add(RewardKind.Regeneration, info));
        CustomCard.BuildCard<BlockCooldownRewardCard>(info => Add(RewardKind.BlockCooldown, info));
        CustomCard.BuildCard<BulletSpeedRewardCard>(info => Add(RewardKind.BulletSpeed, info));
    }

    static void Add(RewardKind kind, CardInfo info)
    {
        // A null card is logged and skipped, which keeps the count below nine.
        if (info == null)
        {
            Debug.LogError("[Nova's LOQ Patches] A reward card failed to register: " + kind);
            return;
        }

        Cards[kind] = info;
        if (!OrderedCards.Contains(info))
        {
            OrderedCards.Add(info);
            builtCount++;
        }
        // Values are applied right away, so the card already carries its boost before any pick.
        RefreshCard(info, kind);
    }

    /// <summary>
    /// The default arm covers BulletSpeed, so any kind not listed above would also get that title.
    /// </summary>
    internal static string Title(RewardKind kind) => kind switch
    {
        RewardKind.Damage => "LOQ: Damage",
        RewardKind.Speed => "LOQ: Speed",
        RewardKind.Health => "LOQ: Health",
        RewardKind.AttackSpeed => "LOQ: Attack Speed",
        RewardKind.ReloadSpeed => "LOQ: Quick Reload",
        RewardKind.Ammo => "LOQ: Extra Ammo",
        RewardKind.Regeneration => "LOQ: Regeneration",
        RewardKind.BlockCooldown => "LOQ: Quick Block",
        _ => "LOQ: Bullet Speed"
    };

    /// <summary>
    /// The numbers are the LoqSettings constants that RefreshCard applies. For example, "0.#" prints 15 as "15",
    /// and "0.##" prints 0.35 as "0.35".
    /// </summary>
    internal static string Description(RewardKind kind) => kind switch
    {
        RewardKind.Damage => "Increase damage by " + LoqSettings.DamageBuff.ToString("0.#") + "%.",
        RewardKind.Speed => "Increase movement speed by " + LoqSettings.SpeedBuff.ToString("0.#") + "%.",
        RewardKind.Health => "Increase maximum health by " + LoqSettings.HealthBuff.ToString("0.#") + "%.",
        RewardKind.AttackSpeed => "Increase attack speed by " + LoqSettings.AttackSpeedBuff.ToString("0.#") + "%.",
        RewardKind.ReloadSpeed => "Reload " + LoqSettings.ReloadSpeedBuff.ToString("0.#") + "% faster.",
        RewardKind.Ammo => "Gain " + LoqSettings.AmmoBuff + " ammo.",
        RewardKind.Regeneration => "Regenerate " + LoqSettings.RegenBuff.ToString("0.##") + " health per second.",
        RewardKind.BlockCooldown => "Reduce block cooldown by " + LoqSettings.BlockCooldownBuff.ToString("0.##") + " seconds.",
        _ => "Increase bullet speed by " + LoqSettings.BulletSpeedBuff.ToString("0.#") + "%."
    };

    internal static IEnumerator ShowRewardChoice(int playerId)
    {
        // Returns quietly if not ready or if either singleton is missing, so no deck is swapped.
        if (!Ready || CardChoice.instance == null || CardChoiceVisuals.instance == null) yield break;

        RefreshAllCards();
        // The current deck is kept so it can be put back after the pick.
        CardInfo[] originalCards = CardChoice.instance.cards;
        CardChoice.instance.cards = OrderedCards.ToArray();
        CardChoiceVisuals.instance.Show(playerId, true);
        // The deck is restored only after DoPick finishes, so the restore depends on this
        // coroutine running to its end.
        yield return CardChoice.instance.DoPick(1, playerId, PickerType.Player);
        CardChoice.instance.cards = originalCards;
    }

    internal static void RefreshAllCards()
    {
        // Re-applies the fixed values to every registered card, overwriting any later changes to
        // their components.
        foreach (var item in Cards.ToArray()) RefreshCard(item.Value, item.Key);
    }

    static void RefreshCard(CardInfo info, RewardKind kind)
    {
        info.cardName = Title(kind);
        info.cardDestription = Description(kind);
        info.allowMultiple = true;

        // All fields are first set to baseline values (1 for multipliers, 0 for added amounts), so
        // only the chosen kind's field differs.
        var gun = info.GetComponent<Gun>();
        if (gun != null)
        {
            gun.damage = 1f;
            gun.attackSpeed = 1f;
            gun.reloadTime = 1f;
            gun.ammo = 0;
            gun.projectileSpeed = 1f;
        }

        var stats = info.GetComponent<CharacterStatModifiers>();
        if (stats != null)
        {
            stats.movementSpeed = 1f;
            stats.health = 1f;
            stats.regen = 0f;
        }

        // Passing true also finds a Block on an inactive child.
        var block = info.GetComponentInChildren<Block>(true);
        if (block != null) block.cdAdd = 0f;

        // Each case needs its component; if the component is missing, the card keeps only baseline
        // values and no error is raised.
        switch (kind)
        {
            case RewardKind.Damage when gun != null:
                gun.damage = 1f + Percent(LoqSettings.DamageBuff);
                break;
            case RewardKind.Speed when stats != null:
                stats.movementSpeed = 1f + Percent(LoqSettings.SpeedBuff);
                break;
            case RewardKind.Health when stats != null:
                stats.health = 1f + Percent(LoqSettings.HealthBuff);
                break;
            case RewardKind.AttackSpeed when gun != null:
                gun.attackSpeed = 1f + Percent(LoqSettings.AttackSpeedBuff);
                break;
            case RewardKind.ReloadSpeed when gun != null:
                // Reload time is divided rather than reduced: 1 / 1.15 ≈ 0.87, a 15% higher reload
                // rate.
                gun.reloadTime = 1f / (1f + Percent(LoqSettings.ReloadSpeedBuff));
                break;
            case RewardKind.Ammo when gun != null:
                gun.ammo = Mathf.Max(0, LoqSettings.AmmoBuff);
                break;
            case RewardKind.Regeneration when stats != null:
                stats.regen = Mathf.Max(0f, LoqSettings.RegenBuff);
                break;
            case RewardKind.BlockCooldown when block != null:
                // A negative added cooldown shortens blocking; the value comes to -0.35 seconds.
                block.cdAdd = -Mathf.Max(0f, LoqSettings.BlockCooldownBuff);
                break;
            case RewardKind.BulletSpeed when gun != null:
                gun.projectileSpeed = 1f + Percent(LoqSettings.BulletSpeedBuff);
                break;
        }
    }

    /// <summary>
    /// Negative inputs clamp to 0: Percent(15) is 0.15, and Percent(-5) is 0.
    /// </summary>
    static float Percent(float value) => Mathf.Max(0f, value) / 100f;
}

/// <summary>
/// Subclasses supply only Kind, and the title and description come from the shared switches above.
/// </summary>
abstract class LOQRewardCard : CustomCard
{
    protected abstract RewardKind Kind { get; }
    protected override string GetTitle() => RewardCards.Title(Kind);
    protected override string GetDescription() => RewardCards.Description(Kind);
    protected override CardInfoStat[] GetStats() => Array.Empty<CardInfoStat>();
    protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
    protected override GameObject GetCardArt() => null;
    protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    public override string GetModName() => "Nova's LOQ Patches";
    /// <summary>
    /// Returns false for every reward card.
    /// </summary>
    public override bool GetEnabled() => false;

    /// <summary>
    /// Writes the same baseline values as RefreshCard's first steps; only RefreshCard writes the
    /// boost itself.
    /// </summary>
    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers stats, Block block)
    {
        if (gun != null)
        {
            gun.damage = 1f;
            gun.attackSpeed = 1f;
            gun.reloadTime = 1f;
            gun.ammo = 0;
            gun.projectileSpeed = 1f;
        }
        if (stats != null)
        {
            stats.movementSpeed = 1f;
            stats.health = 1f;
            stats.regen = 0f;
        }
        if (block != null) block.cdAdd = 0f;
    }

    /// <summary>
    /// Left empty, so the card's effect comes only from the stat components set on it.
    /// </summary>
    public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
    {
    }
}

/// <summary>
/// Each subclass fixes its kind, and Register pairs each class with the same kind in its Add call.
/// </summary>
sealed class DamageRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.Damage; }
sealed class SpeedRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.Speed; }
sealed class HealthRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.Health; }
sealed class AttackSpeedRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.AttackSpeed; }
sealed class ReloadSpeedRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.ReloadSpeed; }
sealed class AmmoRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.Ammo; }
sealed class RegenerationRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.Regeneration; }
sealed class BlockCooldownRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.BlockCooldown; }
sealed class BulletSpeedRewardCard : LOQRewardCard { protected override RewardKind Kind => RewardKind.BulletSpeed; }
