/*
 * Rewrites CharacterSpawner.RPC_NewPlayerSpawn so its one StartCoroutine call goes through
 * StartOnce instead, which also receives the map stage, the last revive segment and the RPC info.
 * StartOnce keeps one Flight per spawner and drops new requests while one is running. Accepted
 * requests are hosted by Run on the plugin. Run steps the original routine only while scene/map
 * readiness holds, gives up after 120 seconds of waiting, and stops once the spawner, room or
 * master-client sender no longer matches. LifecycleDiagnostics throttles warnings per key and,
 * through Tick, logs the local character's lifecycle whenever it changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CrossplayStutterFix;

// Defers the late-join spawn coroutine until scene/map state is ready and lets only one run per spawner.
[HarmonyPatch(typeof(CharacterSpawner), "RPC_NewPlayerSpawn")]
internal static class LateJoinSpawnPatch
{
    /// <summary>
    /// Keyed weakly by spawner instance, so an entry does not keep a destroyed spawner alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MonoBehaviour, Flight> Flights = new();

    private static readonly AccessTools.FieldRef<CharacterSpawner, bool> HasSpawned =
        SafeBindings.Field<CharacterSpawner, bool>("hasSpawnedPlayer");

    private const float ReadinessTimeout = 120f;

    /// <summary>
    /// Returning false makes Harmony skip the whole patch when the hasSpawnedPlayer field could not
    /// be bound.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare() => HasSpawned != null;

    private sealed class Flight
    {
        internal bool Running;
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> WrapSpawnRoutine(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo start = AccessTools.Method(
            typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine), new[] { typeof(IEnumerator) });
        MethodInfo wrapper = AccessTools.Method(typeof(LateJoinSpawnPatch), nameof(StartOnce));
        List<CodeInstruction> code = new(instructions);
        int calls = code.FindAll(i => i.Calls(start)).Count;
        // With zero or several calls the right site is ambiguous, so the method is left unchanged.
        if (calls != 1)
        {
            Plugin.Log?.LogWarning(
                $"Spawn coroutine guard not installed: expected one StartCoroutine call, found {calls}. Vanilla spawning retained.");
            return code;
        }

        int startIndex = code.FindIndex(i => i.Calls(start));
        // The spawner and routine are already on the stack for StartCoroutine; replacing that call
        // and inserting three instructions pushes the remaining StartOnce arguments in order. The
        // Coroutine that StartOnce returns then takes the place of StartCoroutine's result.
        code[startIndex].opcode = OpCodes.Ldarg_1; // currentMapStage
        code[startIndex].operand = null;
        code.InsertRange(startIndex + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_3), // lastReviveSegment
            new CodeInstruction(OpCodes.Ldarg_S, (byte)4), // RPC message info
            new CodeInstruction(OpCodes.Call, wrapper)
        });
        return code;
    }

    private static Coroutine StartOnce(
        CharacterSpawner spawner, IEnumerator routine, Segment currentMapStage,
        int lastReviveSegment, PhotonMessageInfo message)
    {
        // The first request for a spawner gets a fresh Flight with Running false.
        Flight flight = Flights.GetOrCreateValue(spawner);
        if (flight.Running)
        {
            (routine as IDisposable)?.Dispose();
            LifecycleDiagnostics.Warn(
                "spawn-duplicate", "Ignored duplicate late-join spawn request while its original coroutine is still running.");
            return null;
        }

        flight.Running = true;
        try
        {
            // The plugin hosts the wrapper: a coroutine stopped with its spawner's object never
            // reaches its finally, which would leave the flight running; Run ends on its own once
            // the spawner is gone or inactive.
            return Plugin.Instance.StartCoroutine(Run(spawner, routine, flight, currentMapStage, lastReviveSegment, message.Sender));
        }
        catch
        {
            // If StartCoroutine throws, the flag is reset so the spawner is not locked out for
            // good.
            flight.Running = false;
            (routine as IDisposable)?.Dispose();
            throw;
        }
    }

    private static IEnumerator Run(
        CharacterSpawner spawner, IEnumerator routine, Flight flight,
        Segment currentMapStage, int lastReviveSegment, Player sender)
    {
        try
        {
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            // Only a Beach stage together with a lastReviveSegment of int.MinValue starts without
            // the map wait. Because of the |= below, the loop can switch the wait on later but
            // never switches it off.
            bool mapWait = currentMapStage != Segment.Beach || lastReviveSegment != int.MinValue;
            float waitingSince = Time.realtimeSinceStartup;
            bool loggedWait = false;
            // Leaving the loop for any of these reasons ends the wrapper without finishing the
            // routine; the finally still clears the flag.
            while (spawner != null && spawner.isActiveAndEnabled && !HasSpawned(spawner) &&
                room != null && room == PhotonNetwork.CurrentRoom && sender != null && sender.IsMasterClient)
            {
                mapWait |= GameHandler.IsOnIsland ||
                    (GameHandler.Instance != null && GameHandler.IsInGameplayScene);
                bool ready = mapWait
                    ? GameHandler.IsOnIslandAndInitialized
                    : GameHandler.Instance != null && GameHandler.IsInMultiplayerScene;
                if (ready)
                {
                    // A later loss of readiness waits its own 120 seconds.
                    waitingSince = Time.realtimeSinceStartup;
                    if (loggedWait)
                    {
                        LifecycleDiagnostics.Warn("spawn-map-ready", "Scene/map initialized; resuming the original late-join spawn routine.");
                        loggedWait = false;
                    }
                    // The routine advances one step per readiness check, so it stops stepping as
                    // soon as readiness is lost.
                    if (!routine.MoveNext()) yield break;
                    yield return routine.Current;
                    continue;
                }
                // For example, waiting that starts at t=10 while the scene never becomes ready
                // ends at the first check at or after t=130.
                if (Time.realtimeSinceStartup - waitingSince >= ReadinessTimeout)
                {
                    LifecycleDiagnostics.Warn(
                        "spawn-map-timeout",
                        "Late-join spawn timed out waiting for scene/map readiness; no airport fallback was attempted. A fresh host request can retry.");
                    yield break;
                }
                if (!loggedWait)
                {
                    loggedWait = true;
                    LifecycleDiagnostics.Warn(
                        "spawn-map-wait",
                        $"Deferring late-join spawn until scene/map initialization is ready (segment={currentMapStage}, lastRevive={lastReviveSegment}).");
                }
                yield return null;
            }
            yield break;
        }
        finally
        {
            // Runs on normal end, timeout or exception, so a new request can always start
            // afterwards.
            flight.Running = false;
            (routine as IDisposable)?.Dispose();
        }
    }
}

internal static class LifecycleDiagnostics
{
    private static readonly Dictionary<string, float> LastWarnings = new();

    internal static void Warn(string key, string message)
    {
        float now = Time.realtimeSinceStartup;
        // A repeat with the same key inside 5 seconds is dropped even when its text differs, for
        // example a second "spawn-map-wait" 3 seconds later.
        if (LastWarnings.TryGetValue(key, out float last) && now - last < 5f) return;
        LastWarnings[key] = now;
        Plugin.Log?.LogWarning(message);
    }

    internal static void WarpWarning(object message) =>
        Warn("warp-overlap", message?.ToString() ?? "Overlapping warp.");

    private static Character _lastCharacter;
    private static bool _lastDead;
    private static float _nextCheck;

    internal static void Tick()
    {
        // Throttles the check to at most once per second of real time.
        if (Time.realtimeSinceStartup < _nextCheck) return;
        _nextCheck = Time.realtimeSinceStartup + 1f;
        Character character = Character.localCharacter;
        if (character == null)
        {
            // Clearing this makes the next character to appear log again, even if it is the same
            // object.
            _lastCharacter = null;
            return;
        }
        Bodypart hip = character.data != null && character.refs?.ragdoll != null &&
                          character.refs.ragdoll.partDict.TryGetValue(BodypartType.Hip, out Bodypart part) &&
                          part != null && part.transform != null
            ? part
            : null;
        // When there is no usable hip part, the stored state is left as it is and the next tick
        // tries again.
        if (hip == null) return;

        bool dead = character.data.dead;
        // Logs only when the character instance or its dead flag changes since the last logged
        // state.
        if (!ReferenceEquals(_lastCharacter, character) || dead != _lastDead)
        {
            Plugin.Log?.LogInfo(
                $"Local lifecycle: view={character.photonView?.ViewID}, dead={dead}, fullyPassedOut={character.data.fullyPassedOut}, warping={character.warping}, position={character.Center}." +
                (dead
                    ? " Vanilla FixedUpdate pulls dead characters toward (0, 5000, -5000); this message does not mean death was illegitimate."
                    : string.Empty));
            _lastCharacter = character;
            _lastDead = dead;
        }
    }
}
