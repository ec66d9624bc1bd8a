/*
 * Tests the sandbox mode, which each test enters by adding GM_Test and can leave by deactivating
 * it. It covers F6 spawning a passive dummy, the cases where F6 adds none, and the faces dealt to
 * local players. PressF6 presses the key and waits 0.1 s for the plug-in to react.
 */
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnityEngine;
using Xunit;

namespace IxdaNo.Tests;

public class SandboxTests : PluginTest
{
    private readonly GameObject sandbox = new("Sandbox");

    public SandboxTests() => sandbox.AddComponent<GM_Test>();

    private static void PressF6()
    {
        Input.Press(KeyCode.F6);
        Wait(0.1f, 0.01f);
    }

    [Fact]
    public void F6_in_the_sandbox_spawns_a_passive_dummy()
    {
        // One real player is spawned first, so the dummy is the second.
        Spawn();
        PressF6();
        var players = PlayerManager.instance.players;
        Assert.Equal(2, players.Count);
        // The dummy's AI is disabled and its input direction stays zero, so it stands still.
        Assert.False(players[1].GetComponent<PlayerAI>().enabled);
        Assert.Equal(default, players[1].data.input.direction);
        Assert.Equal("Passive dummy spawned.", Unbound.Popups.Single());
    }

    [Fact]
    public void F6_adds_no_dummy_at_the_player_limit_outside_the_sandbox_or_with_input_locked()
    {
        PlayerAssigner.instance.maxPlayers = 1;
        Spawn();
        PressF6();
        // With one player at a limit of 1, F6 only shows a popup.
        Assert.Equal("No free player slots for another dummy.", Unbound.Popups.Single());
        PlayerAssigner.instance.maxPlayers = 4;
        GameManager.lockInput = true;
        PressF6();
        GameManager.lockInput = false;
        sandbox.SetActive(false);
        PressF6();
        // Locked input and an inactive sandbox each stop F6 without a popup, so there is still one
        // player and one popup.
        Assert.Single(PlayerManager.instance.players);
        Assert.Single(Unbound.Popups);
    }

    [Fact]
    public void Sandbox_deals_distinct_faces_to_local_players_and_deals_afresh_after_leaving()
    {
        // Online in a room, with three faces for four players.
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.InRoom = true;
        World.AddComponent<CharacterCreatorHandler>().playerFaces =
            Enumerable.Range(0, 3).Select(i => new PlayerFace { eyeID = i, mouthID = 10 + i }).ToArray();
        var equippers = Enumerable.Range(0, 4).Select(_ =>
        {
            var face = new GameObject("Face");
            face.transform.SetParent(Spawn().transform);
            return face.AddComponent<CharacterCreatorItemEquipper>();
        }).ToArray();
        // The fourth player belongs to another client, so it gets no face and keeps eyeID -1.
        equippers[3].GetComponentInParent<Player>().data.view.IsMine = false;
        Wait(0.3f);
        // The three local players each get a different face, in any order.
        Assert.Equal(new[] { 0, 1, 2 }, equippers.Take(3).Select(e => e.eyeID).OrderBy(id => id));
        Assert.Equal(-1, equippers[3].eyeID);

        sandbox.SetActive(false);
        Wait(0.3f);
        sandbox.SetActive(true);
        // After leaving and re-entering the sandbox with eye IDs reset to -1, the three faces are
        // dealt out again.
        foreach (var equipper in equippers) equipper.eyeID = -1;
        Wait(0.3f);
        Assert.Equal(new[] { 0, 1, 2 }, equippers.Take(3).Select(e => e.eyeID).OrderBy(id => id));
    }
}
