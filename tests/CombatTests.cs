/*
 * Exercises the plug-in's combat rules on players spawned by the shared base class: the block
 * cooldown floor, the block rate limit, the silence cap, friendly damage scaling, the bullet
 * bounce limit and the hit delay that lets a late block count. Each test starts from the defaults
 * the base constructor sets, so it changes only the setting it checks. Time passes only through
 * Wait and Engine.Step, so every timed assertion depends on the step sizes chosen.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace IxdaNo.Tests;

public class CombatTests : PluginTest
{
    [Fact]
    public void Anti_block_raises_the_cooldown_to_at_least_two_and_a_half_seconds()
    {
        // With anti-block on by default, a 1 s cooldown is raised to 2.5 s, while a 4 s cooldown
        // that is already above the floor stays as set.
        var block = Spawn().GetComponent<Block>();
        block.cooldown = 1f;
        Assert.Equal(2.5f, block.Cooldown());
        block.cooldown = 4f;
        Assert.Equal(4f, block.Cooldown());
        // Turning the setting off removes the floor, so the same 1 s cooldown comes back
        // unchanged.
        LoqSettings.AntiBlockEnabled.Value = false;
        block.cooldown = 1f;
        Assert.Equal(1f, block.Cooldown());
    }

    [Fact]
    public void Anti_block_refuses_follow_up_blocks_past_four_in_ten_seconds_but_not_a_plain_first_block()
    {
        var block = Spawn().GetComponent<Block>();
        // Each block waits one second first, so five blocks fall well inside the ten-second span.
        bool Blocks(bool firstBlock, BlockTrigger.BlockTriggerType trigger = BlockTrigger.BlockTriggerType.Default)
        {
            Wait(1f);
            block.RPCA_DoBlock(firstBlock, false, trigger, false);
            return block.IsBlocking();
        }
        // The first four follow-up blocks pass, and the fifth within ten seconds is refused.
        for (var i = 0; i < 4; i++) Assert.True(Blocks(false));
        Assert.False(Blocks(false));
        // A first block with the Echo trigger is still refused at the limit, while the plain first
        // block on the next line goes through.
        Assert.False(Blocks(true, BlockTrigger.BlockTriggerType.Echo));
        Assert.True(Blocks(true));
        // Ten more seconds in half-second steps let the earlier blocks leave the span, so a
        // follow-up block passes again.
        Wait(10f, 0.5f);
        Assert.True(Blocks(false));
    }

    [Fact]
    public void Anti_silence_caps_a_silence_at_two_seconds_and_four_seconds_in_ten()
    {
        var data = Spawn().data;
        var silence = data.GetComponent<SilenceHandler>();
        // A 5 s silence is cut to 2 s: the player is still silenced at 1.8 s and free by 2.2 s.
        silence.RPCA_AddSilence(5f);
        Wait(1.8f);
        Assert.True(data.isSilenced);
        Wait(0.4f);
        Assert.False(data.isSilenced);
        silence.RPCA_AddSilence(5f);
        Wait(2.2f);
        Assert.False(data.isSilenced);
        // Two 2 s silences have used the four seconds allowed in ten, so this third one, 4.4 s in,
        // is not applied even for 0.2 s.
        silence.RPCA_AddSilence(5f);
        Wait(0.2f);
        Assert.False(data.isSilenced);
    }

    [Fact]
    public void Without_anti_silence_a_silence_lasts_its_full_time()
    {
        LoqSettings.AntiSilenceEnabled.Value = false;
        var data = Spawn().data;
        data.GetComponent<SilenceHandler>().RPCA_AddSilence(5f);
        Wait(4.8f);
        Assert.True(data.isSilenced);
        Wait(0.4f);
        Assert.False(data.isSilenced);
    }

    [Fact]
    public void Friendly_damage_scales_teammate_and_self_damage_by_the_clamped_multiplier()
    {
        // At 0.5, 40 damage to the teammate and to the shooter itself is halved, leaving 80 of
        // 100, while the enemy takes the full 40.
        LoqSettings.FriendlyDamageMultiplier.Value = 0.5f;
        Player shooter = Spawn(), mate = Spawn(), enemy = Spawn();
        mate.teamID = shooter.teamID;
        Hit(mate, 40f, shooter);
        Hit(shooter, 40f, shooter);
        Hit(enemy, 40f, shooter);
        Assert.Equal(new[] { 80f, 80f, 60f }, new[] { mate.data.health, shooter.data.health, enemy.data.health });
        // A multiplier of 5 is clamped to 2, so 10 damage costs the teammate 20, from 80 to 60.
        LoqSettings.FriendlyDamageMultiplier.Value = 5f;
        Hit(mate, 10f, shooter);
        Assert.Equal(60f, mate.data.health);
        // A negative multiplier leaves the teammate at 60, so it neither damages nor heals.
        LoqSettings.FriendlyDamageMultiplier.Value = -1f;
        Hit(mate, 10f, shooter);
        Assert.Equal(60f, mate.data.health);
    }

    /// <summary>
    /// Builds a bullet moving at (1, 1) with hit and reflect components, plus a screen-edge bounce
    /// on a child object. A null argument adds no PhotonView at all; otherwise the view's IsMine is
    /// set to the argument.
    /// </summary>
    private static GameObject Bullet(bool? viewIsMine)
    {
        var bullet = new GameObject("Bullet");
        if (viewIsMine != null) bullet.AddComponent<PhotonView>().IsMine = viewIsMine.Value;
        bullet.AddComponent<ProjectileHit>();
        bullet.AddComponent<MoveTransform>().velocity = new Vector2(1f, 1f);
        bullet.AddComponent<RayHitReflect>();
        var edge = new GameObject("Edge");
        edge.transform.SetParent(bullet.transform);
        edge.AddComponent<ScreenEdgeBounce>();
        return bullet;
    }

    [Fact]
    public void Bounce_limit_allows_that_many_reflections_of_a_bullet()
    {
        // With a limit of 2, the first two hits are reflected and the third, past the limit, is
        // allowed to continue.
        LoqSettings.BulletBounceLimit.Value = 2;
        var reflect = Bullet(true).GetComponent<RayHitReflect>();
        var results = new[] { reflect.DoHitEffect(new HitInfo()), reflect.DoHitEffect(new HitInfo()), reflect.DoHitEffect(new HitInfo()) };
        Assert.Equal(new[] { HasToReturn.hasToReturn, HasToReturn.hasToReturn, HasToReturn.canContinue }, results);
        // A limit of 0 allows no reflection, so even the first hit continues.
        LoqSettings.BulletBounceLimit.Value = 0;
        Assert.Equal(HasToReturn.canContinue, Bullet(true).GetComponent<RayHitReflect>().DoHitEffect(new HitInfo()));
    }

    [Fact]
    public void Screen_edge_bounce_past_the_limit_destroys_the_bullet_its_owner_holds()
    {
        LoqSettings.BulletBounceLimit.Value = 1;
        // The first edge bounce flips x velocity from 1 to -1; after a reflect hit, the second
        // edge bounce is past the limit of 1.
        GameObject BounceTwice(bool? viewIsMine)
        {
            var bullet = Bullet(viewIsMine);
            bullet.transform.GetComponentInChildren<ScreenEdgeBounce>().DoHit();
            Assert.Equal(-1f, bullet.GetComponent<MoveTransform>().velocity.x);
            bullet.GetComponent<RayHitReflect>().DoHitEffect(new HitInfo());
            bullet.transform.GetComponentInChildren<ScreenEdgeBounce>().DoHit();
            return bullet;
        }
        // Unity's overloaded == makes a destroyed object equal null, so a bullet with its own
        // view, or with no view, is gone.
        Assert.True(BounceTwice(true) == null);
        Assert.True(BounceTwice(null) == null);
        // A bullet whose view belongs to another client is kept, but its x velocity stays at -1,
        // so the second bounce is not applied.
        var remote = BounceTwice(false);
        Assert.True(remote != null);
        Assert.Equal(-1f, remote.GetComponent<MoveTransform>().velocity.x);
        // Two edge bounces with no reflect between them also exceed the limit of 1.
        var edgeOnly = Bullet(true);
        edgeOnly.transform.GetComponentInChildren<ScreenEdgeBounce>().DoHit();
        edgeOnly.transform.GetComponentInChildren<ScreenEdgeBounce>().DoHit();
        Assert.True(edgeOnly == null);
    }

    [Fact]
    public void Block_latency_fixer_holds_a_hit_so_a_late_block_still_counts()
    {
        LoqSettings.BlockLatencyWindowMs.Value = 30;
        Player shooter = Spawn(), target = Spawn();
        // One hit from the shooter costs the target 40 health, as the values below show.
        ProjectileHit Shoot()
        {
            var bullet = Bullet(true).GetComponent<ProjectileHit>();
            bullet.ownPlayer = shooter;
            bullet.Hit(new HitInfo { transform = target.transform });
            return bullet;
        }
        var held = Shoot();
        // Hitting again while the hit is held adds no damage, and the bullet's movement is off
        // while it waits.
        held.Hit(new HitInfo { transform = target.transform });
        Assert.False(held.GetComponent<MoveTransform>().enabled);
        // At 20 ms the 30 ms window is still open and health is untouched; by 40 ms the held hit
        // has landed and movement is back on.
        Engine.Step(0.02f);
        Assert.Equal(100f, target.data.health);
        Engine.Step(0.02f);
        Assert.Equal(60f, target.data.health);
        Assert.True(held.GetComponent<MoveTransform>().enabled);

        Shoot();
        Engine.Step(0.01f);
        // The target blocks 10 ms after the hit, inside the window, so the held hit never lands.
        target.GetComponent<Block>().RPCA_DoBlock(true, false, BlockTrigger.BlockTriggerType.Default, false);
        Wait(0.05f, 0.01f);
        Assert.Equal(60f, target.data.health);

        // With the window at 0 there is no hold, so after half a second the hit lands at once,
        // from 60 to 20.
        LoqSettings.BlockLatencyWindowMs.Value = 0;
        Wait(0.5f);
        Shoot();
        Assert.Equal(20f, target.data.health);
    }
}
