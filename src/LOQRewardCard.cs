/*
 * Defines a reward card base class and nine concrete cards, one per RewardKind, that share title,
 * description, stat reset and presentation logic. Each subclass only supplies its Kind, which the
 * base passes to RewardCards to get the card text. SetupCard leaves every stat component at a
 * neutral value, and RewardCards.RefreshCard later writes the single bonus for that kind onto the
 * built card.
 */
using UnboundLib.Cards;
using UnityEngine;

namespace IxdaNo
{
    internal abstract class LOQRewardCard : CustomCard
    {
        /// <summary>
        /// Selects which entry of RewardCards.Title and RewardCards.Description this card shows.
        /// </summary>
        protected abstract RewardKind Kind { get; }
        protected override string GetTitle() { return RewardCards.Title(Kind); }
        protected override string GetDescription() { return RewardCards.Description(Kind); }
        protected override CardInfoStat[] GetStats() { return new CardInfoStat[0]; }
        protected override CardInfo.Rarity GetRarity() { return CardInfo.Rarity.Common; }
        protected override GameObject GetCardArt() { return null; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
        public override string GetModName() { return "Corvin's LOQ Patches"; }
        /// <summary>
        /// Returning false marks the card as not enabled, so these cards are reached through
        /// RewardCards.ShowRewardChoice, which puts them into the choice pool directly.
        /// </summary>
        public override bool GetEnabled() { return false; }

        /// <summary>
        /// Multipliers are set to 1 and additive values to 0, so a card built from this setup
        /// changes nothing until RewardCards.RefreshCard applies its one bonus. Each component is
        /// null-checked because a card may lack it.
        /// </summary>
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers stats, Block block)
        {
            if (gun != null)
            {
                gun.damage = 1f; gun.attackSpeed = 1f; gun.reloadTime = 1f; gun.ammo = 0; gun.projectileSpeed = 1f;
            }
            if (stats != null) { stats.movementSpeed = 1f; stats.health = 1f; stats.regen = 0f; }
            if (block != null) block.cdAdd = 0f;
        }

        /// <summary>
        /// Left empty because the bonus lives in the component values set on the card, not in code
        /// run when the card is added.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats) { }
    }

    internal sealed class DamageRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.Damage; } } }
    internal sealed class SpeedRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.Speed; } } }
    internal sealed class HealthRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.Health; } } }
    internal sealed class AttackSpeedRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.AttackSpeed; } } }
    internal sealed class ReloadSpeedRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.ReloadSpeed; } } }
    internal sealed class AmmoRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.Ammo; } } }
    internal sealed class RegenerationRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.Regeneration; } } }
    internal sealed class BlockCooldownRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.BlockCooldown; } } }
    internal sealed class BulletSpeedRewardCard : LOQRewardCard { protected override RewardKind Kind { get { return RewardKind.BulletSpeed; } } }
}
