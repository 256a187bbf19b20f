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

        private static CharacterData BoundData(CharacterVoiceHandler voice) =>
            Traverse.Create(voice).Field<CharacterData>("m_characterData").Value;

        private static void Mute(CharacterData data)
        {
            data.canCommunicateWith = false;
            data.isMuted = true;
        }

        [Fact]
        public void VoiceCheckBeforeTheDataIsRegisteredWaitsForIt()
        {
            Player player = new Player { ActorNumber = 1 };
            Character character = NewCharacter(null);
            CharacterVoiceHandler voice = character.GetComponent<CharacterVoiceHandler>();
            Mute(character.data);
            voice.CheckCommunicationWithUser(player);
            Frames(3);

            character.photonView.Owner = player;
            Frames(3);

            Assert.True(character.data.canCommunicateWith);
            Assert.False(character.data.isMuted);
            Assert.Same(character.data, BoundData(voice));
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
            CharacterVoiceHandler voice = NewCharacter(new Player { ActorNumber = 4 }).GetComponent<CharacterVoiceHandler>();
            voice.CheckCommunicationWithUser(late);
            Frames(1, 20f);
            // A repeated request keeps the first expiry.
            voice.CheckCommunicationWithUser(late);
            voice.CheckCommunicationWithUser(inTime);
            // A character with no data of its own: its handler waits for the owner's record.
            GameObject body = new GameObject();
            body.AddComponent<PhotonView>().Owner = silent;
            body.AddComponent<Character>();
            CharacterVoiceHandler waiting = body.AddComponent<CharacterVoiceHandler>();
            Frames(1, 11f);

            CharacterData lateData = NewCharacter(null).data;
            CharacterData inTimeData = NewCharacter(null).data;
            CharacterData silentData = NewCharacter(null).data;
            GameRegistry()[late] = lateData;
            GameRegistry()[inTime] = inTimeData;
            GameRegistry()[silent] = silentData;
            Frames(1, 0.5f);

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
            Character newer = NewCharacter(player);
            Assert.Same(newer.data, BoundData(voice));

            Object.Destroy(voice);
            NewCharacter(player);

            Assert.Null(BoundData(voice));
        }
    }
}
