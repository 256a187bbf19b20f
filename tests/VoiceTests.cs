/*
 * Checks the voice checks: a check made before the player's data is registered waits for the data,
 * runs the game's check against it and binds the waiting handlers. Checks on bots change nothing,
 * and checks on registered players reopen communication. Waiting entries expire 30 s after their
 * first request, and a handler follows its owner's newest data until it is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class VoiceTests : PluginTest
    {
        // The game's own registry, for data that the game registers on a path the plugin does not patch.
        private static readonly AccessTools.FieldRef<Dictionary<Player, CharacterData>> GameRegistry =
            AccessTools.StaticFieldRefAccess<Dictionary<Player, CharacterData>>(
                AccessTools.Field(typeof(CharacterData), "m_instances"));

        /// <summary>
        /// Reads the handler's private field through Traverse.
        /// </summary>
        private static CharacterData BoundData(CharacterVoiceHandler voice) =>
            Traverse.Create(voice).Field<CharacterData>("m_characterData").Value;

        // A character with no data of its own: its handler waits for the owner's record.
        private static CharacterVoiceHandler NewVoice(Player owner)
        {
            GameObject body = new GameObject();
            body.AddComponent<PhotonView>().Owner = owner;
            body.AddComponent<Character>();
            return body.AddComponent<CharacterVoiceHandler>();
        }

        /// <summary>
        /// Closes communication first, so a later check shows whether it reopened it.
        /// </summary>
        private static void Mute(CharacterData data)
        {
            data.canCommunicateWith = false;
            data.isMuted = true;
        }

        [Fact]
        public void VoiceCheckBeforeTheDataIsRegisteredWaitsForIt()
        {
            Player player = new Player { ActorNumber = 1 };
            Player blocked = new Player { ActorNumber = 2 };
            // Actor 2 is both blocked and muted, so the game's check must keep it closed.
            CharacterVoiceHandler.Blocked.Add(2);
            CharacterVoiceHandler.Muted.Add(2);
            Character character = NewCharacter(null);
            Character blockedCharacter = NewCharacter(null);
            CharacterVoiceHandler voice = character.GetComponent<CharacterVoiceHandler>();
            Mute(character.data);
            // Both checks run while neither data has an owner, so they can only be queued.
            voice.CheckCommunicationWithUser(player);
            blockedCharacter.GetComponent<CharacterVoiceHandler>().CheckCommunicationWithUser(blocked);
            Frames(3);

            character.photonView.Owner = player;
            blockedCharacter.photonView.Owner = blocked;
            Frames(3);

            Assert.True(character.data.canCommunicateWith);
            Assert.False(character.data.isMuted);
            Assert.Same(character.data, BoundData(voice));
            // The game's own check decides, so a platform block and a user's mute stay.
            Assert.False(blockedCharacter.data.canCommunicateWith);
            Assert.True(blockedCharacter.data.isMuted);
        }

        [Fact]
        public void VoiceChecksOpenRegisteredPlayersAndIgnoreBots()
        {
            Player player = new Player { ActorNumber = 1 };
            Character character = NewCharacter(player);
            CharacterVoiceHandler voice = character.GetComponent<CharacterVoiceHandler>();
            GameObject botBody = new GameObject();
            botBody.AddComponent<PhotonView>().Owner = player;
            Character bot = botBody.AddComponent<Character>();
            bot.isBot = true;

            Mute(character.data);
            // A check on a bot must leave the closed state unchanged.
            voice.CheckCommunicationWithCharacter(bot);
            Assert.False(character.data.canCommunicateWith);
            voice.CheckCommunicationWithCharacter(character);
            Assert.True(character.data.canCommunicateWith);
            Assert.False(character.data.isMuted);

            Mute(character.data);
            voice.CheckCommunicationWithUser(player);
            Assert.True(character.data.canCommunicateWith);
            Assert.False(character.data.isMuted);
        }

        [Fact]
        public void QueuedPlayersAndHandlersAreRetriedForThirtySeconds()
        {
            Player late = new Player { ActorNumber = 1 };
            Player inTime = new Player { ActorNumber = 2 };
            Player silent = new Player { ActorNumber = 3 };
            // Their handlers' own waits end with the late player's, so only the player queue reaches them.
            CharacterVoiceHandler lateVoice = NewVoice(late);
            CharacterVoiceHandler inTimeVoice = NewVoice(inTime);
            Frames(1);
            // The late player is queued at the start; the repeat after 20 s keeps that first time,
            // so its entry lapses at 30 s.
            lateVoice.CheckCommunicationWithUser(late);
            Frames(1, 20f);
            // A repeated request keeps the first expiry.
            lateVoice.CheckCommunicationWithUser(late);
            // inTime is first queued at 20 s, and the waiting handler at about the same time.
            inTimeVoice.CheckCommunicationWithUser(inTime);
            CharacterVoiceHandler waiting = NewVoice(silent);
            // After 31 s the late entry has passed 30 s, while inTime's and the handler's entries
            // are only 11 s old.
            Frames(1, 11f);

            CharacterData lateData = NewCharacter(null).data;
            CharacterData inTimeData = NewCharacter(null).data;
            CharacterData silentData = NewCharacter(null).data;
            // Data is written straight into the registry, so only the queued retries, not an
            // Awake, can act on it.
            GameRegistry()[late] = lateData;
            GameRegistry()[inTime] = inTimeData;
            GameRegistry()[silent] = silentData;
            Frames(1, 0.5f);

            // After half a second the retries have opened inTime's data and bound the handler; the
            // lapsed late entry leaves its data closed.
            Assert.False(lateData.canCommunicateWith);
            Assert.True(inTimeData.canCommunicateWith);
            Assert.Same(silentData, BoundData(waiting));
        }

        [Fact]
        public void HandlersFollowTheirOwnersNewestDataUntilDestroyed()
        {
            Player player = new Player { ActorNumber = 1 };
            CharacterVoiceHandler voice = NewCharacter(player).GetComponent<CharacterVoiceHandler>();
            Frames(1);
            Assert.True(BoundData(voice).canCommunicateWith);
            // Registering a newer character for the same owner moves the handler onto that data at
            // once.
            Character newer = NewCharacter(player);
            Assert.Same(newer.data, BoundData(voice));

            // The handler's OnDestroy clears the field, and later registrations for its owner must
            // not bind it again.
            Object.Destroy(voice);
            NewCharacter(player);

            Assert.Null(BoundData(voice));
        }
    }
}
