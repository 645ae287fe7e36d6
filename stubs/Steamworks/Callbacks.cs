// Stand-in for the Steamworks.NET wrapper and the Steam client: an in-process fake, no Steam here. This file: Callback<T>, CallResult<T> and the queue that SteamAPI.RunCallbacks drains.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// A listener for every event of type T (a *_t struct). It is registered from construction
    /// until Unregister or Dispose; events are delivered during SteamAPI.RunCallbacks, to every
    /// registered listener of that type. Listeners made with bGameServer true hear nothing: there
    /// is no game server in this process.
    /// </summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate func;
        private readonly bool gameServer;

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func, false);
        }

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            gameServer = bGameServer;
            Register(func);
        }

        internal bool IsRegistered
        {
            get { return CallbackQueue.IsRegistered(typeof(T), this); }
        }

        /// <summary>Sets the handler and (re)registers this listener.</summary>
        private void Register(DispatchDelegate func)
        {
            if (func == null)
                throw new ArgumentNullException("func");
            this.func = func;
            if (!gameServer)
                CallbackQueue.AddListener(typeof(T), this);
        }

        public void Unregister()
        {
            CallbackQueue.RemoveListener(typeof(T), this);
        }

        public void Dispose()
        {
            Unregister();
        }

        internal void Invoke(T param)
        {
            DispatchDelegate f = func;
            if (f != null)
                f(param);
        }
    }

    /// <summary>
    /// Receives the result of one asynchronous call: Set(handle) binds it to the handle an API
    /// call returned, and the handler runs with (result, ioFailure) at a later
    /// SteamAPI.RunCallbacks. After delivery, Cancel, or a new Set, it is no longer bound to that
    /// handle. The in-process stand-in has no I/O failures, so ioFailure is false.
    /// </summary>
    public sealed class CallResult<T> : IDisposable, IBoundCallResult where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;
        private SteamAPICall_t handle = SteamAPICall_t.Invalid;

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public CallResult(APIDispatchDelegate func = null)
        {
            this.func = func;
        }

        /// <summary>
        /// Binds this object to hAPICall, dropping any earlier binding. A handle that is invalid,
        /// already answered, or whose result is not a T binds nothing.
        /// </summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
                this.func = func;
            Cancel();
            if (CallbackQueue.Bind(hAPICall, typeof(T), this))
                handle = hAPICall;
        }

        public bool IsActive()
        {
            return handle != SteamAPICall_t.Invalid;
        }

        public void Cancel()
        {
            if (handle != SteamAPICall_t.Invalid)
            {
                CallbackQueue.Unbind(handle, this);
                handle = SteamAPICall_t.Invalid;
            }
        }

        public void Dispose()
        {
            Cancel();
        }

        /// <summary>Called by the queue, which has already unbound this object.</summary>
        internal void Deliver(SteamAPICall_t answered, T param)
        {
            if (handle != answered)
                return;
            handle = SteamAPICall_t.Invalid;
            APIDispatchDelegate f = func;
            if (f != null)
                f(param, false);
        }

        /// <summary>Forgets the binding without touching the queue (the queue was cleared).</summary>
        void IBoundCallResult.Forget()
        {
            handle = SteamAPICall_t.Invalid;
        }
    }

    internal interface IBoundCallResult
    {
        void Forget();
    }

    /// <summary>
    /// The events waiting for the next SteamAPI.RunCallbacks, the registered listeners and the
    /// bound call results. Anything queued while a RunCallbacks is delivering waits for the next
    /// one.
    /// </summary>
    internal static class CallbackQueue
    {
        private static readonly object gate = new object();
        private static List<Action<List<Exception>>> queue = new List<Action<List<Exception>>>();
        private static readonly Dictionary<Type, List<object>> listeners = new Dictionary<Type, List<object>>();
        private static readonly Dictionary<ulong, Type> pendingCalls = new Dictionary<ulong, Type>();
        private static readonly Dictionary<ulong, List<object>> boundResults = new Dictionary<ulong, List<object>>();
        private static ulong lastHandle;

        internal static void AddListener(Type type, object listener)
        {
            lock (gate)
            {
                List<object> list;
                if (!listeners.TryGetValue(type, out list))
                {
                    list = new List<object>();
                    listeners.Add(type, list);
                }
                if (!list.Contains(listener))
                    list.Add(listener);
            }
        }

        internal static void RemoveListener(Type type, object listener)
        {
            lock (gate)
            {
                List<object> list;
                if (listeners.TryGetValue(type, out list))
                    list.Remove(listener);
            }
        }

        internal static bool IsRegistered(Type type, object listener)
        {
            lock (gate)
            {
                List<object> list;
                return listeners.TryGetValue(type, out list) && list.Contains(listener);
            }
        }

        internal static bool Bind(SteamAPICall_t handle, Type type, object callResult)
        {
            lock (gate)
            {
                Type resultType;
                if (!pendingCalls.TryGetValue(handle.m_SteamAPICall, out resultType) || resultType != type)
                    return false;
                List<object> list;
                if (!boundResults.TryGetValue(handle.m_SteamAPICall, out list))
                {
                    list = new List<object>();
                    boundResults.Add(handle.m_SteamAPICall, list);
                }
                list.Add(callResult);
                return true;
            }
        }

        internal static void Unbind(SteamAPICall_t handle, object callResult)
        {
            lock (gate)
            {
                List<object> list;
                if (boundResults.TryGetValue(handle.m_SteamAPICall, out list))
                {
                    list.Remove(callResult);
                    if (list.Count == 0)
                        boundResults.Remove(handle.m_SteamAPICall);
                }
            }
        }

        /// <summary>
        /// Queues an event for every listener of T; produce runs at delivery time, so it sees the
        /// state of that moment.
        /// </summary>
        internal static void Post<T>(Func<T> produce) where T : struct
        {
            lock (gate)
            {
                queue.Add(errors => Broadcast(produce(), errors));
            }
        }

        internal static void Post<T>(T value) where T : struct
        {
            Post(() => value);
        }

        /// <summary>
        /// Starts an asynchronous call: returns a fresh handle, and at the next RunCallbacks runs
        /// complete (which does the work and makes the result), hands the result to the call
        /// results bound to the handle and then to the listeners of T, then runs after (if any).
        /// </summary>
        internal static SteamAPICall_t Call<T>(Func<T> complete, Action<T, List<Exception>> after = null) where T : struct
        {
            lock (gate)
            {
                SteamAPICall_t handle = new SteamAPICall_t(++lastHandle);
                pendingCalls.Add(handle.m_SteamAPICall, typeof(T));
                queue.Add(errors =>
                {
                    T result = complete();
                    List<object> bound;
                    lock (gate)
                    {
                        pendingCalls.Remove(handle.m_SteamAPICall);
                        if (boundResults.TryGetValue(handle.m_SteamAPICall, out bound))
                            boundResults.Remove(handle.m_SteamAPICall);
                        else
                            bound = new List<object>();
                    }
                    foreach (object o in bound)
                    {
                        try
                        {
                            ((CallResult<T>)o).Deliver(handle, result);
                        }
                        catch (Exception e)
                        {
                            errors.Add(e);
                        }
                    }
                    Broadcast(result, errors);
                    if (after != null)
                        after(result, errors);
                });
                return handle;
            }
        }

        /// <summary>Hands value to every listener of T now.</summary>
        internal static void Broadcast<T>(T value, List<Exception> errors) where T : struct
        {
            object[] snapshot;
            lock (gate)
            {
                List<object> list;
                if (!listeners.TryGetValue(typeof(T), out list) || list.Count == 0)
                    return;
                snapshot = list.ToArray();
            }
            foreach (object o in snapshot)
            {
                Callback<T> listener = (Callback<T>)o;
                if (!listener.IsRegistered)
                    continue;
                try
                {
                    listener.Invoke(value);
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }
        }

        /// <summary>
        /// Delivers what was queued before this call. Every queued event is delivered even if a
        /// handler throws; the first exception is then rethrown (all of them, wrapped, if several).
        /// Stops early if a handler shuts the API down.
        /// </summary>
        internal static void Run()
        {
            List<Action<List<Exception>>> batch;
            lock (gate)
            {
                if (queue.Count == 0)
                    return;
                batch = queue;
                queue = new List<Action<List<Exception>>>();
            }
            List<Exception> errors = new List<Exception>();
            foreach (Action<List<Exception>> item in batch)
            {
                if (!SteamWorld.Initialized)
                    break;
                try
                {
                    item(errors);
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }
            if (errors.Count == 1)
                throw errors[0];
            if (errors.Count > 1)
                throw new AggregateException("Several Steam callback handlers threw.", errors);
        }

        /// <summary>Drops every queued event and pending call; bound call results become inactive.</summary>
        internal static void ClearPending()
        {
            List<object> forgotten = new List<object>();
            lock (gate)
            {
                queue.Clear();
                pendingCalls.Clear();
                foreach (List<object> list in boundResults.Values)
                    forgotten.AddRange(list);
                boundResults.Clear();
            }
            foreach (object o in forgotten)
                ((IBoundCallResult)o).Forget();
        }

        /// <summary>ClearPending, and forgets every registered listener too.</summary>
        internal static void Reset()
        {
            ClearPending();
            lock (gate)
            {
                listeners.Clear();
            }
        }
    }
}
