// The host's part: loads the plugin as the mod loader does, then plays a short session of the game
// on the stand-ins in stubs/, so that each patched method is reached, and prints what is left.
using System;
using CrossplayStutterFix;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// Steps the player loop count times at 0.1 each, so Frames(11) covers 1.1 s, just past the
// one-second spacing that LifecycleTests expect between lifecycle lines.
void Frames(int count)
{
    for (int frame = 0; frame < count; frame++)
        PlayerLoop.Frame(0.1f);
}

GameObject loader = new GameObject();
loader.AddComponent<Plugin>();
Frames(1);

Player host = new Player { ActorNumber = 1, IsMasterClient = true };
Player joiner = new Player { ActorNumber = 2 };
// A room is set before any spawn request because LateJoinSpawnTests end a waiting spawn when the
// current room changes.
PhotonNetwork.CurrentRoom = new Room();

Console.WriteLine("-- A late joiner's character, created before its owner is known");
GameObject body = new GameObject();
// The view gets no Owner here, so CharacterData.Awake, run by the AddComponent below, would index
// the registry with a null key.
PhotonView view = body.AddComponent<PhotonView>();
view.ViewID = 2001;
Character character = body.AddComponent<Character>();
CharacterData data = body.AddComponent<CharacterData>();
CharacterVoiceHandler voice = body.AddComponent<CharacterVoiceHandler>();
body.AddComponent<CharacterClimbing>();
// The joiner has no registered data yet, so TryGetPlayerData leaves data null and the plain check
// would throw on it; VoiceTests expect the check to wait until the data is registered.
voice.CheckCommunicationWithUser(joiner);

Console.WriteLine("-- A warp before climbing has started, and a second one while it runs");
// CharacterClimbing.Start has not run yet, so StopAnyClimbing would read a null character field,
// and the second call lands while the first warp coroutine still holds warping true.
character.WarpPlayer(new Vector3(0f, 10f, 0f));
character.WarpPlayer(new Vector3(0f, 20f, 0f));
Frames(3);
// The owner arrives only after three frames, and RegistryTests expect the retry to register the
// data within the three frames that follow.
view.Owner = joiner;
Frames(3);

Console.WriteLine("-- A bot character");
GameObject botBody = new GameObject();
// The bot belongs to the host, and its data is expected to stay out of the registry, as the final
// line for the host shows.
botBody.AddComponent<PhotonView>().Owner = host;
Character bot = botBody.AddComponent<Character>();
bot.isBot = true;
botBody.AddComponent<CharacterData>();
voice.CheckCommunicationWithCharacter(bot);

Console.WriteLine("-- A ghost mouth with no audio source");
AnimatedMouth mouth = new GameObject().AddComponent<AnimatedMouth>();
// audioSource is never assigned, so the plain Start would throw on it.
mouth.isGhost = true;
Frames(1);

Console.WriteLine("-- The dynamite wick test before and after the torso exists");
Character.localCharacter = character;
Dynamite dynamite = new GameObject().AddComponent<Dynamite>();
// There is no Torso key yet, so the dictionary indexer in TestLightWick would throw
// KeyNotFoundException.
dynamite.TestLightWick();
character.refs.ragdoll.partDict[BodypartType.Hip] = new GameObject().AddComponent<Bodypart>();
character.refs.ragdoll.partDict[BodypartType.Torso] = new GameObject().AddComponent<Bodypart>();
dynamite.TestLightWick();
// Eleven frames of 0.1 give 1.1 s, enough for one lifecycle line now that the local character has
// its hip.
Frames(11);

Console.WriteLine("-- A fall and a revive record");
character.RPCA_Fall(2f);
// A new CharacterStats has an empty timeline, so a revive record reaches its error log.
new GameObject().AddComponent<CharacterStats>().Record(true);
data.dead = true;
Frames(11);

Console.WriteLine("-- A late-join spawn from the host while the map is not ready");
CharacterSpawner spawner = new GameObject().AddComponent<CharacterSpawner>();
PhotonMessageInfo fromHost = new PhotonMessageInfo { Sender = host };
// A lastReviveSegment of 3 is not int.MinValue, so the request waits for the map, and the
// identical second request is expected to be ignored as a duplicate.
spawner.RPC_NewPlayerSpawn(Segment.Beach, new Vector3(5f, 0f, 5f), 3, fromHost);
spawner.RPC_NewPlayerSpawn(Segment.Beach, new Vector3(5f, 0f, 5f), 3, fromHost);
Frames(5);
// The map becomes ready only here, after five frames of waiting.
new GameObject().AddComponent<GameHandler>();
GameHandler.IsOnIsland = true;
GameHandler.IsOnIslandAndInitialized = true;
Frames(3);

CharacterData.TryGetPlayerData(joiner, out CharacterData record);
Console.WriteLine("-- State");
Console.WriteLine("registry holds the joiner's data: " + ReferenceEquals(record, data));
Console.WriteLine("canCommunicateWith: " + data.canCommunicateWith + ", isMuted: " + data.isMuted);
Console.WriteLine("voice handler bound to it: "
    + ReferenceEquals(Traverse.Create(voice).Field<CharacterData>("m_characterData").Value, data));
Console.WriteLine("bot's data registered: " + CharacterData.TryGetPlayerData(host, out _));
Console.WriteLine("wick tested against the torso: " + (dynamite.testedAgainst != null));
Console.WriteLine("ghost mouth enabled: " + mouth.enabled);
Console.WriteLine("hasSpawnedPlayer: " + Traverse.Create(spawner).Field<bool>("hasSpawnedPlayer").Value);
// Destroying the loader is expected to remove every patch, as LoadTests check.
UnityEngine.Object.Destroy(loader);
