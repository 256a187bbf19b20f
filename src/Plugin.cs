/*
 * Keeps the game's static player-to-CharacterData registry pointing at the newest live player
 * character, and delays voice-permission checks until that data exists. Patches on CharacterData
 * Awake and OnDestroy maintain the registry through a creation counter and a retry queue. Each
 * successful registration notifies VoiceInitializationManager, which writes the data into matching
 * CharacterVoiceHandler instances and reruns the game's check through a reverse patch. Both queues
 * are retried every 0.25 seconds from the plugin's Update, and voice entries expire after 30
 * seconds. Other patches guard warp climbing calls, ghost mouths without an audio source and early
 * dynamite wick tests, and silence selected game log calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CrossplayStutterFix
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Solvatec.CrossplayStutterFix";
        public const string Name = "CrossplayStutterFix";
        public const string Version = "1.4.0";

        /// <summary>
        /// Static so patch classes and SafeBindings can log; it stays null until Awake runs, which
        /// is why callers use Plugin.Log?.
        /// </summary>
        internal static ManualLogSource Log;

        internal static Plugin Instance;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            _harmony = new Harmony(Guid);
            // Each class with a class-level HarmonyPatch attribute is patched on its own, so an
            // exception from one class, such as a missing target method, only logs a warning and
            // the remaining classes still install.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
            {
                if (!Attribute.IsDefined(type, typeof(HarmonyPatch)))
                    continue;
                try
                {
                    // The class processor calls the class's HarmonyPrepare first, and a false
                    // result skips the class without throwing; SafeBindings warnings surface here
                    // because Prepare is the first code to read those static fields.
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception exception)
                {
                    // GetBaseException unwraps reflection wrappers down to the innermost cause.
                    Logger.LogWarning("Patch " + type.Name + " could not be installed: " + exception.GetBaseException().Message);
                }
            }

            Logger.LogMessage("Plugin " + Name + " " + Version + " is loaded!");
        }

        private void Update()
        {
            // Registry retries run before voice retries, so data registered in this frame has
            // already cleared its voice queue entries through DataRegistered.
            CharacterDataRegistryPatch.Tick();
            VoiceInitializationManager.Tick();
            LifecycleDiagnostics.Tick();
        }

        private void OnDestroy()
        {
            // Queued state is cleared before unpatching so the static lists hold no references to
            // game objects after the plugin is gone.
            VoiceInitializationManager.Reset();
            CharacterDataRegistryPatch.Reset();
            _harmony?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(CharacterData))]
    internal static class CharacterDataRegistryPatch
    {
        /// <summary>
        /// Null when CharacterData.m_instances cannot be bound; Available is then false, which
        /// disables this class and, through VoiceInitializationManager.Available, the voice patches
        /// too.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dictionary<Player, CharacterData>> Instances =
            SafeBindings.Registry();

        /// <summary>
        /// Creation order of player CharacterData, assigned in the Awake prefix before the game's
        /// Awake body runs; a higher number means created later, and TryRegister uses it so an
        /// older instance never replaces a newer one.
        /// </summary>
        private static readonly Dictionary<CharacterData, long> Generations = new Dictionary<CharacterData, long>();
        /// <summary>
        /// Player data that Awake could not register, typically because its PhotonView had no owner
        /// yet; Tick retries it.
        /// </summary>
        private static readonly List<CharacterData> Pending = new List<CharacterData>();
        private static long _generation;
        private static float _nextRetry;

        internal static bool Available => Instances != null;

        [HarmonyPrepare]
        private static bool Prepare() => Available;

        internal static bool IsPlayerCharacter(Character character)
        {
            // Both the flags and the MushroomZombie and Scoutmaster components are checked, and
            // room-owned views are excluded, so only characters owned by an actual player pass.
            return character != null
                && !character.isBot
                && !character.isZombie
                && !character.isScoutmaster
                && character.GetComponent<MushroomZombie>() == null
                && character.GetComponent<Scoutmaster>() == null
                && character.photonView != null
                && !character.photonView.IsRoomView;
        }

        internal static bool IsPlayerData(CharacterData data)
        {
            return data != null && IsPlayerCharacter(data.GetComponent<Character>());
        }

        [HarmonyPrefix]
        [HarmonyPatch("Awake")]
        private static void RememberCreation(CharacterData __instance)
        {
            // The counter is incremented before use, so the first tracked instance gets 1.
            if (IsPlayerData(__instance))
                Generations[__instance] = ++_generation;
        }

        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void RegisterNewestCharacter(CharacterData __instance)
        {
            // Non-player data must not stay in the registry: an entry under its owner is removed
            // only while it still refers to this exact instance, so other data registered for that
            // owner is untouched.
            if (!IsPlayerData(__instance))
            {
                Player player = __instance.GetComponentInParent<PhotonView>()?.Owner;
                Dictionary<Player, CharacterData> instances = Instances.Invoke();
                if (player != null && instances != null
                    && instances.TryGetValue(player, out CharacterData registered)
                    && ReferenceEquals(registered, __instance))
                {
                    instances.Remove(player);
                }
                return;
            }

            // Registration fails only when the owner or the registry is missing; such data is
            // queued once for Tick.
            if (!TryRegister(__instance) && !Pending.Contains(__instance))
                Pending.Add(__instance);
        }

        /// <summary>
        /// Harmony skips postfixes when Awake throws, so this finalizer catches that path. An
        /// ArgumentNullException on parameter key is what a dictionary throws for a null key, and
        /// queueing is limited to player data whose owner is indeed null. The exception is returned
        /// unchanged, so the game still sees it.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch("Awake")]
        private static Exception RetryMissingOwner(CharacterData __instance, Exception __exception)
        {
            if (__exception is ArgumentNullException { ParamName: "key" } && IsPlayerData(__instance))
            {
                Player player = __instance.GetComponentInParent<PhotonView>()?.Owner;
                if (player == null && !Pending.Contains(__instance))
                    Pending.Add(__instance);
            }
            return __exception;
        }

        private static bool TryRegister(CharacterData data)
        {
            // Returning true drops null or non-player data from the queue; only false keeps an
            // entry waiting.
            if (data == null || !IsPlayerData(data))
                return true;

            Player player = data.GetComponentInParent<PhotonView>()?.Owner;
            Dictionary<Player, CharacterData> instances = Instances.Invoke();
            if (player == null || instances == null)
                return false;

            // Keeps a newer registered instance. Example: the registry holds generation 5 and data
            // is generation 4, so 5 > 4 and nothing changes; data with generation 6, or a current
            // entry with no generation, is written over.
            if (instances.TryGetValue(player, out CharacterData current)
                && current != null
                && Generations.TryGetValue(current, out long currentGeneration)
                && Generations.TryGetValue(data, out long newGeneration)
                && currentGeneration > newGeneration)
            {
                return true;
            }

            // The indexer adds or replaces, then the voice manager binds any handlers and queued
            // players for this owner.
            instances[player] = data;
            VoiceInitializationManager.DataRegistered(player, data);
            return true;
        }

        internal static void Tick()
        {
            // Real time is used, so retries continue while the game is paused or time-scaled.
            if (!Available || Pending.Count == 0 || Time.realtimeSinceStartup < _nextRetry)
                return;

            _nextRetry = Time.realtimeSinceStartup + 0.25f;
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (int index = Pending.Count - 1; index >= 0; index--)
            {
                if (TryRegister(Pending[index]))
                    Pending.RemoveAt(index);
            }
        }

        internal static void Reset()
        {
            Pending.Clear();
            Generations.Clear();
            // The counter restarts together with Generations, so no stale number can outrank a new
            // one.
            _generation = 0;
            _nextRetry = 0;
        }

        [HarmonyPrefix]
        [HarmonyPatch("OnDestroy")]
        private static bool PreserveNewerCharacter(CharacterData __instance)
        {
            // Destroyed data leaves both tables first, so later comparisons in TryRegister treat
            // it as untracked.
            Pending.Remove(__instance);
            Generations.Remove(__instance);
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            Dictionary<Player, CharacterData> instances = Instances.Invoke();
            // Returning false skips the game's OnDestroy; with no owner or no registry there is no
            // entry to compare against.
            if (view?.Owner == null || instances == null)
                return false;
            // The game's OnDestroy runs only when the registry has no entry for this owner or the
            // entry is this instance, so a different registered instance is left alone by it.
            return !instances.TryGetValue(view.Owner, out CharacterData current)
                || ReferenceEquals(current, __instance);
        }
    }

    [HarmonyPatch(typeof(CharacterVoiceHandler))]
    internal static class VoiceDataInitializationPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() => VoiceInitializationManager.Available;

        // The game's check runs only once the player's data is registered, so its platform blocks
        // and user mutes hold; before that it would fail, and the player is queued instead.
        [HarmonyPrefix]
        [HarmonyPatch("CheckCommunicationWithUser")]
        private static bool InitializePlayer(Player p)
        {
            // When data is ready, TryInitialize has already rerun the check on matching handlers,
            // and returning true lets this call run as well.
            return VoiceInitializationManager.InitializeOrQueue(p);
        }

        [HarmonyPrefix]
        [HarmonyPatch("CheckCommunicationWithCharacter")]
        private static bool InitializeCharacter(Character c)
        {
            // Non-player characters return false and skip the game's check; the view's Controller
            // is used as the player here.
            return CharacterDataRegistryPatch.IsPlayerCharacter(c)
                && VoiceInitializationManager.InitializeOrQueue(c.photonView.Controller);
        }

        // The game's own check, unpatched, for data that becomes ready after the game asked.
        [HarmonyReversePatch]
        [HarmonyPatch("CheckCommunicationWithUser")]
        internal static void CheckCommunication(CharacterVoiceHandler handler, Player p)
        {
            // Harmony replaces this body with the game's method.
        }
    }

    [HarmonyPatch(typeof(CharacterVoiceHandler))]
    internal static class VoiceHandlerDataPatch
    {
        [HarmonyPrepare]
        private static bool Prepare() => VoiceInitializationManager.Available;

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void BindCharacterData(CharacterVoiceHandler __instance)
        {
            // Handlers whose character is not a player are ignored by the manager.
            VoiceInitializationManager.RegisterHandler(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnDestroy")]
        private static void ForgetHandler(CharacterVoiceHandler __instance)
        {
            // RebindHandlers and Tick also drop destroyed handlers they come across.
            VoiceInitializationManager.UnregisterHandler(__instance);
        }
    }

    internal static class VoiceInitializationManager
    {
        /// <summary>
        /// Both are real-time seconds: a queued entry is retried at most four times a second and
        /// dropped 30 seconds after it was first queued, about 120 attempts.
        /// </summary>
        private const float RetryInterval = 0.25f;
        private const float RetryTimeout = 30f;

        private static readonly AccessTools.FieldRef<CharacterVoiceHandler, Character> HandlerCharacter =
            SafeBindings.Field<CharacterVoiceHandler, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterVoiceHandler, CharacterData> HandlerData =
            SafeBindings.Field<CharacterVoiceHandler, CharacterData>("m_characterData");

        /// <summary>
        /// Every player handler seen since Start, so newly registered data can be pushed into each
        /// one; PendingHandlers holds only those still lacking data.
        /// </summary>
        private static readonly List<CharacterVoiceHandler> ActiveHandlers = new List<CharacterVoiceHandler>();
        private static readonly List<PendingHandler> PendingHandlers = new List<PendingHandler>();
        private static readonly List<PendingPlayer> PendingPlayers = new List<PendingPlayer>();
        private static float _nextRetry;

        internal static bool Available =>
            CharacterDataRegistryPatch.Available && HandlerCharacter != null && HandlerData != null;

        /// <summary>
        /// Returns true only when data was found and handlers were rebound; the caller then lets
        /// the game's check run.
        /// </summary>
        internal static bool InitializeOrQueue(Player player)
        {
            if (player == null)
                return false;
            if (TryInitialize(player))
            {
                RemovePendingPlayer(player.ActorNumber);
                return true;
            }
            for (int index = 0; index < PendingPlayers.Count; index++)
            {
                // Players are matched by ActorNumber; a repeat request refreshes the stored Player
                // but keeps the first expiry, so repeated calls never extend the 30-second window.
                if (PendingPlayers[index].Player.ActorNumber == player.ActorNumber)
                {
                    PendingPlayers[index].Player = player;
                    return false;
                }
            }
            PendingPlayers.Add(new PendingPlayer(player, Time.realtimeSinceStartup + RetryTimeout));
            return false;
        }

        internal static void DataRegistered(Player player, CharacterData data)
        {
            // Called right after the registry write, so waiting entries for this actor are served
            // at once rather than at the next Tick.
            if (!Available || !CharacterDataRegistryPatch.IsPlayerData(data))
                return;
            RemovePendingPlayer(player.ActorNumber);
            RebindHandlers(player, data);
        }

        internal static void RegisterHandler(CharacterVoiceHandler handler)
        {
            if (!Available || !CharacterDataRegistryPatch.IsPlayerCharacter(HandlerCharacter.Invoke(handler)))
                return;
            if (!ActiveHandlers.Contains(handler))
                ActiveHandlers.Add(handler);
            // Data that already exists is bound immediately; otherwise the handler is queued once
            // with its own 30-second expiry.
            if (TryBind(handler))
            {
                RemovePendingHandler(handler);
                return;
            }
            for (int index = 0; index < PendingHandlers.Count; index++)
            {
                if (PendingHandlers[index].Handler == handler)
                    return;
            }
            PendingHandlers.Add(new PendingHandler(handler, Time.realtimeSinceStartup + RetryTimeout));
        }

        internal static void UnregisterHandler(CharacterVoiceHandler handler)
        {
            ActiveHandlers.Remove(handler);
            RemovePendingHandler(handler);
        }

        internal static void Tick()
        {
            // Skipped without bindings, with both queues empty, or before the next 0.25-second
            // slot.
            if (!Available || (PendingPlayers.Count == 0 && PendingHandlers.Count == 0)
                || Time.realtimeSinceStartup < _nextRetry)
                return;
            float now = Time.realtimeSinceStartup;
            _nextRetry = now + RetryInterval;
            for (int index = PendingPlayers.Count - 1; index >= 0; index--)
            {
                PendingPlayer pending = PendingPlayers[index];
                // Entries leave on success or once expired; an expired player is dropped without
                // running the check.
                if (TryInitialize(pending.Player) || now >= pending.ExpiresAt)
                    PendingPlayers.RemoveAt(index);
            }
            for (int index = PendingHandlers.Count - 1; index >= 0; index--)
            {
                PendingHandler pending = PendingHandlers[index];
                // Handler == null uses Unity's overloaded equality, so destroyed handlers count as
                // null and are dropped.
                if (pending.Handler == null || TryBind(pending.Handler) || now >= pending.ExpiresAt)
                    PendingHandlers.RemoveAt(index);
            }
        }

        internal static void Reset()
        {
            ActiveHandlers.Clear();
            PendingHandlers.Clear();
            PendingPlayers.Clear();
            _nextRetry = 0;
        }

        private sealed class PendingHandler
        {
            internal PendingHandler(CharacterVoiceHandler handler, float expiresAt)
            {
                Handler = handler;
                ExpiresAt = expiresAt;
            }
            internal CharacterVoiceHandler Handler { get; }
            internal float ExpiresAt { get; }
        }

        private sealed class PendingPlayer
        {
            internal PendingPlayer(Player player, float expiresAt)
            {
                Player = player;
                ExpiresAt = expiresAt;
            }
            /// <summary>
            /// Settable so InitializeOrQueue can store a newer Player object for the same actor
            /// without resetting ExpiresAt.
            /// </summary>
            internal Player Player { get; set; }
            internal float ExpiresAt { get; }
        }

        private static bool TryInitialize(Player player)
        {
            // The game's lookup must return data that belongs to a player character; on success
            // every active handler for that actor is rebound.
            if (!CharacterData.TryGetPlayerData(player, out CharacterData data)
                || !CharacterDataRegistryPatch.IsPlayerData(data))
            {
                return false;
            }
            RebindHandlers(player, data);
            return true;
        }

        /// <summary>
        /// Finds the handler's owning player, writes that player's data into m_characterData, then
        /// runs the game's unpatched check. Returns false when the owner or data is missing,
        /// leaving the handler queued.
        /// </summary>
        private static bool TryBind(CharacterVoiceHandler handler)
        {
            Character character = HandlerCharacter.Invoke(handler);
            Player player = character?.photonView?.Owner;
            if (player == null || !CharacterData.TryGetPlayerData(player, out CharacterData data)
                || !CharacterDataRegistryPatch.IsPlayerData(data))
            {
                return false;
            }
            HandlerData.Invoke(handler) = data;
            VoiceDataInitializationPatch.CheckCommunication(handler, player);
            return true;
        }

        private static void RebindHandlers(Player player, CharacterData data)
        {
            // Matching uses ActorNumber because the handler's owner and the given Player can be
            // different objects for the same actor; destroyed handlers found along the way leave
            // both lists.
            for (int index = ActiveHandlers.Count - 1; index >= 0; index--)
            {
                CharacterVoiceHandler handler = ActiveHandlers[index];
                if (handler == null)
                {
                    ActiveHandlers.RemoveAt(index);
                    RemovePendingHandler(handler);
                    continue;
                }
                Character character = HandlerCharacter.Invoke(handler);
                Player owner = character?.photonView?.Owner;
                if (owner != null && owner.ActorNumber == player.ActorNumber)
                {
                    HandlerData.Invoke(handler) = data;
                    VoiceDataInitializationPatch.CheckCommunication(handler, player);
                    RemovePendingHandler(handler);
                }
            }
        }

        private static void RemovePendingHandler(CharacterVoiceHandler handler)
        {
            // Removes every match, walking backwards so removals skip nothing.
            for (int index = PendingHandlers.Count - 1; index >= 0; index--)
            {
                if (PendingHandlers[index].Handler == handler)
                    PendingHandlers.RemoveAt(index);
            }
        }

        private static void RemovePendingPlayer(int actorNumber)
        {
            for (int index = PendingPlayers.Count - 1; index >= 0; index--)
            {
                if (PendingPlayers[index].Player.ActorNumber == actorNumber)
                    PendingPlayers.RemoveAt(index);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "WarpPlayer")]
    internal static class CharacterWarpPatch
    {
        private static readonly MethodInfo StopClimbing =
            AccessTools.Method(typeof(CharacterClimbing), nameof(CharacterClimbing.StopAnyClimbing));
        private static readonly MethodInfo SafeStopClimbing =
            AccessTools.Method(typeof(CharacterWarpPatch), nameof(StopClimbingWhenReady));
        private static readonly MethodInfo LogError =
            AccessTools.Method(typeof(Debug), nameof(Debug.LogError), new Type[] { typeof(object) });
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> ClimbingCharacter =
            SafeBindings.Field<CharacterClimbing, Character>("character");

        /// <summary>
        /// Error-log calls in WarpPlayer are redirected here and receive the same argument the
        /// error log would have.
        /// </summary>
        private static readonly MethodInfo WarpWarning =
            AccessTools.Method(typeof(LifecycleDiagnostics), nameof(LifecycleDiagnostics.WarpWarning));

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Without these bindings the climbing rewrite would have nothing to match or nothing
            // to call, so the class is skipped.
            return ClimbingCharacter != null && StopClimbing != null && SafeStopClimbing != null;
        }

        [HarmonyPrefix]
        private static void TraceOverlap(Character __instance, Vector3 position)
        {
            // An overlapping warp is only reported; this prefix returns void, so the game's method
            // always runs.
            if (__instance.warping)
            {
                LifecycleDiagnostics.Warn(
                    "warp-overlap",
                    string.Format(
                        "Overlapping warp: view={0}, dead={1}, target={2}. Vanilla will stop its previous warp routine.",
                        __instance.photonView?.ViewID, __instance.data?.dead, position));
            }
        }

        /// <summary>
        /// An instance call to StopAnyClimbing leaves the CharacterClimbing reference on the stack,
        /// so turning it into a static call to StopClimbingWhenReady passes that reference as its
        /// argument; Call replaces Callvirt because the target is now static.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> GuardEarlyWarp(IEnumerable<CodeInstruction> instructions)
        {
            int climbingMatches = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(StopClimbing))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = SafeStopClimbing;
                    climbingMatches++;
                }
                else if (instruction.Calls(LogError))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = WarpWarning;
                }
                yield return instruction;
            }

            // Because this is an iterator, the count is checked only after Harmony has read every
            // instruction.
            if (climbingMatches == 0)
                Plugin.Log?.LogWarning("Warp climbing guard found no matching call; game code may have changed.");
        }

        private static void StopClimbingWhenReady(CharacterClimbing climbing)
        {
            // The stop is skipped while the climbing component's character field is still unset.
            if (climbing != null && ClimbingCharacter.Invoke(climbing) != null)
                climbing.StopAnyClimbing();
        }
    }

    [HarmonyPatch(typeof(AnimatedMouth), "Start")]
    internal static class MalformedGhostMouthPatch
    {
        [HarmonyPrefix]
        private static bool DisableIfAudioSourceIsMissing(AnimatedMouth __instance)
        {
            // Non-ghosts, and ghosts that do have an audio source, run Start normally.
            if (!__instance.isGhost || __instance.audioSource != null)
                return true;

            // A malformed ghost prefab is a vanilla data error, not a per-frame path.
            __instance.enabled = false;
            // Skipping Start keeps its code away from the missing source, and a disabled component
            // receives no Update calls.
            return false;
        }
    }

    [HarmonyPatch(typeof(Dynamite), "TestLightWick")]
    internal static class DynamiteProximityPatch
    {
        /// <summary>
        /// Last local character that passed the readiness check, so the dictionary lookup repeats
        /// only until a character becomes ready, and a new local character is checked again.
        /// </summary>
        private static Character _readyCharacter;

        [HarmonyPrefix]
        private static bool RunWhenLocalCharacterIsUsable()
        {
            Character character = Character.localCharacter;
            if (character == null)
                return false;

            // A fresh character can reach TestLightWick before its ragdoll
            // parts dictionary is populated.
            if (character == _readyCharacter)
                return true;

            // Until the ragdoll has a Torso entry with a live transform, the game's method is
            // skipped for this call.
            if (character.refs != null
                && character.refs.ragdoll != null
                && character.refs.ragdoll.partDict.TryGetValue(BodypartType.Torso, out var torso)
                && torso != null
                && torso.transform != null)
            {
                _readyCharacter = character;
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_Fall")]
    internal static class FallDiagnosticPatch
    {
        /// <summary>
        /// The field name hides Plugin.Log, so the plugin logger is written out in full below.
        /// </summary>
        private static readonly MethodInfo Log =
            AccessTools.Method(typeof(Debug), nameof(Debug.Log), new Type[] { typeof(object) });

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RemoveRepeatedFallLog(IEnumerable<CodeInstruction> instructions)
        {
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(Log))
                {
                    matches++;
                    // Debug.Log takes one argument and returns nothing, so Pop discards the
                    // message already pushed and leaves the stack as the call would. Example:
                    // ldstr msg; call Log becomes ldstr msg; pop.
                    instruction.opcode = OpCodes.Pop;
                    instruction.operand = null;
                }
                yield return instruction;
            }
            // A log-stripped game build has no Debug.Log call, so there is simply nothing to replace.
            if (matches == 0)
                Plugin.Log?.LogInfo("Fall log suppression: no matching log call (possibly a log-stripped game build).");
        }
    }

    [HarmonyPatch(typeof(CharacterStats), "Record")]
    internal static class ReviveTimelineDiagnosticPatch
    {
        private static readonly MethodInfo LogError =
            AccessTools.Method(typeof(Debug), nameof(Debug.LogError), new Type[] { typeof(object) });

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RemoveReviveErrorStack(IEnumerable<CodeInstruction> instructions)
        {
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(LogError))
                {
                    matches++;
                    // LogError(object) also consumes one value and returns void, so Pop keeps the
                    // IL balanced while the rest of Record runs unchanged.
                    instruction.opcode = OpCodes.Pop;
                    instruction.operand = null;
                }
                yield return instruction;
            }
            if (matches == 0)
                Plugin.Log?.LogInfo("Revive log suppression: no matching error-log call (possibly a log-stripped game build).");
        }
    }

    /// <summary>
    /// Turns a field that cannot be bound into a logged warning and a null result, which patch
    /// classes check in Prepare or Available instead of failing in a static initializer.
    /// </summary>
    internal static class SafeBindings
    {
        internal static AccessTools.FieldRef<T, F> Field<T, F>(string name) where T : class
        {
            try
            {
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Disabled dependent patches: cannot bind " + typeof(T).Name + "." + name
                    + ": " + exception.Message);
                return null;
            }
        }

        internal static AccessTools.FieldRef<Dictionary<Player, CharacterData>> Registry()
        {
            try
            {
                // m_instances is static, so it is bound as a static field reference; each Invoke
                // reads the field's current dictionary, so a replaced dictionary is still seen.
                return AccessTools.StaticFieldRefAccess<Dictionary<Player, CharacterData>>(
                    AccessTools.Field(typeof(CharacterData), "m_instances"));
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogWarning("Registry/voice patches disabled: cannot bind CharacterData.m_instances: "
                    + exception.Message);
                return null;
            }
        }
    }
}
