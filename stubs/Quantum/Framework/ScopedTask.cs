// Stand-in for the maker's framework (Quantum.Framework), which can't be had: background work that runs
// in its own container scope. The scope is made from the work context current when the task is created
// (so it keeps that context's warehouse), becomes the current work context of the task, and is disposed
// when the work ends; the creator's session id and logical user flow into the task, and its per-request values
// are its own (the warehouse goes with it). A failure is written to the log before the task ends with it.
namespace Quantum.Framework
{
    using global::System;
    using global::System.Threading.Tasks;
    using global::Quantum.FrameWorkCore.Log;
    using global::Quantum.FrameWorkCore.UserSession;

    public class ScopedTask : Task
    {
        /// <summary>A task (not started) that runs <paramref name="action"/> in a new scope.</summary>
        public ScopedTask(Action action)
            : base(Wrap(_ => action()), null)
        {
        }

        /// <summary>A task (not started) that runs <paramref name="action"/> in a new scope, with the given cancellation and options.</summary>
        public ScopedTask(Action action, global::System.Threading.CancellationToken cancellationToken, TaskCreationOptions creationOptions)
            : base(Wrap(_ => action()), null, cancellationToken, creationOptions)
        {
        }

        /// <summary>A task (not started) that runs <paramref name="action"/> with <paramref name="state"/> in a new scope.</summary>
        public ScopedTask(Action<object> action, object state = null)
            : base(Wrap(action), state)
        {
        }

        /// <summary>Runs <paramref name="action"/> on the thread pool with the work context of a new scope.</summary>
        public static Task Run(Action<IWmsWorkContext> action)
        {
            var body = Wrap(_ => action(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>()));
            return Task.Factory.StartNew(body, null, default, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        /// <summary>Runs <paramref name="action"/> with <paramref name="state"/> on the thread pool with the work context of a new scope.</summary>
        public static Task Run<TState>(Action<IWmsWorkContext, TState> action, TState state)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            var body = Wrap(s => action(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>(), (TState)s));
            return Task.Factory.StartNew(body, state, default, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        /// <summary>Runs <paramref name="func"/> on the thread pool with the work context of a new scope.</summary>
        public static Task<T> Run<T>(Func<IWmsWorkContext, T> func)
        {
            var captured = Capture();
            return Task.Factory.StartNew(() => captured.Invoke(() => func(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())),
                default, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs <paramref name="action"/> with <paramref name="state"/> on the thread pool, handing it the work
        /// context current when the task was created (the action makes its own scope from it); the creator's
        /// session, user and transaction id flow in. A failure is written to the log.
        /// </summary>
        public static Task RunNew<TState>(Action<IWorkContext, TState> action, TState state)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            var captured = Capture();
            return Task.Factory.StartNew(s =>
            {
                captured.OwnRequestData();
                UserContext.SetUserSessionID(captured.SessionId);
                UserContext.SetLogicalLoginUser(captured.User);
                LogEx.SetTransactionId(captured.TransactionId);
                try
                {
                    action(captured.Parent, (TState)s);
                }
                catch (global::System.Exception ex)
                {
                    LogEx.LogError("Background task failed", ex);
                    throw;
                }
            }, state, default, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        private static Action<object> Wrap(Action<object> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            var captured = Capture();
            return state => captured.Invoke<object>(() => { action(state); return null; });
        }

        private static Captured Capture()
        {
            return new Captured
            {
                Parent = QuantumContexts.Context.CurrentWorkContext,
                SessionId = UserContext.GetUserSessionID(),
                User = UserContext.GetLoginUser(),
                TransactionId = LogEx.GetTransactionId()
            };
        }

        private sealed class Captured
        {
            public IWorkContext Parent;
            public string SessionId;
            public global::Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO User;
            public string TransactionId;
            public object Warehouse = PerRequestData.GetCallContextValue(WarehouseKey);
            private const string WarehouseKey = "WmsWareHouses";

            /// <summary>
            /// The task keeps its per-request values (PerRequestData: per-request caches and instances) apart from the
            /// request's, which would otherwise flow into it and be shared across threads; only the warehouse goes with it.
            /// </summary>
            public void OwnRequestData()
            {
                PerRequestData.Clear();
                PerRequestData.SetCallContextValue(WarehouseKey, Warehouse);
            }

            public T Invoke<T>(Func<T> body)
            {
                OwnRequestData();
                UserContext.SetUserSessionID(SessionId);
                UserContext.SetLogicalLoginUser(User);
                LogEx.SetTransactionId(TransactionId);
                var scope = Parent?.CreateScopeWithWorkContextForNewTask();
                try
                {
                    using (QuantumContexts.Context.Use(scope?.WorkContext))
                        return body();
                }
                catch (global::System.Exception ex)
                {
                    // A task that nobody waits for would lose its failure: it goes to the log first.
                    LogEx.LogError("Background task failed", ex);
                    throw;
                }
                finally
                {
                    scope?.Dispose();
                }
            }
        }
    }
}
