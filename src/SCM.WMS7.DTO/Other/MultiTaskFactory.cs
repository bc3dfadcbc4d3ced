using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// Runs work on several threads: GetResult runs one call per item in parallel, waits for all
    /// of them and returns their results flattened in the order of the items; RunTask starts a
    /// background task. (Named SCM.WMS7.Service.Common.MultiTaskFactory by the code that qualifies it.)
    /// </summary>
    public static class MultiTaskFactory
    {
        public static List<TOut> GetResult<TIn, TOut>(this IEnumerable<TIn> items, Func<TIn, int, IEnumerable<TOut>> func,
            Func<TIn, global::System.Exception, IEnumerable<TOut>> onError = null)
        {
            var list = items?.ToList() ?? new List<TIn>();
            var tasks = list.Select((item, index) => global::System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return func(item, index)?.ToList() ?? new List<TOut>();
                }
                catch (global::System.Exception ex) when (onError != null)
                {
                    return onError(item, ex)?.ToList() ?? new List<TOut>();
                }
            })).ToArray();
            try
            {
                global::System.Threading.Tasks.Task.WaitAll(tasks);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
            {
                global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return tasks.SelectMany(t => t.Result).ToList();
        }

        /// <summary>
        /// Runs saveDelegates[i](parameters[i], the login user, the session id) for every i - in parallel when
        /// <paramref name="isParallel"/>, else one after another - and gives each call's result, in order.
        /// </summary>
        public static List<object> CreateTasks(this List<global::SCM.WMS7.Service.Tools.SaveDelegate> saveDelegates, List<object> parameters, bool isParallel)
        {
            var user = global::Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var ssid = global::Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
            var delegates = saveDelegates ?? new List<global::SCM.WMS7.Service.Tools.SaveDelegate>();
            if (!isParallel)
            {
                return delegates.Select((d, i) => (object)d(parameters[i], user, ssid)).ToList();
            }
            var tasks = delegates.Select((d, i) => global::System.Threading.Tasks.Task.Run(() => (object)d(parameters[i], user, ssid))).ToArray();
            try
            {
                global::System.Threading.Tasks.Task.WaitAll(tasks);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
            {
                global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return tasks.Select(t => t.Result).ToList();
        }

        public static global::System.Threading.Tasks.Task RunTask(global::System.Action action)
        {
            return global::System.Threading.Tasks.Task.Run(action);
        }

        /// <summary>
        /// Runs action on a background task in a scope of its own, with a work context of that scope working in
        /// the warehouse of <paramref name="unity"/> (as TaskContextWithWh does).
        /// </summary>
        public static global::System.Threading.Tasks.Task RunTask(global::Quantum.Framework.IWmsWorkContext unity, global::System.Action<global::Quantum.Framework.IWmsWorkContext> action)
        {
            var taskContext = new TaskContextWithWh(unity);
            var task = new global::Quantum.Framework.ScopedTask(() =>
            {
                taskContext.SetTaskContext();
                var context = global::Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<global::Quantum.Framework.IWmsWorkContext>();
                CommonMethod.SetConvertWhModel(context);
                action(context);
            });
            task.Start();
            return task;
        }
    }
}
