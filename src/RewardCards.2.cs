/*
 * Builds and tracks the nine reward cards, keeps their titles, descriptions and stat values in
 * step with each RewardKind, and runs a pick that offers only those cards. Register must be called
 * first; each BuildCard callback passes its CardInfo to Add, which stores it and writes the card's
 * values. ShowRewardChoice does nothing until all nine are stored. It then swaps them into
 * CardChoice for one pick and puts the previous pool back afterwards. The bonus numbers appear
 * both in Description and in RefreshCard, so they must be changed together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib.Cards;
using UnityEngine;

namespace IxdaNo
{
    /// <summary>
    /// Has nine members, matching the nine card classes, the nine Register calls and the count of 9
    /// checked by Ready.
    /// </summary>
    internal enum RewardKind
    {
        Damage,
        Speed,
        Health,
        AttackSpeed,
        ReloadSpeed,
        Ammo,
        Regeneration,
        BlockCooldown,
        BulletSpeed
    }

    internal static class RewardCards
    {
        /// <summary>
        /// Maps each kind to its built card; a second callback for the same kind replaces the
        /// stored entry.
        /// </summary>
        private static readonly Dictionary<RewardKind, CardInfo> Cards = new Dictionary<RewardKind, CardInfo>();
        /// <summary>
        /// Holds each distinct card once, in the order the callbacks arrived, and becomes the pool
        /// shown by ShowRewardChoice.
        /// </summary>
        private static readonly List<CardInfo> OrderedCards = new List<CardInfo>();
        private static int builtCount;

        /// <summary>
        /// Both counts must reach 9, so one card that fails to build keeps the reward pick
        /// disabled.
        /// </summary>
        internal static bool Ready { get { return builtCount == 9 && OrderedCards.Count == 9; } }

        internal static void Register()
        {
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

        private static void Add(RewardKind kind, CardInfo info)
        {
            // A null card is logged and skipped, which leaves builtCount below 9 and Ready false.
            if (info == null)
            {
                Debug.LogError("[Corvin's LOQ Patches] A reward card failed to register: " + kind);
                return;
            }
            Cards[kind] = info;
            // The Contains check stops a repeated callback with the same card from being counted
            // twice or listed twice.
            if (!OrderedCards.Contains(info))
            {
                OrderedCards.Add(info);
                builtCount++;
            }
            RefreshCard(info, kind);
        }

        internal static string Title(RewardKind kind)
        {
            switch (kind)
            {
                case RewardKind.Damage: return "LOQ: Damage";
                case RewardKind.Speed: return "LOQ: Speed";
                case RewardKind.Health: return "LOQ: Health";
                case RewardKind.AttackSpeed: return "LOQ: Attack Speed";
                case RewardKind.ReloadSpeed: return "LOQ: Quick Reload";
                case RewardKind.Ammo: return "LOQ: Extra Ammo";
                case RewardKind.Regeneration: return "LOQ: Regeneration";
                case RewardKind.BlockCooldown: return "LOQ: Quick Block";
                // Any value without its own case, BulletSpeed included, falls through to the
                // bullet speed title.
                default: return "LOQ: Bullet Speed";
            }
        }

        internal static string Description(RewardKind kind)
        {
            switch (kind)
            {
                // The "0.#" format drops a zero fraction, so 15 is shown as "15" and the text
                // reads "Increase damage by 15%."
                case RewardKind.Damage: return "Increase damage by " + 15f.ToString("0.#") + "%.";
                case RewardKind.Speed: return "Increase movement speed by " + 15f.ToString("0.#") + "%.";
                case RewardKind.Health: return "Increase maximum health by " + 20f.ToString("0.#") + "%.";
                case RewardKind.AttackSpeed: return "Increase attack speed by " + 25f.ToString("0.#") + "%.";
                case RewardKind.ReloadSpeed: return "Reload " + 15f.ToString("0.#") + "% faster.";
                case RewardKind.Ammo: return "Gain " + 1 + " ammo.";
                case RewardKind.Regeneration: return "Regenerate " + 3f.ToString("0.##") + " health per second.";
                case RewardKind.BlockCooldown: return "Reduce block cooldown by " + 0.35f.ToString("0.##") + " seconds.";
                default: return "Increase bullet speed by " + 20f.ToString("0.#") + "%.";
            }
        }

        internal static IEnumerator ShowRewardChoice(int playerId)
        {
            // Gives up quietly when the cards are incomplete or either choice singleton is
            // missing.
            if (!Ready || CardChoice.instance == null || CardChoiceVisuals.instance == null) yield break;
            // Rewrites every card's text and stats before display, so they match Title,
            // Description and RefreshCard.
            RefreshAllCards();
            CardInfo[] originalCards = CardChoice.instance.cards;
            // The normal pool is replaced with only the reward cards so the pick offers nothing
            // else.
            CardChoice.instance.cards = OrderedCards.ToArray();
            CardChoiceVisuals.instance.Show(playerId, true);
            // Waits for one pick by this player; the saved pool is put back only after this
            // returns.
            yield return CardChoice.instance.DoPick(1, playerId, PickerType.Player);
            CardChoice.instance.cards = originalCards;
        }

        internal static void RefreshAllCards()
        {
            // Iterates over a copy of the dictionary's entries.
            foreach (KeyValuePair<RewardKind, CardInfo> pair in Cards.ToArray()) RefreshCard(pair.Value, pair.Key);
        }

        private static void RefreshCard(CardInfo info, RewardKind kind)
        {
            info.cardName = Title(kind);
            info.cardDestription = Description(kind);
            // Lets a player hold the same reward card more than once.
            info.allowMultiple = true;

            // Every stat is reset to neutral before the switch, so a card keeps only the bonus for
            // its own kind.
            Gun gun = info.GetComponent<Gun>();
            if (gun != null)
            {
                gun.damage = 1f;
                gun.attackSpeed = 1f;
                gun.reloadTime = 1f;
                gun.ammo = 0;
                gun.projectileSpeed = 1f;
            }
            CharacterStatModifiers stats = info.GetComponent<CharacterStatModifiers>();
            if (stats != null)
            {
                stats.movementSpeed = 1f;
                stats.health = 1f;
                stats.regen = 0f;
            }
            // Passing true also finds a Block on an inactive child object.
            Block block = info.GetComponentInChildren<Block>(true);
            if (block != null) block.cdAdd = 0f;

            switch (kind)
            {
                case RewardKind.Damage: if (gun != null) gun.damage = 1f + Percent(15f); break;
                case RewardKind.Speed: if (stats != null) stats.movementSpeed = 1f + Percent(15f); break;
                case RewardKind.Health: if (stats != null) stats.health = 1f + Percent(20f); break;
                case RewardKind.AttackSpeed: if (gun != null) gun.attackSpeed = 1f + Percent(25f); break;
                // Reload gets faster by shrinking the time multiplier: 1 / (1 + 0.15) is about
                // 0.87.
                case RewardKind.ReloadSpeed: if (gun != null) gun.reloadTime = 1f / (1f + Percent(15f)); break;
                case RewardKind.Ammo: if (gun != null) gun.ammo = Mathf.Max(0, 1); break;
                case RewardKind.Regeneration: if (stats != null) stats.regen = Mathf.Max(0f, 3f); break;
                // Negated so the cooldown drops: cdAdd becomes -0.35 seconds.
                case RewardKind.BlockCooldown: if (block != null) block.cdAdd = -Mathf.Max(0f, 0.35f); break;
                case RewardKind.BulletSpeed: if (gun != null) gun.projectileSpeed = 1f + Percent(20f); break;
            }
        }

        /// <summary>
        /// Turns a percentage into a fraction and clamps negatives to zero, so Percent(15) is 0.15
        /// and Percent(-5) is 0.
        /// </summary>
        private static float Percent(float value) { return Mathf.Max(0f, value) / 100f; }
    }
}
