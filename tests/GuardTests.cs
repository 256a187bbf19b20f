/*
 * Checks the guards put on game methods that fail or log noisily: overlapping warps, a ghost mouth
 * without an audio source, the dynamite wick test before the torso exists, the fall log and a
 * revive recorded first. Each test drives the plain game method into its failing case and then
 * reads the log text in Output or the objects' state.
 */
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class GuardTests : PluginTest
    {
        /// <summary>
        /// No frame passes between the two calls, so the second finds warping still set by the
        /// first coroutine.
        /// </summary>
        private static void OverlappingWarps(Character character)
        {
            character.WarpPlayer(new Vector3(0f, 10f, 0f));
            character.WarpPlayer(new Vector3(0f, 20f, 0f));
        }

        [Fact]
        public void EarlyWarpDoesNotFailAndAnOverlapWarnsInsteadOfTheError()
        {
            Character character = NewCharacter(new Player { ActorNumber = 1 });
            OverlappingWarps(character);
            Frames(1);

            // Both warps are expected to finish within one frame, leaving the later target, 20, in
            // place.
            Assert.Equal(20f, character.Center.y);
            Assert.Equal(1, Count("Overlapping warp"));
            // The overlap gives one warning and none of the game's "already running" error.
            Assert.DoesNotContain("[Error]", Output);

            // Once the climbing component has started, the warp stops climbing as the game does.
            character.data.isClimbing = true;
            character.WarpPlayer(new Vector3());
            Assert.False(character.data.isClimbing);
        }

        [Fact]
        public void OverlapWarningIsLoggedOncePerFiveSeconds()
        {
            Character character = NewCharacter(new Player { ActorNumber = 1 });
            OverlappingWarps(character);
            // After 4 s the second overlap still falls inside the five-second window, so no new
            // warning is counted.
            Frames(1, 4f);
            OverlappingWarps(character);
            Assert.Equal(1, Count("Overlapping warp"));

            // Two more seconds make 6 s since the first warning, so the third overlap logs again.
            Frames(1, 2f);
            OverlappingWarps(character);
            Assert.Equal(2, Count("Overlapping warp"));
        }

        [Fact]
        public void GhostMouthWithoutAudioSourceIsDisabled()
        {
            AnimatedMouth mouth = new GameObject().AddComponent<AnimatedMouth>();
            mouth.isGhost = true;
            // The plain Start would throw on the null audioSource; the test expects the mouth
            // disabled instead.
            Frames(1);

            Assert.False(mouth.enabled);
            Assert.DoesNotContain("[Exception]", Output);
        }

        [Fact]
        public void OtherMouthsStartAsUsual()
        {
            AnimatedMouth ghost = new GameObject().AddComponent<AnimatedMouth>();
            ghost.isGhost = true;
            // A ghost that has an audio source must start as usual, and its Start turns the
            // disabled source back on.
            ghost.audioSource = ghost.gameObject.AddComponent<AudioSource>();
            ghost.audioSource.enabled = false;
            AnimatedMouth living = new GameObject().AddComponent<AnimatedMouth>();
            Frames(1);

            Assert.True(ghost.enabled);
            Assert.True(ghost.audioSource.enabled);
            Assert.True(living.enabled);
            // Its Start ran and failed on the missing audio source, as the game's does.
            Assert.Contains("[Exception] NullReferenceException", Output);
        }

        [Fact]
        public void WickTestWaitsForTheLocalCharactersTorso()
        {
            Dynamite dynamite = new GameObject().AddComponent<Dynamite>();
            // The first call runs with no local character and the second with one whose partDict
            // has no Torso; neither may set testedAgainst.
            dynamite.TestLightWick();
            Character character = NewCharacter(new Player { ActorNumber = 1 });
            Character.localCharacter = character;
            dynamite.TestLightWick();
            Assert.Null(dynamite.testedAgainst);

            Bodypart torso = new GameObject().AddComponent<Bodypart>();
            character.refs.ragdoll.partDict[BodypartType.Torso] = torso;
            dynamite.TestLightWick();

            Assert.Same(torso.transform, dynamite.testedAgainst);
        }

        [Fact]
        public void FallNoLongerLogs()
        {
            NewCharacter(new Player { ActorNumber = 1 }).RPCA_Fall(2f);

            // "falls" is part of the text RPCA_Fall logs, so its absence shows the call was
            // silenced.
            Assert.DoesNotContain("falls", Output);
        }

        [Fact]
        public void ReviveRecordNoLongerLogsItsError()
        {
            CharacterStats stats = new GameObject().AddComponent<CharacterStats>();
            stats.Record(true);

            Assert.DoesNotContain("[Error]", Output);
            // The record itself must still be added; only the error log is dropped.
            Assert.Single(stats.timeline);
        }
    }
}
