/*
 * Runs an action on a new ScopedTask that first restores the captured warehouse task context. The
 * action receives that thread's work context, and can optionally receive a data object.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.QuantumCore;
using SCM.WMS7.Service.Common;
using System;

namespace SCM.WMS7.Service
{
    public static class TaskContextExtensions
    {
        public static void RunAsync(this TaskContextWithWh task, Action<IWmsWorkContext> action)
        {
            new ScopedTask(() =>
            {
                // The context must be set before it is read on the task's thread, or
                // GetCurrentWorkContxt would not return the caller's warehouse context.
                task.SetTaskContext();
                var context = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                CommonMethod.SetConvertWhModel(context);
                action.Invoke(context);
            }).Start();
        }
        public static void RunAsync(this TaskContextWithWh task, Action<object, IWmsWorkContext> action,object data)
        {
            // The data object travels as task state and is handed to the action alongside the
            // context.
            new ScopedTask((d) =>
            {
                task.SetTaskContext();
                var context = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
                CommonMethod.SetConvertWhModel(context);
                action.Invoke(d, context);
            }, data).Start();
        }
    }
}
