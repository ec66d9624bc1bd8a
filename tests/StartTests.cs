/*
 * Checks what plug-in start-up leaves in place: bound settings, the active cooldown patch, both
 * network events, the menu and nine reward cards. It also checks which scene loads clear the
 * plug-in's block records and pending reward picks.
 */
using System.Linq;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine.SceneManagement;
using Xunit;

namespace IxdaNo.Tests;

public class StartTests : PluginTest
{
    [Fact]
    public void Start_binds_settings_applies_patches_and_registers_events_menu_and_cards()
    {
        Assert.All(new object[] { LoqSettings.KillsPerReward, LoqSettings.DamageThresholdPercent, LoqSettings.AntiBlockEnabled,
            LoqSettings.AntiSilenceEnabled, LoqSettings.BulletBounceLimit, LoqSettings.FriendlyDamageMultiplier,
            LoqSettings.BlockLatencyWindowMs }, Assert.NotNull);
        var block = World.AddComponent<Block>();
        block.cooldown = 1f;
        // A 1 s cooldown coming back as 2.5 s shows the block patch is active.
        Assert.Equal(2.5f, block.Cooldown());
        Assert.Contains("IxdaNo_BeginRewardPick", NetworkingManager.Handlers.Keys);
        Assert.Contains("IxdaNo_SettingsSync", NetworkingManager.Handlers.Keys);
        Assert.Contains(Unbound.Menus, menu => menu.Name == "LOQ Patches");
        Assert.Equal(9, CustomCard.Built.Count);
        Assert.True(RewardCards.Ready);
    }

    [Fact]
    public void Menu_or_character_scene_clears_block_records_and_pending_picks_other_scenes_keep_them()
    {
        var player = Spawn();
        var block = player.GetComponent<Block>();
        bool Blocks()
        {
            Wait(1f);
            block.RPCA_DoBlock(false, false, BlockTrigger.BlockTriggerType.Default, false);
            return block.IsBlocking();
        }
        for (var i = 0; i < 4; i++) Blocks();
        SceneManager.LoadScene("Level 3");
        // Four follow-up blocks reach the limit, and a level load keeps that record, so the fifth
        // is refused.
        Assert.False(Blocks());
        SceneManager.LoadScene("CharacterSelect");
        // Loading character select clears the record, so the next block passes.
        Assert.True(Blocks());

        var choice = PickPhase();
        NetworkingManager.Receive(Plugin.RewardEvent, new object[] { player.playerID });
        SceneManager.LoadScene("Level 3");
        Pick(choice, player);
        // A reward received before a level load survives it, so the pick offers the deck and the
        // reward cards, two entries.
        Assert.Equal(2, choice.offered.Count);
        NetworkingManager.Receive(Plugin.RewardEvent, new object[] { player.playerID });
        SceneManager.LoadScene("MainMenu");
        Pick(choice, player);
        // The main menu clears the pending reward, so this pick adds only the deck, taking the
        // count from two to three.
        Assert.Equal(3, choice.offered.Count);
    }
}
