using System;
using System.IO;
using CrossplayStutterFix;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

// Harmony's patches, the plugin's queues and the engine's clock are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the plugin as the mod loader does, on a fresh room, with the console captured, and
    /// destroys it afterwards. The clock first moves past every throttle window of earlier tests.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();

        protected PluginTest()
        {
            Console.SetOut(_output);
            // A new room and an unready map first, so that a spawn still waiting from an earlier
            // test ends in the frame below instead of spawning.
            PhotonNetwork.CurrentRoom = new Room();
            GameHandler.Instance = null;
            GameHandler.IsOnIsland = GameHandler.IsInGameplayScene = false;
            GameHandler.IsInMultiplayerScene = GameHandler.IsOnIslandAndInitialized = false;
            PlayerLoop.Frame(10f);
            Character.localCharacter = null;
            CharacterVoiceHandler.Blocked.Clear();
            CharacterVoiceHandler.Muted.Clear();
            LoadPlugin();
        }

        /// <summary>The plugin's GameObject, destroyed when the test ends.</summary>
        protected GameObject Loader { get; private set; }

        protected void LoadPlugin()
        {
            Loader = new GameObject();
            Loader.AddComponent<Plugin>();
        }

        protected string Output => _output.ToString();

        protected int Count(string text) => Output.Split(text).Length - 1;

        protected static void Frames(int count, float seconds = 0.1f)
        {
            for (int frame = 0; frame < count; frame++)
                PlayerLoop.Frame(seconds);
        }

        /// <summary>
        /// A character as the game builds one: view, character, data, voice, climbing; shape sets
        /// the character up before its data wakes.
        /// </summary>
        protected static Character NewCharacter(Player owner, Action<Character> shape = null)
        {
            GameObject body = new GameObject();
            body.AddComponent<PhotonView>().Owner = owner;
            Character character = body.AddComponent<Character>();
            shape?.Invoke(character);
            body.AddComponent<CharacterData>();
            body.AddComponent<CharacterVoiceHandler>();
            body.AddComponent<CharacterClimbing>();
            return character;
        }

        protected static CharacterData Registered(Player player) =>
            CharacterData.TryGetPlayerData(player, out CharacterData data) ? data : null;

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Loader);
            Console.SetOut(_console);
        }
    }
}
