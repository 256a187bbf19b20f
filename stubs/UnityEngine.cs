// Stand-in for the Unity engine: objects that compare equal to null once destroyed, game objects
// with components, behaviours, coroutines, the real-time clock and the console. There is no
// engine loop; PlayerLoop.Frame runs one frame by hand on a clock of its own, so the plugin's
// timed rules are reached without waiting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Equality stays by reference; only null comparison changes.
    public class Object
    {
        private bool _destroyed;

        // A destroyed object compares equal to null, as it does in Unity.
        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            Component[] dying = obj is GameObject gameObject ? gameObject.Components.ToArray() : new[] { (Component)obj };
            // Every OnDestroy runs before any sibling is gone, so each can still reach the others.
            foreach (Component component in dying)
                PlayerLoop.Send(component, "OnDestroy");
            foreach (Component component in dying)
            {
                component._destroyed = true;
                component.gameObject.Components.Remove(component);
            }
            obj._destroyed = true;
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>Deactivating stops the coroutines of its behaviours, as Unity does, without their finally blocks.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value)
                PlayerLoop.Coroutines.RemoveAll(running => running.Owner.gameObject == this);
        }

        /// <summary>Awake runs at once; an exception there is printed and the component stays.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Behaviours.Add(behaviour);
                PlayerLoop.Send(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public sealed class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && this != null && gameObject.activeSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        /// <summary>Runs the routine at once up to its first yield, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (PlayerLoop.Step(routine))
                PlayerLoop.Coroutines.Add((this, routine));
            return new Coroutine();
        }
    }

    public sealed class Coroutine
    {
    }

    public sealed class AudioSource : Behaviour
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    /// <summary>The engine's frame, run by hand: the host program or a test calls Frame.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines =
            new List<(MonoBehaviour Owner, IEnumerator Routine)>();

        /// <summary>
        /// Moves the clock on by the given seconds, runs Start once on each new enabled behaviour,
        /// Update on each enabled one, then one step of each running coroutine.
        /// </summary>
        public static void Frame(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            Behaviours.RemoveAll(behaviour => behaviour == null);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour != null && behaviour.enabled && !behaviour.Started)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour != null && behaviour.enabled)
                    Send(behaviour, "Update");
            }
            // A destroyed owner's coroutines stop, again without their finally blocks.
            foreach ((MonoBehaviour Owner, IEnumerator Routine) running in Coroutines.ToArray())
            {
                if (running.Owner == null || !Step(running.Routine))
                    Coroutines.Remove(running);
            }
        }

        internal static void Send(Component target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(
                message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null)
                Run(() => method.Invoke(target, null));
        }

        internal static bool Step(IEnumerator routine) => Run(() => routine.MoveNext());

        // An exception is printed as Unity's console does and ends only the call that threw.
        private static bool Run(Func<object> call)
        {
            try
            {
                return call() is true;
            }
            catch (Exception exception)
            {
                Exception cause = exception is TargetInvocationException { InnerException: not null } ? exception.InnerException : exception;
                Console.WriteLine("[Exception] " + cause.GetType().Name + ": " + cause.Message);
                return false;
            }
        }
    }
}
