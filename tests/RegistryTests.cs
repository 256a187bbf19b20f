/*
 * Checks the player registry kept around CharacterData: data made before its owner exists is
 * registered by a retry, each player keeps the data of its newest character, and data of bots,
 * zombies, the Scoutmaster and room views is left out.
 */
using System;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class RegistryTests : PluginTest
    {
        [Fact]
        public void DataWithoutOwnerIsRegisteredByTheRetryOnceTheOwnerIsThere()
        {
            Character character = NewCharacter(null);
            Frames(1);
            Player player = new Player { ActorNumber = 1 };
            character.photonView.Owner = player;

            // One frame after the owner is set is not enough; by the third frame the retry has
            // registered the data.
            Frames(1);
            Assert.Null(Registered(player));
            Frames(2);
            Assert.Same(character.data, Registered(player));
        }

        [Fact]
        public void EachPlayerKeepsTheNewestCharactersData()
        {
            Player player = new Player { ActorNumber = 1 };
            Character older = NewCharacter(null);
            Character newer = NewCharacter(player);
            // The older character gets its owner only after the newer one has registered, and its
            // retry must not overwrite the newer entry.
            older.photonView.Owner = player;
            Frames(5);
            Assert.Same(newer.data, Registered(player));

            // Destroying the older character must leave the newer entry alone; destroying the
            // newer one clears it.
            Object.Destroy(older.gameObject);
            Assert.Same(newer.data, Registered(player));
            Object.Destroy(newer.gameObject);
            Assert.Null(Registered(player));

            // With no owner there is no key to clear, so the game's OnDestroy is skipped.
            Character ownerless = NewCharacter(null);
            int exceptions = Count("[Exception]");
            Object.Destroy(ownerless.gameObject);
            Assert.Equal(exceptions, Count("[Exception]"));
        }

        [Fact]
        public void DataOfNonPlayersLeavesTheRegistry()
        {
            // Each shape makes the character a non-player, either by a flag, by an added component
            // or by a room view.
            Action<Character>[] nonPlayers =
            {
                character => character.isBot = true,
                character => character.isZombie = true,
                character => character.isScoutmaster = true,
                character => character.gameObject.AddComponent<MushroomZombie>(),
                character => character.gameObject.AddComponent<Scoutmaster>(),
                character => character.photonView.IsRoomView = true,
            };
            foreach (Action<Character> shape in nonPlayers)
            {
                Player player = new Player { ActorNumber = 1 };
                NewCharacter(player, shape);
                Assert.Null(Registered(player));
            }
        }
    }
}
