/*
 * Checks the kill reward: which kills count, that a reward is sent as an event carrying the
 * killer's ID, and that the next pick offers the reward cards after the normal deck. It also
 * checks the nine reward cards' names, texts and stat boosts. Rewards are counted from the events
 * recorded as sent, which the base constructor clears, so each test sees only its own.
 */
using System.Linq;
using UnboundLib.Cards;
using UnityEngine;
using Xunit;

namespace IxdaNo.Tests;

public class RewardTests : PluginTest
{
    private static int Rewards() => Sent(Plugin.RewardEvent).Count;

    [Fact]
    public void Every_second_counted_kill_earns_a_pick_from_the_reward_cards_after_the_normal_pick()
    {
        LoqSettings.KillsPerReward.Value = 2;
        Player killer = Spawn(), other = Spawn(), first = Spawn(), second = Spawn();
        // With four players and 60 of 100 dealt, this kill counts as the first of two, so no
        // reward is sent yet.
        Hit(first, 60f, killer);
        first.GetComponent<HealthHandler>().RPCA_Die_Phoenix(default);
        Assert.Equal(0, Rewards());
        // The killing blow takes the killer's share from 45 to 75 of 100.
        Hit(second, 45f, killer);
        Hit(second, 25f, other);
        Hit(second, 30f, killer);
        Engine.Step(0.01f);
        Assert.True(second.data.dead);
        Assert.Equal(killer.playerID, Sent(Plugin.RewardEvent).Single().Data[0]);

        // The killer's pick offers the normal deck first and the built reward cards second, and
        // the choice holds the normal deck again afterwards.
        var choice = PickPhase();
        var deck = choice.cards;
        Pick(choice, killer);
        Assert.Equal(2, choice.offered.Count);
        Assert.Same(deck, choice.offered[0]);
        Assert.Equal(CustomCard.Built, choice.offered[1]);
        Assert.Same(deck, choice.cards);
    }

    [Fact]
    public void Kills_do_not_count_with_two_players_at_half_damage_or_less_or_without_another_killer()
    {
        // With one kill per reward, any counted death below would send a reward, so zero rewards
        // shows that none counted.
        LoqSettings.KillsPerReward.Value = 1;
        Player a = Spawn(), b = Spawn();
        // Only two players exist at this point, so even a 100-damage kill does not count.
        Hit(b, 100f, a);
        Player c = Spawn(), d = Spawn();
        Hit(c, 50f, d);
        // Now there are four players, but each attacker dealt exactly 50 of 100, which is not more
        // than half.
        Hit(c, 50f, a);
        Hit(d, 60f, a);
        // d dies to damage with no attacker, so a's 60 does not earn the kill.
        Hit(d, 40f, null);
        Hit(a, 60f, Spawn());
        // a finishes itself with 40 damage, so the new player's 60 does not count either.
        Hit(a, 40f, a);
        Engine.Step(0.01f);
        Assert.True(new[] { b, c, d, a }.All(p => p.data.dead));
        Assert.Equal(0, Rewards());
    }

    [Fact]
    public void The_nine_reward_cards_carry_their_titles_descriptions_and_one_boost_each()
    {
        Assert.True(RewardCards.Ready);
        Assert.Equal(new[] { "LOQ: Damage", "LOQ: Speed", "LOQ: Health", "LOQ: Attack Speed", "LOQ: Quick Reload",
            "LOQ: Extra Ammo", "LOQ: Regeneration", "LOQ: Quick Block", "LOQ: Bullet Speed" }, CustomCard.Built.Select(c => c.cardName));
        Assert.Equal(new[] { "Increase damage by 15%.", "Increase movement speed by 15%.", "Increase maximum health by 20%.",
            "Increase attack speed by 25%.", "Reload 15% faster.", "Gain 1 ammo.", "Regenerate 3 health per second.",
            "Reduce block cooldown by 0.35 seconds.", "Increase bullet speed by 20%." }, CustomCard.Built.Select(c => c.cardDestription));
        // Quick Reload stores 1/1.15, about 0.870, as a reload time factor, and the block boost
        // lowers the cooldown by 0.35.
        float[] boosts = { 1.15f, 1.15f, 1.2f, 1.25f, 1f / 1.15f, 1f, 3f, -0.35f, 1.2f };
        for (var i = 0; i < 9; i++)
        {
            var card = CustomCard.Built[i];
            Gun gun = card.GetComponent<Gun>();
            var stats = card.GetComponent<CharacterStatModifiers>();
            // Each stat starts at its neutral value, 1 for factors and 0 for added amounts, and
            // only the card's own stat takes its boost. A card that also changed another stat
            // would fail, within a 0.001 tolerance.
            float[] expected = { 1f, 1f, 1f, 1f, 1f, 0f, 0f, 0f, 1f };
            expected[i] = boosts[i];
            float[] actual = { gun.damage, stats.movementSpeed, stats.health, gun.attackSpeed, gun.reloadTime, gun.ammo,
                stats.regen, card.GetComponentInChildren<Block>(true).cdAdd, gun.projectileSpeed };
            Assert.Equal(expected, actual, (x, y) => System.Math.Abs(x - y) < 0.001f);
        }
    }
}
