// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: Callback<T>, CallResult<T> and the queue that SteamAPI.RunCallbacks drains.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Steamworks
{
    /// <summary>
    /// Hears every event of type T from its construction until Dispose; events arrive during
    /// SteamAPI.RunCallbacks. A game-server listener hears nothing: there is no game server here.
    /// </summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        internal readonly DispatchDelegate Func;

        public static Callback<T> Create(DispatchDelegate func) { return new Callback<T>(func); }

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            Func = func;
            if (!bGameServer)
                CallbackQueue.Listen(typeof(T), this);
        }

        public void Dispose()
        {
            CallbackQueue.Unlisten(typeof(T), this);
        }
    }

    /// <summary>
    /// Receives the result of one asynchronous call: Set binds it to the handle the call returned
    /// (a later Set replaces the binding), and the handler runs at a later RunCallbacks, with
    /// ioFailure false (no I/O fails here).
    /// </summary>
    public sealed class CallResult<T> where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private readonly APIDispatchDelegate func;
        private ulong handle;

        public static CallResult<T> Create(APIDispatchDelegate func) { return new CallResult<T>(func); }

        public CallResult(APIDispatchDelegate func) { this.func = func; }

        public void Set(SteamAPICall_t hAPICall)
        {
            handle = hAPICall.m_SteamAPICall;
            CallbackQueue.Bind(handle, this);
        }

        internal void Deliver(ulong answered, T result)
        {
            if (answered != handle)
                return;
            handle = 0;
            func(result, false);
        }
    }

    /// <summary>
    /// Events and call results waiting for the next RunCallbacks, and the listeners. What a handler
    /// queues waits for the next RunCallbacks. A handler that throws does not stop the others; the
    /// first exception is rethrown once all were delivered.
    /// </summary>
    internal static class CallbackQueue
    {
        private static List<Action> queue = new List<Action>();
        private static readonly Dictionary<Type, List<object>> listeners = new Dictionary<Type, List<object>>();
        private static readonly Dictionary<ulong, object> bound = new Dictionary<ulong, object>();
        private static ulong lastHandle;
        private static Exception failure;

        internal static void Listen(Type type, object listener)
        {
            List<object> list;
            if (!listeners.TryGetValue(type, out list))
                listeners[type] = list = new List<object>();
            list.Add(listener);
        }

        internal static void Unlisten(Type type, object listener)
        {
            List<object> list;
            if (listeners.TryGetValue(type, out list))
                list.Remove(listener);
        }

        internal static void Bind(ulong handle, object callResult)
        {
            if (handle != 0)
                bound[handle] = callResult;
        }

        /// <summary>Queues an event for every listener of T; produce runs at delivery, so it sees the state of that moment.</summary>
        internal static void Post<T>(Func<T> produce) where T : struct
        {
            queue.Add(() => Broadcast(produce()));
        }

        internal static void Post<T>(T value) where T : struct
        {
            Post(() => value);
        }

        /// <summary>Starts an asynchronous call: at the next RunCallbacks complete does the work, and its result goes to the call result bound to the handle, then to the listeners of T.</summary>
        internal static SteamAPICall_t Call<T>(Func<T> complete) where T : struct
        {
            ulong handle = ++lastHandle;
            queue.Add(() =>
            {
                T result = complete();
                object callResult;
                if (bound.TryGetValue(handle, out callResult))
                {
                    bound.Remove(handle);
                    Guard(() => ((CallResult<T>)callResult).Deliver(handle, result));
                }
                Broadcast(result);
            });
            return new SteamAPICall_t(handle);
        }

        private static void Broadcast<T>(T value) where T : struct
        {
            List<object> list;
            if (listeners.TryGetValue(typeof(T), out list))
                foreach (Callback<T> listener in list.ToArray())
                    Guard(() => listener.Func(value));
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { failure = failure ?? e; }
        }

        /// <summary>Delivers what was queued before this call; stops if a handler shuts Steam down.</summary>
        internal static void Run()
        {
            List<Action> batch = queue;
            queue = new List<Action>();
            foreach (Action item in batch)
            {
                if (!SteamWorld.Initialized)
                    break;
                Guard(item);
            }
            Exception first = failure;
            failure = null;
            if (first != null)
                ExceptionDispatchInfo.Capture(first).Throw();
        }

        /// <summary>Drops what is queued (Steam shut down); with listeners true forgets the listeners too.</summary>
        internal static void Clear(bool listenersToo)
        {
            queue.Clear();
            bound.Clear();
            if (listenersToo)
                listeners.Clear();
        }
    }
}
