using System;
using System.Threading.Tasks;
using Quantum.FrameWorkCore.Log;
using SCM.StandIns;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// Work queued to run in the background.
    /// </summary>
    public class BackgroundWorkBase
    {
        /// <summary>
        /// Creates the background task that pushes <paramref name="data"/> to the outside (ERP) system - here its
        /// stand-in, SuiteStore, as a SuiteSentData of System "ERP" and Action the data's type name.
        /// <paramref name="wait"/> true waits for the push; otherwise it runs on its own and a failure is only logged.
        /// </summary>
        public static Task CreateNewTask<T>(T data, bool wait)
        {
            var task = Task.Run(() =>
            {
                try
                {
                    SuiteStore.Put(new SuiteSentData
                    {
                        System = "ERP",
                        Action = data?.GetType().Name ?? typeof(T).Name,
                        Data = data,
                        Time = DateTime.Now,
                    });
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    if (wait)
                    {
                        throw;
                    }
                }
            });
            if (wait)
            {
                task.GetAwaiter().GetResult();
            }
            return task;
        }
    }
}
