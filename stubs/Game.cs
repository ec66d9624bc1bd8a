// Stand-in for the host game's own classes that the plug-in uses. Each does the plain game rule its
// patched methods stand for: damage lowers health and the next frame kills at 0, a block starts a
// short block, a silence counts down, a reflection bounces a bullet, a pick offers the deck.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using Photon.Pun;
using UnityEngine;

public enum PickerType { Team, Player }

public enum HasToReturn { canContinue, hasToReturn }

public sealed class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public readonly List<Player> players = new();
    private void Awake() => instance = this;
}

public sealed class PlayerAssigner : MonoBehaviour
{
    public static PlayerAssigner instance;
    public int maxPlayers = 4;
    private void Awake() => instance = this;

    /// <summary>Adds a player a frame later, driven by its AI when it is one, and sets it up over a frame.</summary>
    public IEnumerator CreatePlayer(InputDevice inputDevice, bool isAI = false)
    {
        yield return null;
        var players = PlayerManager.instance.players;
        var body = new GameObject("Player " + players.Count);
        body.AddComponent<PhotonView>();
        var data = body.AddComponent<CharacterData>();
        var player = body.AddComponent<Player>();
        player.playerID = player.teamID = players.Count;
        body.AddComponent<HealthHandler>();
        body.AddComponent<Block>();
        body.AddComponent<SilenceHandler>();
        if (isAI) body.AddComponent<PlayerAI>();
        players.Add(player);
        yield return null;
    }
}

public sealed class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;
    private void Awake() => data = GetComponent<CharacterData>();

    public void RPCA_SetFace(int eyeID, Vector2 eyeOffset, int mouthID, Vector2 mouthOffset, int detailID, Vector2 detailOffset, int detail2ID, Vector2 detail2Offset)
    {
        var equipper = GetComponentInChildren<CharacterCreatorItemEquipper>(true);
        if (equipper == null) return;
        equipper.eyeID = eyeID;
        equipper.mouthID = mouthID;
        equipper.detailID = detailID;
        equipper.detail2ID = detail2ID;
    }
}

public sealed class CharacterData : MonoBehaviour
{
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool isSilenced;
    public float silenceTime;
    public Player lastSourceOfDamage;
    public PhotonView view;
    public readonly GeneralInput input = new();
    private void Awake() => view = GetComponent<PhotonView>();
}

public sealed class GeneralInput
{
    public Vector2 direction;
    public bool shootIsPressed;

    public void ResetInput()
    {
        direction = default;
        shootIsPressed = false;
    }
}

/// <summary>Drives its player: walks right and shoots every frame.</summary>
public sealed class PlayerAI : MonoBehaviour
{
    private void Update()
    {
        var input = GetComponent<CharacterData>().input;
        input.direction = new Vector2(1f, 0f);
        input.shootIsPressed = true;
    }
}

public sealed class GM_Test : MonoBehaviour
{
    public static GM_Test instance;
    private void Awake() => instance = this;
}

public sealed class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    public bool pickPhase;
    private void Awake() => instance = this;
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public static bool lockInput;
    public bool battleOngoing;
    private void Awake() => instance = this;
}

public sealed class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];
    /// <summary>The deck each pick offered, in order.</summary>
    public readonly List<CardInfo[]> offered = new();
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoPick(int picketCount, int picketIDToSet, PickerType pType)
    {
        offered.Add(cards);
        yield return null;
    }
}

public sealed class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;
    public bool isShowing;
    private void Awake() => instance = this;
    public void Show(int pickerID, bool animateIn = false) => isShowing = true;
}

public sealed class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName;
    public string cardDestription;
    public bool allowMultiple;
}

public sealed class CardInfoStat
{
}

public static class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue }
}

public sealed class Gun : MonoBehaviour
{
    public float damage = 1f;
    public float attackSpeed = 1f;
    public float reloadTime = 1f;
    public int ammo;
    public float projectileSpeed = 1f;
}

public sealed class GunAmmo : MonoBehaviour
{
}

public sealed class Gravity : MonoBehaviour
{
}

public sealed class ApplyCardStats : MonoBehaviour
{
}

public sealed class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f;
    public float health = 1f;
    public float regen;
}

public static class BlockTrigger
{
    public enum BlockTriggerType { Default, ShieldCharge, Echo, Empower, None }
}

public sealed class Block : MonoBehaviour
{
    public float cooldown = 4f;
    public float cdAdd;
    private float blockedAt = float.MinValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float Cooldown() => cooldown + cdAdd;

    /// <summary>Starts a block that lasts 0.3 s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, bool onlyBlockEffects = false) =>
        blockedAt = Time.unscaledTime;

    public bool IsBlocking() => Time.unscaledTime - blockedAt < 0.3f;
}

public sealed class HealthHandler : MonoBehaviour
{
    private CharacterData Data => GetComponent<CharacterData>();

    /// <summary>Lowers health unless blocked; the death at 0 comes in the frame update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        var data = Data;
        var block = GetComponent<Block>();
        if (data.dead || (!ignoreBlock && block != null && block.IsBlocking())) return;
        data.lastSourceOfDamage = damagingPlayer;
        data.health -= damage.magnitude;
    }

    private void Update()
    {
        if (!Data.dead && Data.health <= 0f) RPCA_Die(default);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        Data.health = 0f;
        Data.dead = true;
    }

    /// <summary>A death that a revive follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection) => Data.health = Data.maxHealth;
}

public sealed class SilenceHandler : MonoBehaviour
{
    private CharacterData Data => GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_AddSilence(float f)
    {
        if (f > Data.silenceTime) Data.silenceTime = f;
        Data.isSilenced = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Data.isSilenced) return;
        Data.silenceTime -= Time.deltaTime;
        if (Data.silenceTime <= 0f) StopSilence();
    }

    public void StopSilence()
    {
        Data.isSilenced = false;
        Data.silenceTime = 0f;
    }
}

public sealed class HitInfo
{
    public Transform transform;
}

public sealed class MoveTransform : MonoBehaviour
{
    public Vector2 velocity;
}

public sealed class ProjectileHit : MonoBehaviour
{
    public float damage = 40f;
    public Player ownPlayer;
    public PhotonView view;
    private void Awake() => view = GetComponent<PhotonView>();

    /// <summary>Deals the bullet's damage to what it hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit, bool forceCall = false)
    {
        var health = hit.transform.GetComponent<HealthHandler>();
        if (health != null) health.DoDamage(new Vector2(0f, -damage), default, default, gameObject, ownPlayer);
    }
}

public sealed class RayHitReflect : MonoBehaviour
{
    /// <summary>Reflects the bullet off what it hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public HasToReturn DoHitEffect(HitInfo hit)
    {
        var move = GetComponent<MoveTransform>();
        if (move != null) move.velocity.y = -move.velocity.y;
        return HasToReturn.hasToReturn;
    }
}

public sealed class ScreenEdgeBounce : MonoBehaviour
{
    /// <summary>Bounces the bullet back from the screen's edge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHit()
    {
        var move = GetComponentInParent<MoveTransform>();
        if (move != null) move.velocity.x = -move.velocity.x;
    }
}

public sealed class PlayerFace
{
    public int eyeID, mouthID, detailID, detail2ID;
    public Vector2 eyeOffset, mouthOffset, detailOffset, detail2Offset;
}

public sealed class CharacterCreatorHandler : MonoBehaviour
{
    public static CharacterCreatorHandler instance;
    public PlayerFace[] playerFaces;
    private void Awake() => instance = this;
    public PlayerFace GetFacePreset(int faceID) => playerFaces[faceID];
}

public sealed class CharacterCreatorItemEquipper : MonoBehaviour
{
    public int eyeID = -1, mouthID = -1, detailID = -1, detail2ID = -1;
}
