/*
 * Checks that loading the plugin patches each listed game method and that destroying its object
 * both removes those patches and drops what it had queued.
 */
using System.Linq;
using System.Reflection;
using CrossplayStutterFix;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests : PluginTest
    {
        /// <summary>
        /// The game methods the plugin is expected to patch, found by name through AccessTools.
        /// </summary>
        private static readonly MethodBase[] Targets =
        {
            AccessTools.Method(typeof(CharacterData), "Awake"),
            AccessTools.Method(typeof(CharacterData), "OnDestroy"),
            AccessTools.Method(typeof(CharacterVoiceHandler), "CheckCommunicationWithUser"),
            AccessTools.Method(typeof(CharacterVoiceHandler), "CheckCommunicationWithCharacter"),
            AccessTools.Method(typeof(CharacterVoiceHandler), "Start"),
            AccessTools.Method(typeof(CharacterVoiceHandler), "OnDestroy"),
            AccessTools.Method(typeof(Character), "WarpPlayer"),
            AccessTools.Method(typeof(Character), "RPCA_Fall"),
            AccessTools.Method(typeof(AnimatedMouth), "Start"),
            AccessTools.Method(typeof(Dynamite), "TestLightWick"),
            AccessTools.Method(typeof(CharacterStats), "Record"),
            AccessTools.Method(typeof(CharacterSpawner), "RPC_NewPlayerSpawn"),
        };

        /// <summary>
        /// Harmony.GetPatchInfo gives null for a method with no patches, hence the null-conditional
        /// call and the comparison with true.
        /// </summary>
        private static bool PatchedByPlugin(MethodBase method) =>
            Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Guid) == true;

        [Fact]
        public void LoadingInstallsEveryPatchAndDestroyingRemovesThem()
        {
            Assert.Contains("Plugin CrossplayStutterFix 1.4.0 is loaded!", Output);
            Assert.DoesNotContain("could not be installed", Output);
            Assert.All(Targets, method => Assert.True(PatchedByPlugin(method), method.Name));

            Object.Destroy(Loader);

            Assert.All(Targets, method => Assert.False(PatchedByPlugin(method), method.Name));
        }

        [Fact]
        public void DestroyingThePluginClearsItsQueues()
        {
            // A character with no owner is made while the first plugin instance runs, so that
            // instance is the one that would queue it.
            Character character = NewCharacter(null);
            Object.Destroy(Loader);
            LoadPlugin();
            Player player = new Player { ActorNumber = 7 };
            character.photonView.Owner = player;

            // After the reload the owner is set and five frames pass; the data must stay
            // unregistered, so the new instance has nothing left from the old queue.
            Frames(5);

            Assert.Null(Registered(player));
        }
    }
}
