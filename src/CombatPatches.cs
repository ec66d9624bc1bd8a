/*
 * Harmony patches that apply the combat limits on top of the game's own methods. Block and silence
 * patches use the rolling state in CombatPatchState and measure time on unscaled time, with
 * 10-second windows. The damage patch scales damage between teammates and brackets each hit with
 * KillTracking calls, and both death paths report to KillTracking. Bounce patches count
 * reflections and screen-edge bounces per projectile and stop further bounces or remove the projectile at the limit. The
 * pick patch wraps the card-pick coroutine so pending rewards are handled.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;

namespace IxdaNo
{
    [HarmonyPatch(typeof(Block), nameof(Block.Cooldown))] internal static class BlockCooldownPatch
    {
        /// <summary>
        /// Raises any shorter cooldown to 2.5 seconds and leaves longer ones unchanged.
        /// </summary>
        private static void Postfix(ref float __result) { if (LoqSettings.EffectiveAntiBlockEnabled) __result = Mathf.Max(__result, 2.5f); }
    }
    [HarmonyPatch(typeof(Block), nameof(Block.RPCA_DoBlock))] internal static class BlockRateLimitPatch
    {
        private static bool Prefix(Block __instance, bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, bool onlyBlockEffects)
        {
            if (!LoqSettings.EffectiveAntiBlockEnabled || __instance == null) return true;
            Player player = __instance.GetComponent<Player>(); if (player == null) return true;
            float now = Time.unscaledTime; CombatPatchState.BlockState state = CombatPatchState.ForBlock(player.playerID); state.Blocks.Prune(now, 10f); state.Effects.Prune(now, 10f);
            // A default, first, cooldown-setting block is always allowed, but it is still recorded
            // so it uses up room in both windows.
            bool defaultFirstBlock = firstBlock && !dontSetCD && triggerType == BlockTrigger.BlockTriggerType.Default && !onlyBlockEffects;
            if (defaultFirstBlock) { state.Blocks.Add(now); state.Effects.Add(now); return true; }
            // Any other block, such as a triggered or effects-only one, is skipped on this client
            // if there were already 4 blocks or 5 effects in the last 10 seconds.
            if (!state.Blocks.CanAdd(now, 4, 10f) || !state.Effects.CanAdd(now, 5, 10f)) return false;
            state.Effects.Add(now); state.Blocks.Add(now); return true;
        }
    }
    [HarmonyPatch(typeof(SilenceHandler), nameof(SilenceHandler.RPCA_AddSilence))] internal static class SilenceApplyPatch
    {
        private static bool Prefix(SilenceHandler __instance, ref float f)
        {
            if (!LoqSettings.EffectiveAntiSilenceEnabled || __instance == null) return true;
            Player player = __instance.GetComponent<Player>(); if (player == null || player.data == null) return true;
            CombatPatchState.SilenceState state = CombatPatchState.ForSilence(player.playerID); float now = Time.unscaledTime;
            // Starts a new continuous run only when the player is not already silenced.
            if (!player.data.isSilenced) state.Begin(now);
            float remainingHold = Mathf.Max(0f, 2f - state.Continuous);
            float remainingWindow = Mathf.Max(0f, 4f - state.UsedInWindow(now, 10f));
            // The applied silence is limited by both caps: with 1.5 s already held and 3.8 s used
            // in the window, the result is min(0.5, 0.2) = 0.2 s.
            float remaining = Mathf.Min(remainingHold, remainingWindow);
            // When no time is left, the new silence is dropped and any silence still running is
            // ended.
            if (remaining <= 0f) { if (player.data.isSilenced) __instance.StopSilence(); return false; }
            f = Mathf.Min(f, remaining); if (player.data.silenceTime > remaining) player.data.silenceTime = remaining;
            return true;
        }
    }
    [HarmonyPatch(typeof(SilenceHandler), "Update")] internal static class SilenceDurationPatch
    {
        private static void Postfix(SilenceHandler __instance)
        {
            if (!LoqSettings.EffectiveAntiSilenceEnabled || __instance == null) return;
            Player player = __instance.GetComponent<Player>(); if (player == null || player.data == null) return;
            CombatPatchState.SilenceState state = CombatPatchState.ForSilence(player.playerID);
            // Ending the continuous run when silence stops resets the 2-second hold for the next
            // silence, while window usage stays.
            if (!player.data.isSilenced) { state.End(); return; }
            float delta = Mathf.Max(0f, Time.unscaledDeltaTime);
            // Each silenced frame adds its unscaled delta to both the continuous run and the
            // 10-second window.
            float now = Time.unscaledTime; state.Begin(now); state.Continuous += delta; state.AddTime(now, delta, 10f);
            float remainingHold = Mathf.Max(0f, 2f - state.Continuous);
            float remainingWindow = Mathf.Max(0f, 4f - state.UsedInWindow(now, 10f));
            float remaining = Mathf.Min(remainingHold, remainingWindow);
            if (remaining <= 0f) __instance.StopSilence(); else if (player.data.silenceTime > remaining) player.data.silenceTime = remaining;
        }
    }
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage), new[] { typeof(Vector2), typeof(Vector2), typeof(Color), typeof(GameObject), typeof(Player), typeof(bool), typeof(bool), typeof(bool) })]
    internal static class DamageAttributionPatch
    {
        private static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer, out KillTracking.DamageSnapshot __state)
        {
            __state = default(KillTracking.DamageSnapshot);
            if (damagingPlayer != null && __instance != null)
            {
                // Same-team hits, including self-damage, are scaled before capture. A multiplier
                // of 0.5 turns 40 into 20, and the value is clamped to 0 to 2.
                Player victim = __instance.GetComponent<Player>(); if (victim != null && damagingPlayer.teamID == victim.teamID) { float multiplier = Mathf.Clamp(LoqSettings.EffectiveFriendlyDamageMultiplier, 0f, 2f); damage *= multiplier; }
            }
            // The snapshot records the already scaled damage, so it sets the upper limit for the
            // health loss that is credited.
            KillTracking.TryCapture(__instance, damagingPlayer, damage, out __state);
        }
        // Records only when the prefix captured a snapshot, because the default state has
        // MaxHealthBefore 0.
        private static void Postfix(HealthHandler __instance, KillTracking.DamageSnapshot __state) { if (__state.MaxHealthBefore > 0f) KillTracking.RecordDamage(__state, __instance); }
    }
    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.RPCA_Die))] internal static class KillRewardDeathPatch
    {
        private static void Postfix(HealthHandler __instance) { KillTracking.OnDeath(__instance); }
    }
    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")] internal static class KillRewardPhoenixPatch
    {
        private static void Postfix(HealthHandler __instance) { KillTracking.OnDeath(__instance); }
    }
    /// <summary>
    /// Added to a projectile at its first counted bounce and read by both bounce patches.
    /// </summary>
    internal sealed class ProjectileBounceCounter : MonoBehaviour { internal int Count; }
    [HarmonyPatch(typeof(RayHitReflect), nameof(RayHitReflect.DoHitEffect))] internal static class BulletBounceLimitPatch
    {
        private static bool Prefix(RayHitReflect __instance, ref HasToReturn __result)
        {
            if (__instance == null) return true;
            int limit = Mathf.Clamp(LoqSettings.EffectiveBulletBounceLimit, 0, 50);
            ProjectileBounceCounter counter = __instance.GetComponent<ProjectileBounceCounter>();
            // With limit 2, the first two reflections run and the third is skipped. Limit 0 blocks
            // every reflection.
            if (counter != null && counter.Count < limit) return true;
            if (counter == null && limit > 0) return true;
            // Skipping the original with canContinue leaves the projectile going forward without
            // reflecting.
            __result = HasToReturn.canContinue; return false;
        }
        private static void Postfix(RayHitReflect __instance, HasToReturn __result)
        {
            // Counts only reflections that returned hasToReturn; skipped calls keep canContinue
            // and are not counted.
            if (__instance != null && __result == HasToReturn.hasToReturn)
            {
                ProjectileBounceCounter counter = __instance.GetComponent<ProjectileBounceCounter>();
                if (counter == null) counter = __instance.gameObject.AddComponent<ProjectileBounceCounter>();
                counter.Count += 1;
            }
        }
    }
    [HarmonyPatch(typeof(ScreenEdgeBounce), nameof(ScreenEdgeBounce.DoHit))] internal static class VoidBounceLimitPatch
    {
        private static bool Prefix(ScreenEdgeBounce __instance)
        {
            if (__instance == null) return true;
            int limit = Mathf.Clamp(LoqSettings.EffectiveBulletBounceLimit, 0, 50);
            ProjectileHit hit = __instance.GetComponentInParent<ProjectileHit>();
            ProjectileBounceCounter counter = hit != null ? hit.GetComponent<ProjectileBounceCounter>() : null;
            // Uses the same limit rule as ray reflections, adding to the counter on the parent
            // projectile.
            if (counter != null && counter.Count < limit || counter == null && limit > 0)
            {
                if (counter == null && hit != null) counter = hit.gameObject.AddComponent<ProjectileBounceCounter>();
                if (counter != null) counter.Count += 1;
                return true;
            }
            // A networked projectile is destroyed only by its owner through Photon; a projectile
            // without a view is destroyed locally.
            if (hit != null && hit.view != null) { if (hit.view.IsMine) PhotonNetwork.Destroy(hit.gameObject); }
            else if (hit != null) Object.Destroy(hit.gameObject);
            return false;
        }
    }
    [HarmonyPatch(typeof(CardChoice), nameof(CardChoice.DoPick))] internal static class RewardCardPickPhasePatch
    {
        private static void Postfix(ref System.Collections.IEnumerator __result)
        {
            // Unity's null check also treats a destroyed plugin as null, so the pick then runs
            // unwrapped.
            if (Plugin.Instance != null)
                __result = Plugin.Instance.ContinueCardPickWithPendingRewards(__result);
        }
    }
}
