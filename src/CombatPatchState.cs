/*
 * Keeps per-player combat state in static dictionaries keyed by player ID, which the Harmony
 * patches read and update. Block and effect usage is stored as timestamps and silence as time
 * slices, and both are measured over sliding windows. KillTracking records a snapshot before each
 * hit and the real health loss after it, adding that loss to a per-victim, per-attacker total. On
 * death those totals decide whether the last damage source earned a counted kill and, every Nth
 * kill, a reward. Reset clears the block, silence and kill data together.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace IxdaNo
{
    internal static class CombatPatchState
    {
        /// <summary>
        /// Holds event timestamps in arrival order, so the oldest is always at the head and pruning
        /// can stop at the first entry still inside the window.
        /// </summary>
        internal sealed class RollingCounter
        {
            private readonly Queue<float> times = new Queue<float>();
            /// <summary>
            /// An entry is dropped once it is at least a full window old; with window 10, a stamp
            /// at 1 is gone at now = 11.
            /// </summary>
            internal void Prune(float now, float window) { while (times.Count > 0 && now - times.Peek() >= window) times.Dequeue(); }
            /// <summary>
            /// Prunes first so only events inside the window count, and treats any maximum below 1
            /// as 1. It only checks capacity; the caller must still call Add.
            /// </summary>
            internal bool CanAdd(float now, int maximum, float window) { Prune(now, window); return times.Count < Mathf.Max(1, maximum); }
            internal void Add(float now) { times.Enqueue(now); }
        }
        internal sealed class BlockState
        {
            internal readonly RollingCounter Blocks = new RollingCounter();
            internal readonly RollingCounter Effects = new RollingCounter();
        }
        /// <summary>
        /// Tracks two measures: Continuous is the length of the current unbroken silence, and the
        /// Silence queue holds slices used to total silence inside the sliding window.
        /// </summary>
        internal sealed class SilenceState
        {
            internal struct Slice { internal float End; internal float Duration; internal Slice(float end, float duration) { End = end; Duration = duration; } }
            internal readonly Queue<Slice> Silence = new Queue<Slice>();
            internal float Continuous;
            internal bool WasActive;
            /// <summary>
            /// Resets Continuous only when a new silence starts, so repeated calls during one
            /// silence keep adding to the same run.
            /// </summary>
            internal void Begin(float now) { if (!WasActive) { WasActive = true; Continuous = 0f; } }
            internal void End() { WasActive = false; Continuous = 0f; }
            /// <summary>
            /// Each slice ends at the moment it is added and spans the given duration backward from
            /// there.
            /// </summary>
            internal void AddTime(float now, float duration, float window) { if (duration <= 0f) return; Silence.Enqueue(new Slice(now, duration)); Prune(now, window); }
            internal float UsedInWindow(float now, float window)
            {
                Prune(now, window);
                float start = now - window; float used = 0f;
                // A slice that started before the window is clipped to its part inside it. For
                // example, with now 20 and window 10, a slice ending at 10.5 with duration 1 adds
                // 0.5.
                foreach (Slice s in Silence) { float begin = s.End - s.Duration; if (s.End > start) used += s.Duration - Mathf.Max(0f, start - begin); }
                return Mathf.Max(0f, used);
            }
            /// <summary>
            /// Relies on slices being queued in order of End, so a slice that ended at or before
            /// the window start can be removed from the head.
            /// </summary>
            private void Prune(float now, float window) { float start = now - window; while (Silence.Count > 0 && Silence.Peek().End <= start) Silence.Dequeue(); }
        }
        /// <summary>
        /// Entries are created on first use and kept until Reset.
        /// </summary>
        internal static readonly Dictionary<int, BlockState> Blocks = new Dictionary<int, BlockState>();
        internal static readonly Dictionary<int, SilenceState> Silences = new Dictionary<int, SilenceState>();
        internal static BlockState ForBlock(int playerId) { if (!Blocks.TryGetValue(playerId, out var state)) { state = new BlockState(); Blocks.Add(playerId, state); } return state; }
        internal static SilenceState ForSilence(int playerId) { if (!Silences.TryGetValue(playerId, out var state)) { state = new SilenceState(); Silences.Add(playerId, state); } return state; }
        internal static void Reset() { Blocks.Clear(); Silences.Clear(); KillTracking.Reset(); }
    }

    internal static class KillTracking
    {
        internal struct DamageSnapshot { internal int VictimId; internal int AttackerId; internal float HealthBefore; internal float MaxHealthBefore; internal float DamageMagnitude; }
        private sealed class DamageShare { internal float Damage; internal float MaxHealth; }
        private static readonly Dictionary<int, Dictionary<int, DamageShare>> DamageByVictim = new Dictionary<int, Dictionary<int, DamageShare>>();
        private static readonly Dictionary<int, int> KillsByPlayer = new Dictionary<int, int>();
        /// <summary>
        /// Captures nothing, returning false, when this client is not the authority, there are too
        /// few players, the hit is self-inflicted or the victim is already dead. Callers use
        /// MaxHealthBefore, which is at least 1 here, to tell a capture from the default value.
        /// </summary>
        internal static bool TryCapture(HealthHandler health, Player attacker, Vector2 damage, out DamageSnapshot snapshot)
        {
            snapshot = default(DamageSnapshot);
            if (!Plugin.IsAuthority || !Plugin.HasEnoughPlayers || health == null || attacker == null) return false;
            Player victim = health.GetComponent<Player>();
            if (victim == null || victim.data == null || victim.playerID == attacker.playerID || victim.data.dead) return false;
            snapshot.VictimId = victim.playerID; snapshot.AttackerId = attacker.playerID;
            snapshot.HealthBefore = victim.data.health; snapshot.MaxHealthBefore = Mathf.Max(1f, victim.data.maxHealth);
            snapshot.DamageMagnitude = damage.magnitude; return true;
        }
        internal static void RecordDamage(DamageSnapshot snapshot, HealthHandler health)
        {
            if (health == null || !Plugin.IsAuthority) return;
            Player victim = health.GetComponent<Player>(); if (victim == null || victim.playerID != snapshot.VictimId) return;
            // Counts only the health actually lost, capped by the hit size: health 100 to 70 from
            // a 50-magnitude hit records 30. A heal or a blocked hit records nothing.
            float dealt = Mathf.Clamp(snapshot.HealthBefore - victim.data.health, 0f, snapshot.DamageMagnitude);
            if (dealt <= 0f) return;
            if (!DamageByVictim.TryGetValue(snapshot.VictimId, out var contributors)) { contributors = new Dictionary<int, DamageShare>(); DamageByVictim.Add(snapshot.VictimId, contributors); }
            if (!contributors.TryGetValue(snapshot.AttackerId, out var share)) { share = new DamageShare(); contributors.Add(snapshot.AttackerId, share); }
            // Shares add up across hits until the victim dies; MaxHealth is overwritten with each
            // newer snapshot.
            share.Damage += dealt; share.MaxHealth = snapshot.MaxHealthBefore;
        }
        internal static void OnDeath(HealthHandler health)
        {
            if (!Plugin.IsAuthority || !Plugin.HasEnoughPlayers || health == null) return;
            Player victim = health.GetComponent<Player>(); if (victim == null || victim.data == null) return;
            if (!DamageByVictim.TryGetValue(victim.playerID, out var contributors)) return;
            Player killer = victim.data.lastSourceOfDamage;
            // A death with no other player as the last damage source clears the victim's totals
            // without crediting anyone.
            if (killer == null || killer.playerID == victim.playerID) { DamageByVictim.Remove(victim.playerID); return; }
            if (contributors.TryGetValue(killer.playerID, out var share))
            {
                float required = Mathf.Max(0f, LoqSettings.EffectiveDamageThresholdPercent) / 100f;
                // Needs strictly more than the threshold share of current max health; at 30
                // percent and max health 100, the killer must have dealt over 30.
                if (share.Damage > Mathf.Max(1f, victim.data.maxHealth) * required)
                {
                    KillsByPlayer.TryGetValue(killer.playerID, out int kills); kills += 1; KillsByPlayer[killer.playerID] = kills;
                    int needed = Mathf.Max(1, LoqSettings.EffectiveKillsPerReward);
                    // Rewards every Nth counted kill; with N = 3 that is kills 3, 6 and 9.
                    if (kills % needed == 0) Plugin.AwardKillReward(killer.playerID);
                }
            }
            // Clears the victim's totals after each evaluated death, so the next life starts from
            // zero.
            DamageByVictim.Remove(victim.playerID);
        }
        internal static void Reset() { DamageByVictim.Clear(); KillsByPlayer.Clear(); }
    }
}
