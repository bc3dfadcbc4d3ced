// Stand-in for the maker's framework (Quantum.Framework), which can't be had: running work in the background
// from a work context (unity.RunAsync(taskUnity => ...)).
namespace Quantum.Framework
{
    using global::System;

    public static class WmsWorkContextTaskExtensions
    {
        /// <summary>
        /// Runs <paramref name="action"/> on a background task with a new work context made from
        /// <paramref name="unity"/> (its own container scope, the caller's session, user and warehouse);
        /// see Quantum.FrameWorkCore.TaskContextExtensions.RunAsync.
        /// </summary>
        public static global::System.Threading.Tasks.Task RunAsync(this IWmsWorkContext unity, Action<IWmsWorkContext> action)
        {
            return global::Quantum.FrameWorkCore.TaskContextExtensions.RunAsync(unity, action);
        }
    }
}
