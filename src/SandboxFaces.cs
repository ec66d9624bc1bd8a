/*
 * Gives each locally owned player in the sandbox mode a face preset, drawing presets from a
 * shuffled bag so every available face is used once before any repeats. Tick runs the check at
 * most every 0.2 seconds of unscaled time, and Assign picks a face and applies it. Players that
 * get a face are remembered by instance ID, and both the record and the bag are cleared when the
 * sandbox object is no longer active.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace IxdaNo
{
    internal static class SandboxFaces
    {
        private static readonly HashSet<int> Assigned = new HashSet<int>();
        private static readonly List<int> Bag = new List<int>();
        private static bool wasSandbox;
        private static float nextCheck;

        internal static void Tick()
        {
            if (GM_Test.instance == null || !GM_Test.instance.gameObject.activeInHierarchy)
            {
                // Leaving the sandbox clears both sets, so the next session assigns faces again
                // from a fresh bag.
                if (wasSandbox) { Assigned.Clear(); Bag.Clear(); }
                wasSandbox = false;
                return;
            }
            wasSandbox = true;
            if (Time.unscaledTime < nextCheck || PlayerManager.instance == null || CharacterCreatorHandler.instance == null) return;
            nextCheck = Time.unscaledTime + 0.2f;
            foreach (Player player in PlayerManager.instance.players)
            {
                // Only players this client owns are handled, and each is handled once until the
                // sandbox is left.
                if (!player || !player.gameObject.activeInHierarchy || player.data == null || player.data.view == null || !player.data.view.IsMine || Assigned.Contains(player.GetInstanceID())) continue;
                if (player.GetComponentInChildren<CharacterCreatorItemEquipper>(true) == null) continue;
                // A player is recorded only when Assign succeeds, so a failed attempt is retried
                // on a later check.
                if (Assign(player)) Assigned.Add(player.GetInstanceID());
            }
        }

        internal static bool Assign(Player player)
        {
            CharacterCreatorHandler handler = CharacterCreatorHandler.instance;
            if (handler == null || handler.playerFaces == null || handler.playerFaces.Length == 0 || player == null || player.data == null) return false;
            if (Bag.Count == 0)
            {
                // The bag stores indices of non-null faces only, so an empty slot is never drawn.
                for (int i = 0; i < handler.playerFaces.Length; i++) if (handler.playerFaces[i] != null) Bag.Add(i);
                // Fisher-Yates shuffle: each index i swaps with a random index in 0..i, so faces
                // come out in an unbiased random order.
                for (int i = Bag.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); int value = Bag[i]; Bag[i] = Bag[j]; Bag[j] = value; }
            }
            if (Bag.Count == 0) return false;
            // Taking from the end removes items cheaply; the bag refills and reshuffles once it is
            // empty.
            int index = Bag[Bag.Count - 1]; Bag.RemoveAt(Bag.Count - 1);
            PlayerFace face = handler.GetFacePreset(index);
            // In a Photon room the face is sent by RPC to all clients; offline it is applied
            // directly on this player.
            if (player.data.view != null && PhotonNetwork.InRoom) player.data.view.RPC("RPCA_SetFace", RpcTarget.All, face.eyeID, face.eyeOffset, face.mouthID, face.mouthOffset, face.detailID, face.detailOffset, face.detail2ID, face.detail2Offset);
            else player.RPCA_SetFace(face.eyeID, face.eyeOffset, face.mouthID, face.mouthOffset, face.detailID, face.detailOffset, face.detail2ID, face.detail2Offset);
            return true;
        }
    }
}
