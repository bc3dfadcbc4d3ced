// Stand-in for the maker's framework (Quantum.FrameWorkCore), which can't be had: runs work in the background
// for a task context object (called as TaskContextExtensions.RunAsync(context, ...); not an extension method,
// so that the application's own TaskContextExtensions keeps serving context.RunAsync(...)). The work gets a
// new container scope made from the context's work context (the IWorkContext field or property the context
// object carries, else the one current when RunAsync is called); the caller's session, user and log
// transaction id flow into it; the scope is disposed when the work ends. Failures are written to the log.
namespace Quantum.FrameWorkCore
{
    using global::System;
    using global::System.Linq;
    using global::System.Reflection;
    using global::Quantum.Framework;
    using global::Quantum.FrameWorkCore.CommonModels;

    public static class TaskContextExtensions
    {
        public static global::System.Threading.Tasks.Task RunAsync<TContext>(TContext context, Action<IWmsWorkContext> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            return Start(context, unity => action(unity));
        }

        public static global::System.Threading.Tasks.Task RunAsync<TContext>(TContext context, Action<object, IWmsWorkContext> action, object state)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            return Start(context, unity => action(state, unity));
        }

        private static global::System.Threading.Tasks.Task Start(object context, Action<IWmsWorkContext> body)
        {
            var parent = WorkContextOf(context) ?? global::Quantum.Framework.QuantumContexts.Context.CurrentWorkContext;
            var flow = new TaskContext();
            return global::System.Threading.Tasks.Task.Run(() =>
            {
                flow.SetTaskContext();
                var scope = parent?.CreateScopeWithWorkContextForNewTask();
                try
                {
                    using (global::Quantum.Framework.QuantumContexts.Context.Use(scope?.WorkContext))
                        body(scope?.WorkContext as IWmsWorkContext);
                }
                catch (global::System.Exception ex)
                {
                    global::Quantum.FrameWorkCore.Log.LogEx.LogError("Background task failed", ex);
                }
                finally
                {
                    scope?.Dispose();
                    flow.Dispose();
                }
            });
        }

        /// <summary>The work context a context object carries: itself, or its first IWorkContext (or TaskContext) field or property.</summary>
        private static IWorkContext WorkContextOf(object context)
        {
            switch (context)
            {
                case null:
                    return null;
                case IWorkContext wc:
                    return wc;
                case TaskContext tc:
                    return tc.WorkContext;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var type = context.GetType();
            foreach (var field in type.GetFields(flags).Where(f => typeof(IWorkContext).IsAssignableFrom(f.FieldType)))
            {
                if (field.GetValue(context) is IWorkContext found)
                    return found;
            }
            foreach (var prop in type.GetProperties(flags).Where(p => typeof(IWorkContext).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0 && p.CanRead))
            {
                if (prop.GetValue(context) is IWorkContext found)
                    return found;
            }
            foreach (var field in type.GetFields(flags).Where(f => f.FieldType == typeof(TaskContext)))
            {
                if (field.GetValue(context) is TaskContext tc && tc.WorkContext != null)
                    return tc.WorkContext;
            }
            return null;
        }
    }
}
