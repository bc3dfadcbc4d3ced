// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: what a
// background task needs from the flow that made it. Made in the request, it keeps the request's session id,
// logical user, log transaction id and work context; SetTaskContext() puts them on the task's own flow, Dispose() puts back what the flow had before.
namespace Quantum.FrameWorkCore.CommonModels
{
    using global::Quantum.Framework;
    using global::Quantum.FrameWorkCore.Log;
    using global::Quantum.FrameWorkCore.UserSession;

    public class TaskContext : global::System.IDisposable
    {
        private bool applied;
        private string previousSessionId;
        private DTO_LOGIN_USER_INFO previousUser;
        private string previousTransactionId;
        private IWorkContext previousWorkContext;

        public TaskContext()
        {
            Date = global::System.DateTime.Now;
            SessionId = UserContext.GetUserSessionID();
            User = UserContext.GetLoginUser();
            TransactionId = LogEx.GetTransactionId();
            WorkContext = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
        }

        /// <summary>When this was made.</summary>
        public global::System.DateTime Date { get; }

        public string SessionId { get; }

        public DTO_LOGIN_USER_INFO User { get; }

        public string TransactionId { get; }

        /// <summary>The work context current when this was made (null outside one).</summary>
        public IWorkContext WorkContext { get; }

        /// <summary>
        /// Runs <paramref name="action"/> in the background, in a new scope made from the work context that
        /// <paramref name="context"/> carries (see TaskContextExtensions.RunAsync).
        /// </summary>
        public static global::System.Threading.Tasks.Task RunAsync<TContext>(TContext context, global::System.Action<IWmsWorkContext> action)
        {
            return global::Quantum.FrameWorkCore.TaskContextExtensions.RunAsync(context, action);
        }

        /// <summary>Makes the kept session id, user, transaction id and work context those of the running flow.</summary>
        public void SetTaskContext()
        {
            if (!applied)
            {
                applied = true;
                previousSessionId = UserContext.GetUserSessionID();
                previousUser = UserContext.GetLoginUser();
                previousTransactionId = LogEx.GetTransactionId();
                previousWorkContext = global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
            }
            UserContext.SetUserSessionID(SessionId);
            UserContext.SetLogicalLoginUser(User);
            LogEx.SetTransactionId(TransactionId);
            if (WorkContext != null)
                global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext = WorkContext as IWmsWorkContext;
        }

        /// <summary>Puts back the session id, user, transaction id and work context the flow had before SetTaskContext.</summary>
        public void Dispose()
        {
            if (!applied)
                return;
            applied = false;
            UserContext.SetUserSessionID(previousSessionId);
            UserContext.SetLogicalLoginUser(previousUser);
            LogEx.SetTransactionId(previousTransactionId);
            global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext = previousWorkContext as IWmsWorkContext;
        }
    }
}
