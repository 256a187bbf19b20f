// Stand-in for the game's own classes that the plugin patches, in the global namespace as the
// game has them: only the members the plugin reads, and for each patched method a plain body
// that does what the patch acts on, the failures it guards against included.
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Game classes reduced to the fields the plugin reads and to patched methods with small bodies.
/// CharacterData keeps a static registry keyed by the owner of the nearest PhotonView on its object
/// or up the hierarchy, added in Awake and removed in OnDestroy. CharacterVoiceHandler looks up
/// that registry by player or character, then sets the communication flags from its Blocked and
/// Muted sets. WarpPlayer stops climbing, then holds warping for one frame before moving Center.
/// CharacterSpawner builds the local character one frame after its spawn call and then sets
/// hasSpawnedPlayer.
/// </summary>
public enum Segment
{
    Beach
}

public enum BodypartType
{
    Hip,
    Torso
}

public sealed class Bodypart : MonoBehaviour
{
}

public sealed class MushroomZombie : MonoBehaviour
{
}

public sealed class Scoutmaster : MonoBehaviour
{
}

public sealed class GameHandler : MonoBehaviour
{
    public static GameHandler Instance;
    public static bool IsOnIsland;
    public static bool IsInGameplayScene;
    public static bool IsInMultiplayerScene;
    public static bool IsOnIslandAndInitialized;

    private void Awake()
    {
        Instance = this;
    }
}

public sealed class CharacterRefs
{
    public CharacterRagdoll ragdoll = new CharacterRagdoll();
}

public sealed class CharacterRagdoll
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
}

public sealed class Character : MonoBehaviour
{
    public static Character localCharacter;

    public bool isBot;
    public bool isZombie;
    public bool isScoutmaster;
    public bool warping;
    public Vector3 Center;
    public CharacterRefs refs = new CharacterRefs();

    public PhotonView photonView => GetComponent<PhotonView>();

    public CharacterData data => GetComponent<CharacterData>();

    public void WarpPlayer(Vector3 position)
    {
        if (warping)
            Debug.LogError("WarpPlayer called while a warp is already running.");
        GetComponent<CharacterClimbing>().StopAnyClimbing();
        StartCoroutine(Warp(position));
    }

    public void RPCA_Fall(float seconds)
    {
        Debug.Log("Character falls for " + seconds + " s.");
    }

    private IEnumerator Warp(Vector3 position)
    {
        warping = true;
        yield return null;
        Center = position;
        warping = false;
    }
}

public sealed class CharacterData : MonoBehaviour
{
    // The player registry; indexing it with a null owner throws ArgumentNullException for "key".
    private static Dictionary<Player, CharacterData> m_instances = new Dictionary<Player, CharacterData>();

    public bool canCommunicateWith;
    public bool isMuted;
    public bool dead;
    public bool fullyPassedOut;
    public bool isClimbing;

    public static bool TryGetPlayerData(Player player, out CharacterData data) =>
        m_instances.TryGetValue(player, out data);

    private void Awake()
    {
        m_instances[GetComponentInParent<PhotonView>().Owner] = this;
    }

    private void OnDestroy()
    {
        m_instances.Remove(GetComponentInParent<PhotonView>().Owner);
    }
}

public sealed class CharacterClimbing : MonoBehaviour
{
    private Character character;

    public void StopAnyClimbing()
    {
        character.data.isClimbing = false;
    }

    private void Start()
    {
        character = GetComponent<Character>();
    }
}

public sealed class CharacterVoiceHandler : MonoBehaviour
{
    // Stand in for the platform's block list and the local user's mutes, by actor number.
    public static readonly HashSet<int> Blocked = new HashSet<int>();
    public static readonly HashSet<int> Muted = new HashSet<int>();

    private Character m_character;
    private CharacterData m_characterData;

    public void CheckCommunicationWithUser(Player p)
    {
        CharacterData.TryGetPlayerData(p, out CharacterData data);
        data.canCommunicateWith = !Blocked.Contains(p.ActorNumber);
        data.isMuted = Muted.Contains(p.ActorNumber);
    }

    public void CheckCommunicationWithCharacter(Character c)
    {
        CheckCommunicationWithUser(c.photonView.Owner);
    }

    private void Start()
    {
        m_character = GetComponent<Character>();
        Player owner = m_character.photonView.Owner;
        if (owner != null)
            CharacterData.TryGetPlayerData(owner, out m_characterData);
    }

    private void OnDestroy()
    {
        m_characterData = null;
    }
}

public sealed class AnimatedMouth : MonoBehaviour
{
    public bool isGhost;
    public AudioSource audioSource;

    private void Start()
    {
        audioSource.enabled = true;
    }
}

public sealed class Dynamite : MonoBehaviour
{
    // What the wick was last tested against: stands in for the distance test to the torso.
    public Transform testedAgainst;

    public void TestLightWick()
    {
        testedAgainst = Character.localCharacter.refs.ragdoll.partDict[BodypartType.Torso].transform;
    }
}

public sealed class CharacterStats : MonoBehaviour
{
    public readonly List<float> timeline = new List<float>();

    public void Record(bool revived)
    {
        if (revived && timeline.Count == 0)
            Debug.LogError("Revive recorded before any timeline entry.");
        timeline.Add(Time.realtimeSinceStartup);
    }
}

public sealed class CharacterSpawner : MonoBehaviour
{
#pragma warning disable CS0414 // Read by the plugin through reflection.
    private bool hasSpawnedPlayer;
#pragma warning restore CS0414

    public void RPC_NewPlayerSpawn(Segment currentMapStage, Vector3 spawnPosition, int lastReviveSegment, PhotonMessageInfo info)
    {
        StartCoroutine(SpawnPlayer(spawnPosition));
    }

    private IEnumerator SpawnPlayer(Vector3 spawnPosition)
    {
        yield return null;
        Character character = new GameObject().AddComponent<Character>();
        character.Center = spawnPosition;
        Character.localCharacter = character;
        hasSpawnedPlayer = true;
    }
}
