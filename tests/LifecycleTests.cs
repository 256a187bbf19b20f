/*
 * Checks the local character's lifecycle log: nothing is logged until the hip exists, a line comes
 * only when the state changes, and lines are at least a second apart.
 */
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LifecycleTests : PluginTest
    {
        private static Character NewLocalCharacter()
        {
            Character character = NewCharacter(new Player { ActorNumber = 1 });
            Character.localCharacter = character;
            return character;
        }

        private static void AddHip(Character character) =>
            character.refs.ragdoll.partDict[BodypartType.Hip] = new GameObject().AddComponent<Bodypart>();

        [Fact]
        public void LocalStateIsLoggedWhenItChangesAtMostOnceASecond()
        {
            Character character = NewLocalCharacter();
            Frames(1, 1.1f);
            Assert.DoesNotContain("Local lifecycle", Output);

            AddHip(character);
            Frames(2, 1.1f);
            Assert.Equal(1, Count("Local lifecycle"));

            character.data.dead = true;
            // After 0.5 s the change to dead is still held back; the next 0.6 s passes the
            // one-second gap, so dead=True appears once.
            Frames(1, 0.5f);
            Assert.Equal(1, Count("Local lifecycle"));
            Frames(1, 0.6f);
            Assert.Equal(1, Count("dead=True"));

            // A new local character with a hip counts as a change and gives a third line.
            AddHip(NewLocalCharacter());
            Frames(1, 1.1f);
            Assert.Equal(3, Count("Local lifecycle"));
        }
    }
}
