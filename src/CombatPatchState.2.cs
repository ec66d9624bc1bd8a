/*
 * Adjusts combat rules in a Photon-networked game through Harmony patches: it rate-limits blocks,
 * caps how long silence lasts, scales same-team damage, credits qualifying kills toward rewards,
 * briefly delays projectile hits on players who are not blocking, limits projectile bounces and
 * wraps the card-pick coroutine. Block and silence limits keep per-player history in static
 * dictionaries keyed by playerID and measured in unscaled time over 10-second windows. Kill credit
 * flows from the damage patch's prefix, which snapshots health before the hit, to its postfix,
 * which records what was actually dealt, and on to the death patches, which decide the reward.
 * CombatPatchState.Reset clears the block, silence and kill tables together.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace IxdaNo
{
    internal static class CombatPatchState
    {
        internal static readonly Dictionary<int, BlockState> Blocks = new Dictionary<int, BlockState>();
        internal static readonly Dictionary<int, SilenceState> Silences = new Dictionary<int, SilenceState>();

        /// <summary>
        /// Sliding-window event counter: it keeps timestamps in arrival order, so expired entries
        /// are always at the head of the queue.
        /// </summary>
        internal sealed class RollingCounter
        {
            private readonly Queue<float> times = new Queue<float>();
            /// <summary>
            /// Drops entries whose age is at least the window, so an event exactly 10s old no
            /// longer counts.
            /// </summary>
            internal void Prune(float now, float window) { while (times.Count>0 && now-times.Peek()>=window) times.Dequeue(); }
            /// <summary>
            /// Example: with three stamps in the last 10s and a maximum of 4, this returns true.
            /// The Max(1, …) means a maximum of 0 still allows one event.
            /// </summary>
            internal bool CanAdd(float now,int maximum,float window){ Prune(now,window); return times.Count < Mathf.Max(1,maximum); }
            internal void Add(float now){ times.Enqueue(now); }
        }
        internal sealed class BlockState
        {
            internal readonly RollingCounter Blocks=new RollingCounter();
            internal readonly RollingCounter Effects=new RollingCounter();
        }
        /// <summary>
        /// Tracks silence time both as an unbroken run (Continuous) and as timed slices that are
        /// summed over a rolling window.
        /// </summary>
        internal sealed class SilenceState
        {
            internal readonly Queue<Slice> Silence = new Queue<Slice>();
            internal float Continuous;
            internal bool WasActive;

            /// <summary>
            /// Resets the run only on the transition into silence, so repeated calls during one
            /// silence keep accumulating.
            /// </summary>
            internal void Begin(float now){ if(!WasActive){WasActive=true;Continuous=0f;} }
            internal void End(){WasActive=false;Continuous=0f;}
            internal void AddTime(float now,float duration,float window){if(duration <= 0f) return;Silence.Enqueue(new Slice(now,duration));Prune(now,window);}
            /// <summary>
            /// Counts only the part of each slice inside the window. Example: now=20, window=10
            /// (start 10); a slice with End 11 and Duration 3 began at 8, so it adds 3-2=1.
            /// </summary>
            internal float UsedInWindow(float now,float window){Prune(now,window);float start=now-window;float total=0f;foreach(Slice slice in Silence){float startTime=slice.End-slice.Duration;if(slice.End>start)total+=slice.Duration-Mathf.Max(0f,start-startTime);}return Mathf.Max(0f,total);}
            /// <summary>
            /// Removes slices that ended at or before the window start; slices that straddle it
            /// stay and are clipped in UsedInWindow.
            /// </summary>
            private void Prune(float now,float window){float start=now-window;while(Silence.Count>0&&Silence.Peek().End<=start)Silence.Dequeue();}
            internal struct Slice{internal float End;internal float Duration;internal Slice(float end,float duration){End=end;Duration=duration;}}
        }

        /// <summary>
        /// Returns the existing state for the player or adds a new one, so callers never receive
        /// null.
        /// </summary>
        internal static BlockState ForBlock(int playerId)
        {
            if(!Blocks.TryGetValue(playerId, out BlockState state))
            {
                state=new BlockState();
                Blocks.Add(playerId,state);
            }

            return state;
        }

        internal static SilenceState ForSilence(int playerId)
        {
            if(!Silences.TryGetValue(playerId, out SilenceState state))
            {
                state=new SilenceState();
                Silences.Add(playerId,state);
            }

            return state;
        }

        /// <summary>
        /// Also clears the kill tallies, so kill counts toward a reward restart from zero.
        /// </summary>
        internal static void Reset()
        {
            Blocks.Clear();
            Silences.Clear();
            KillTracking.Reset();
        }
    }

    /// <summary>
    /// Accumulates damage per victim and attacker until that victim dies, then counts a kill for
    /// the killer if their share passed the threshold.
    /// </summary>
    internal static class KillTracking
    {
        /// <summary>
        /// Outer key is the victim's playerID and inner key the attacker's; a victim's entry is
        /// discarded when that victim dies.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, DamageShare>> DamageByVictim = new Dictionary<int, Dictionary<int, DamageShare>>();
        private static readonly Dictionary<int, int> KillsByPlayer = new Dictionary<int, int>();

        private sealed class DamageShare
        {
            internal float Damage;
            internal float MaxHealth;
        }
        internal struct DamageSnapshot
        {
            internal int VictimId;
            internal int AttackerId;
            internal float HealthBefore;
            internal float MaxHealthBefore;
            internal float DamageMagnitude;
        }

        /// <summary>
        /// Captures the victim's health before the original damage runs. It fails for self-damage,
        /// dead victims, non-authority clients or too few players; on failure the snapshot stays
        /// zeroed.
        /// </summary>
        internal static bool TryCapture(HealthHandler health,Player attacker,Vector2 damage,out DamageSnapshot snapshot)
        {
            snapshot=new DamageSnapshot();
            if(!Plugin.IsAuthority||!Plugin.HasEnoughPlayers||health==null||attacker==null)return false;
            Player victim=health.GetComponent<Player>();
            if(victim==null||victim.data==null||victim.playerID==attacker.playerID||victim.data.dead)return false;

            snapshot.VictimId=victim.playerID;
            snapshot.AttackerId=attacker.playerID;
            snapshot.HealthBefore=victim.data.health;
            // Floored at 1, so a successful capture always has MaxHealthBefore > 0; the damage
            // postfix uses this to tell success from the zeroed default.
            snapshot.MaxHealthBefore=Mathf.Max(1f,victim.data.maxHealth);
            snapshot.DamageMagnitude=damage.magnitude;
            return true;
        }

        internal static void RecordDamage(DamageSnapshot snapshot,HealthHandler health)
        {
            if(health==null||!Plugin.IsAuthority)return;
            Player victim=health.GetComponent<Player>();
            if(victim==null||victim.playerID!=snapshot.VictimId)return;
            // Uses the observed health drop, capped by the hit's magnitude. Example: 100→70 with
            // magnitude 50 gives 30; 100→-40 gives 50; a heal gives 0 and is ignored.
            float dealt=Mathf.Clamp(snapshot.HealthBefore-victim.data.health,0f,snapshot.DamageMagnitude);
            if(dealt<=0f)return;
            if(!DamageByVictim.TryGetValue(snapshot.VictimId, out Dictionary<int,DamageShare> byAttacker))
            {
                byAttacker=new Dictionary<int, DamageShare>();
                DamageByVictim.Add(snapshot.VictimId,byAttacker);
            }
            if(!byAttacker.TryGetValue(snapshot.AttackerId, out DamageShare share))
            {
                share=new DamageShare();
                byAttacker.Add(snapshot.AttackerId,share);
            }
            share.Damage+=dealt;
            share.MaxHealth=snapshot.MaxHealthBefore;
        }

        /// <summary>
        /// Runs after a normal or phoenix death. A victim with no recorded damage is skipped;
        /// otherwise the entry is removed whether or not a kill is credited.
        /// </summary>
        internal static void OnDeath(HealthHandler health)
        {
            if(!Plugin.IsAuthority||!Plugin.HasEnoughPlayers||health==null)return;
            Player victim=health.GetComponent<Player>();
            if(victim==null||victim.data==null||!DamageByVictim.TryGetValue(victim.playerID, out Dictionary<int,DamageShare> byAttacker))return;
            Player killer=victim.data.lastSourceOfDamage;
            // With no killer, or self-inflicted death, no one is credited.
            if(killer==null||killer.playerID==victim.playerID){DamageByVictim.Remove(victim.playerID);return;}
            if(byAttacker.TryGetValue(killer.playerID, out DamageShare share))
            {
                // The setting is a percentage. Example: 25 with maxHealth 100 means the killer
                // needs more than 25 accumulated damage; exactly 25 does not qualify.
                float threshold=Mathf.Max(0f,LoqSettings.EffectiveDamageThresholdPercent)/100f;
                if(share.Damage>Mathf.Max(1f,victim.data.maxHealth)*threshold)
                {
                    KillsByPlayer.TryGetValue(killer.playerID,out int kills);
                    kills++;
                    KillsByPlayer[killer.playerID]=kills;
                    // A reward fires on every interval-th qualifying kill. Example: interval 3
                    // rewards the 3rd, 6th and so on; values below 1 become 1.
                    int interval=Mathf.Max(1,LoqSettings.EffectiveKillsPerReward);
                    if(kills%interval==0)Plugin.AwardKillReward(killer.playerID);
                }
            }
            DamageByVictim.Remove(victim.playerID);
        }

        internal static void Reset()
        {
            DamageByVictim.Clear();
            KillsByPlayer.Clear();
        }
    }

    [HarmonyPatch(typeof(Block), "Cooldown")]
    internal static class BlockCooldownPatch
    {
        /// <summary>
        /// Raises the block cooldown to at least 2.5 seconds while anti-block is on; longer
        /// cooldowns are untouched.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if(LoqSettings.EffectiveAntiBlockEnabled)__result=Mathf.Max(__result,2.5f);
        }
    }

    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class BlockRateLimitPatch
    {
        /// <summary>
        /// A standard manual block (first block, sets cooldown, default trigger, not effects-only)
        /// is always allowed and only recorded. Other blocks are refused once 4 blocks or 5 effects
        /// fall within 10 seconds. Returning false skips the original RPCA_DoBlock.
        /// </summary>
        private static bool Prefix(Block __instance,bool firstBlock,bool dontSetCD,BlockTrigger.BlockTriggerType triggerType,bool onlyBlockEffects)
        {
            if(!LoqSettings.EffectiveAntiBlockEnabled||__instance==null)return true;
            Player player=__instance.GetComponent<Player>();
            if(player==null)return true;
            float now=Time.unscaledTime;
            CombatPatchState.BlockState state=CombatPatchState.ForBlock(player.playerID);
            // Pruning on every call keeps the queues bounded even on the manual path, which never
            // calls CanAdd.
            state.Blocks.Prune(now,10f);state.Effects.Prune(now,10f);
            if(firstBlock&&!dontSetCD&&triggerType==BlockTrigger.BlockTriggerType.Default&&!onlyBlockEffects)
            {
                state.Blocks.Add(now);state.Effects.Add(now);
                return true;
            }
            if(!state.Blocks.CanAdd(now,4,10f)||!state.Effects.CanAdd(now,5,10f))return false;
            state.Effects.Add(now);state.Blocks.Add(now);
            return true;
        }
    }

    [HarmonyPatch(typeof(SilenceHandler), "RPCA_AddSilence")]
    internal static class SilenceApplyPatch
    {
        /// <summary>
        /// Shortens or refuses a new silence so that no run exceeds 2 seconds and no more than 4
        /// seconds fall in any 10-second window. Example: 3s already used in the window and none in
        /// the current run gives allowed=min(2,1)=1, so a request of 3s becomes 1s.
        /// </summary>
        private static bool Prefix(SilenceHandler __instance,ref float f)
        {
            if(!LoqSettings.EffectiveAntiSilenceEnabled||__instance==null)return true;
            Player player=__instance.GetComponent<Player>();
            if(player==null||player.data==null)return true;
            CombatPatchState.SilenceState state=CombatPatchState.ForSilence(player.playerID);
            float now=Time.unscaledTime;
            // Only a player not already silenced starts a fresh run; an added silence during an
            // active one keeps the run's elapsed time.
            if(!player.data.isSilenced)state.Begin(now);
            float usedInWindow=state.UsedInWindow(now,10f);
            float continuousRemaining=Mathf.Max(0f,2f-state.Continuous);
            float windowRemaining=Mathf.Max(0f,4f-usedInWindow);
            float allowed=Mathf.Min(continuousRemaining,windowRemaining);
            if(allowed<=0f)
            {
                // When the budget is exhausted, any silence still running is ended as well as the
                // new one being refused.
                if(player.data.isSilenced)__instance.StopSilence();
                return false;
            }
            f=Mathf.Min(f,allowed);
            // Also trims the remaining silence already on the player, since the new value alone
            // may not replace it.
            if(player.data.silenceTime>allowed)player.data.silenceTime=allowed;
            return true;
        }
    }

    [HarmonyPatch(typeof(SilenceHandler), "Update")]
    internal static class SilenceDurationPatch
    {
        /// <summary>
        /// Spends the silence budget each frame while silenced and stops the silence when either
        /// limit runs out; leaving silence resets the run.
        /// </summary>
        private static void Postfix(SilenceHandler __instance)
        {
            if(!LoqSettings.EffectiveAntiSilenceEnabled||__instance==null)return;
            Player player=__instance.GetComponent<Player>();
            if(player==null||player.data==null)return;
            CombatPatchState.SilenceState state=CombatPatchState.ForSilence(player.playerID);
            if(!player.data.isSilenced)
            {
                state.End();
                return;
            }
            // Unscaled time keeps the limits in real seconds even when game time is slowed.
            float delta=Mathf.Max(0f,Time.unscaledDeltaTime),now=Time.unscaledTime;
            state.Begin(now);state.Continuous+=delta;state.AddTime(now,delta,10f);
            float remaining=Mathf.Min(Mathf.Max(0f,2f-state.Continuous),Mathf.Max(0f,4f-state.UsedInWindow(now,10f)));
            if(remaining<=0f){__instance.StopSilence();return;}
            if(player.data.silenceTime>remaining)player.data.silenceTime=remaining;
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "DoDamage", new Type[]{typeof(Vector2),typeof(Vector2),typeof(Color),typeof(GameObject),typeof(Player),typeof(bool),typeof(bool),typeof(bool)})]
    internal static class DamageAttributionPatch
    {
        // Scales same-team damage by a multiplier clamped to 0–2; self-hits also match because a
        // player shares their own team. The snapshot is taken from the scaled damage so the
        // magnitude cap matches what the original method receives.
        private static void Prefix(HealthHandler __instance,ref Vector2 damage,Player damagingPlayer,out KillTracking.DamageSnapshot __state)
        {
            __state=new KillTracking.DamageSnapshot();
            if(damagingPlayer!=null&&__instance!=null){
                Player victim=__instance.GetComponent<Player>();
                if(victim!=null&&damagingPlayer.teamID==victim.teamID){
                    float friendly=Mathf.Clamp(LoqSettings.EffectiveFriendlyDamageMultiplier,0f,2f);
                    damage=damage*friendly;
                }
            }
            KillTracking.TryCapture(__instance,damagingPlayer,damage,out __state);
        }
        // Harmony passes the prefix's __state here; MaxHealthBefore of 0 means capture failed, so
        // nothing is recorded.
        private static void Postfix(HealthHandler __instance,KillTracking.DamageSnapshot __state)
        {
            if(__state.MaxHealthBefore>0f)KillTracking.RecordDamage(__state,__instance);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
    internal static class KillRewardDeathPatch
    {
        private static void Postfix(HealthHandler __instance)
        {
            KillTracking.OnDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
    internal static class KillRewardPhoenixPatch
    {
        private static void Postfix(HealthHandler __instance)
        {
            KillTracking.OnDeath(__instance);
        }
    }

    /// <summary>
    /// Bounce count per projectile object, incremented by both the reflect and the screen-edge
    /// bounce patches.
    /// </summary>
    internal sealed class ProjectileBounceCounter : MonoBehaviour
    {
        internal int Count;
    }

    /// <summary>
    /// Marks a projectile whose hit is deferred, so further hits during the wait are dropped.
    /// </summary>
    internal sealed class PendingBlockHit : MonoBehaviour
    {
        internal bool Waiting;
    }

    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    internal static class BlockLatencyFixPatch
    {
        /// <summary>
        /// Instance IDs of projectiles whose deferred hit is being replayed, so the prefix lets
        /// that call through.
        /// </summary>
        private static readonly HashSet<int> BypassDelay=new HashSet<int>();

        /// <summary>
        /// Holds a hit on a non-blocking player for up to 50ms (real time), giving a block started
        /// in that window a chance to apply, then replays the hit. It acts only when the
        /// projectile's view is local or forceCall is set.
        /// </summary>
        private static bool Prefix(ProjectileHit __instance, HitInfo hit, bool forceCall)
        {
            int delayMs=Mathf.Clamp(LoqSettings.EffectiveBlockLatencyWindowMs,0,50);
            if(__instance==null||hit==null||hit.transform==null||delayMs<=0||BypassDelay.Contains(__instance.GetInstanceID()))return true;
            if(__instance.view==null||(!__instance.view.IsMine&&!forceCall))return true;

            HealthHandler health=hit.transform.GetComponent<HealthHandler>();
            if(health==null||health.GetComponent<Player>()==null)return true;
            Block block=health.GetComponent<Block>();
            if(block==null||block.IsBlocking())return true;

            PendingBlockHit pending=__instance.GetComponent<PendingBlockHit>();
            if(pending==null)pending=__instance.gameObject.AddComponent<PendingBlockHit>();
            if(pending.Waiting)return false;

            pending.Waiting=true;
            __instance.StartCoroutine(ResolveAfterBlockWindow(__instance,hit,forceCall,pending,delayMs));
            return false;
        }

        /// <summary>
        /// Freezes the projectile's movement during the wait and restores its previous enabled
        /// state afterwards. If the projectile is destroyed meanwhile, the replay is abandoned.
        /// </summary>
        private static System.Collections.IEnumerator ResolveAfterBlockWindow(ProjectileHit projectile,HitInfo hit,bool forceCall,PendingBlockHit pending,int delayMs)
        {
            MoveTransform movement=projectile.GetComponent<MoveTransform>();
            bool movementWasEnabled=movement!=null&&movement.enabled;
            if(movement!=null)movement.enabled=false;
            yield return new WaitForSecondsRealtime(delayMs/1000f);
            if(projectile==null)yield break;
            if(movement!=null)movement.enabled=movementWasEnabled;
            if(pending!=null)pending.Waiting=false;

            int id=projectile.GetInstanceID();
            BypassDelay.Add(id);
            // The finally block removes the ID even if Hit throws, so later hits on this
            // projectile are not permanently exempt.
            try
            {
                projectile.Hit(hit,forceCall);
            }
            finally
            {
                BypassDelay.Remove(id);
            }
        }
    }

    [HarmonyPatch(typeof(RayHitReflect), "DoHitEffect")]
    internal static class BulletBounceLimitPatch
    {
        /// <summary>
        /// Allows a reflection while the count is below the limit; a projectile with no counter yet
        /// is allowed unless the limit is 0. Otherwise the original is skipped and canContinue is
        /// reported. Example: limit 2 allows counts 0 and 1 and blocks at 2.
        /// </summary>
        private static bool Prefix(RayHitReflect __instance,ref HasToReturn __result)
        {
            if(__instance==null)return true;
            int limit=Mathf.Clamp(LoqSettings.EffectiveBulletBounceLimit,0,50);
            ProjectileBounceCounter counter=__instance.GetComponent<ProjectileBounceCounter>();
            if(counter!=null&&counter.Count<limit)return true;
            if(counter==null&&limit>0)return true;
            __result=HasToReturn.canContinue;
            return false;
        }

        /// <summary>
        /// Counts only when the original reported hasToReturn, treated here as a completed
        /// reflection; a skipped call reports canContinue and is not counted.
        /// </summary>
        private static void Postfix(RayHitReflect __instance,HasToReturn __result)
        {
            if(__instance!=null&&__result==HasToReturn.hasToReturn)
            {
                ProjectileBounceCounter counter=__instance.GetComponent<ProjectileBounceCounter>();
                if(counter==null)counter=__instance.gameObject.AddComponent<ProjectileBounceCounter>();
                counter.Count++;
            }
        }
    }

    [HarmonyPatch(typeof(ScreenEdgeBounce), "DoHit")]
    internal static class VoidBounceLimitPatch
    {
        /// <summary>
        /// Lets a screen-edge bounce through while under the limit; past it, the projectile is
        /// destroyed instead of bouncing.
        /// </summary>
        private static bool Prefix(ScreenEdgeBounce __instance)
        {
            if(__instance==null)return true;
            int limit=Mathf.Clamp(LoqSettings.EffectiveBulletBounceLimit,0,50);
            ProjectileHit projectile=__instance.GetComponentInParent<ProjectileHit>();
            ProjectileBounceCounter counter=projectile!=null?projectile.GetComponent<ProjectileBounceCounter>():null;
            // Screen-edge bounces share the same counter as reflections and add to it.
            if((counter==null&&limit>0)||(counter!=null&&counter.Count<limit))
            {
                if(counter==null&&projectile!=null)counter=projectile.gameObject.AddComponent<ProjectileBounceCounter>();
                if(counter!=null)counter.Count++;
                return true;
            }
            // A networked projectile is destroyed through Photon only by its owner; a projectile
            // without a view is destroyed locally.
            if(projectile!=null&&projectile.view!=null){if(projectile.view.IsMine)PhotonNetwork.Destroy(projectile.gameObject);}
            else if(projectile!=null) UnityEngine.Object.Destroy(projectile.gameObject);
            return false;
        }
    }

    [HarmonyPatch(typeof(CardChoice), "DoPick")]
    internal static class RewardCardPickPhasePatch
    {
        /// <summary>
        /// Replaces the pick coroutine with one the plugin builds from the original, only while a
        /// plugin instance exists.
        /// </summary>
        private static void Postfix(ref System.Collections.IEnumerator __result)
        {
            if(Plugin.Instance!=null)__result=Plugin.Instance.ContinueCardPickWithPendingRewards(__result);
        }
    }
}
