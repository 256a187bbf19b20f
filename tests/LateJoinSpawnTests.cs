/*
 * Checks how late-join spawn requests wait: a fresh beach start, marked by int.MinValue, waits for
 * the multiplayer scene until the island is seen, and every other request waits for
 * IsOnIslandAndInitialized. One request per spawner is held at a time, and the wait ends without
 * spawning if the sender stops being master, the room changes, the spawner is deactivated or two
 * minutes pass. hasSpawnedPlayer, set by SpawnPlayer, shows whether the spawn ran.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LateJoinSpawnTests : PluginTest
    {
        /// <summary>
        /// The sender is master, since losing that status is one of the endings below.
        /// </summary>
        private static Player NewMaster() => new Player { ActorNumber = 1, IsMasterClient = true };

        private static CharacterSpawner NewSpawner() => new GameObject().AddComponent<CharacterSpawner>();

        // A last revive segment other than int.MinValue is no fresh beach start: it waits for the map.
        private static void Request(CharacterSpawner spawner, Player sender, int lastReviveSegment = 3) =>
            spawner.RPC_NewPlayerSpawn(
                Segment.Beach, new Vector3(), lastReviveSegment, new PhotonMessageInfo { Sender = sender });

        /// <summary>
        /// Reads the private field through Harmony's Traverse, because the spawner exposes no
        /// accessor.
        /// </summary>
        private static bool HasSpawned(CharacterSpawner spawner) =>
            Traverse.Create(spawner).Field<bool>("hasSpawnedPlayer").Value;

        [Fact]
        public void SpawnWaitsForTheMapAndRunsOncePerSpawner()
        {
            CharacterSpawner spawner = NewSpawner();
            Player master = NewMaster();
            Request(spawner, master);
            Request(spawner, master);
            // Five frames pass with the map not ready, so the held request must not have spawned.
            Frames(5);
            Assert.False(HasSpawned(spawner));
            Assert.Contains("Ignored duplicate late-join spawn request", Output);

            GameHandler.IsOnIslandAndInitialized = true;
            // Two frames give the wait time to see the flag and let SpawnPlayer pass its yield
            // before it sets the field.
            Frames(2);

            Assert.True(HasSpawned(spawner));
        }

        [Fact]
        public void FreshBeachStartWaitsForTheSceneAndOthersForTheMap()
        {
            new GameObject().AddComponent<GameHandler>();
            GameHandler.IsInMultiplayerScene = true;
            CharacterSpawner fresh = NewSpawner();
            CharacterSpawner revived = NewSpawner();
            Request(fresh, NewMaster(), int.MinValue);
            Request(revived, NewMaster());
            // The scene flag is already set, so the fresh start spawns, while the revived one
            // still waits for the map.
            Frames(2);
            Assert.True(HasSpawned(fresh));
            Assert.False(HasSpawned(revived));

            // Once the island is seen, a fresh beach start waits for the map as well.
            GameHandler.IsOnIsland = true;
            CharacterSpawner onIsland = NewSpawner();
            Request(onIsland, NewMaster(), int.MinValue);
            Frames(2);
            Assert.False(HasSpawned(onIsland));

            GameHandler.IsOnIslandAndInitialized = true;
            Frames(2);
            Assert.True(HasSpawned(revived));
            Assert.True(HasSpawned(onIsland));
        }

        [Fact]
        public void WaitEndsWhenTheSenderRoomOrSpawnerChangesOrAfterTwoMinutes()
        {
            // Each ending is applied to a waiting request; the third steps 121 s, past the
            // two-minute limit.
            Action<CharacterSpawner, Player>[] endings =
            {
                (spawner, sender) => sender.IsMasterClient = false,
                (spawner, sender) => PhotonNetwork.CurrentRoom = new Room(),
                (spawner, sender) => PlayerLoop.Frame(121f),
                (spawner, sender) => spawner.gameObject.SetActive(false),
            };
            foreach (Action<CharacterSpawner, Player> end in endings)
            {
                CharacterSpawner spawner = NewSpawner();
                Player sender = NewMaster();
                Request(spawner, sender);
                Frames(1);
                end(spawner, sender);
                Frames(1);
                // Reactivating the spawner and readying the map afterwards must not bring the
                // ended wait back.
                spawner.gameObject.SetActive(true);
                GameHandler.IsOnIslandAndInitialized = true;
                Frames(2);
                Assert.False(HasSpawned(spawner));

                // The ended wait no longer holds the spawner, so a fresh request runs.
                Request(spawner, NewMaster());
                Frames(2);
                Assert.True(HasSpawned(spawner));
                // The flag is cleared so the next ending again starts from a map that is not
                // ready.
                GameHandler.IsOnIslandAndInitialized = false;
            }
            // The 121-second ending is expected to log a timeout.
            Assert.Contains("timed out", Output);
        }
    }
}
