/*
 * Runs work over a collection on several tasks at once, each task first given a worker context
 * built from the calling context. Both handlers split the data into `MulitThreadCount` parts with
 * `BatchProcess`, create one unstarted `ScopedTask` per part, start them all, wait for all, and
 * flatten the per-task result lists stored under each task id. Inputs smaller than the thread
 * count skip threading entirely. One handler applies an action per item; the other hands each
 * whole part to a function that returns its own results.
 */
using SCM.WMS7.DTO;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Common.MultiDataHandler
{
    public class MultiThreadMultiDataHandler : IMultiDataHandler
    {
        private IWmsWorkContext _unity;
        private ForeachMultiDataHandler _hander;

        /// <summary>Handles small batches one item at a time on this thread.</summary>
        private ForeachMultiDataHandler OtherHandler => _hander ?? (_hander = _unity.Resolve<ForeachMultiDataHandler>());

        #region 扩展属性
        /// <summary>
        /// Defaults to 5. `SetThreadCount` changes both the number of parts and the size below
        /// which no threads are used.
        /// </summary>
        private int MulitThreadCount = 5;
        public int GroupCount => MulitThreadCount;
        public void SetThreadCount(int count) => MulitThreadCount = count;
        public bool IsMulitThread => true;
        public System.Action SetContent { get; set; }

        #endregion

        public MultiThreadMultiDataHandler(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        public List<SyncResult> Handler<T>(IEnumerable<T> data, System.Action<T> action, System.Action<List<T>> initContent = null)
        {
            // With the default of 5, four items go to the single-thread handler and five or more
            // are split. `Count()` enumerates the data, and the data is enumerated again later.
            if (data == null || data.Count() < MulitThreadCount)
            {
                if (data != null)
                {
                    // In this path `initContent` sees the whole list once, rather than once per
                    // part.
                    initContent?.Invoke(data.ToList());
                }
                return OtherHandler.Handler<T>(data, action);
            }

            var concurrentRes = new ConcurrentDictionary<int, List<SyncResult>>();
            var processor = new BatchProcess<T>(data);
            processor.DivideEqually(MulitThreadCount);
            var tasks = new List<Task>();
            var taskId = 0;
            while (!processor.IsProcessEnd)
            {
                // The task context is created here on the calling thread and applied inside the
                // task through `SetTaskContext`, before `SetContent` and the action run.
                var taskCotent = new TaskContextWithWh(_unity);
                var batchData = processor.GetProcessData();
                // Runs on the calling thread, once per part, before any task is started.
                initContent?.Invoke(batchData);
                var task = new ScopedTask(state =>
                {
                    taskCotent.SetTaskContext();
                    SetContent?.Invoke();
                    // Each item whose action returns is marked `Y`. An exception in `action` ends
                    // that task, and `Task.WaitAll` then throws `AggregateException` instead of
                    // returning results.
                    var lists = batchData.Select(t =>
                    {
                        action(t);
                        return new SyncResult()
                        {
                            IS_OK = "Y"
                        };
                    }).ToList();

                    // Results are keyed by task id; the final `SelectMany` over the dictionary
                    // does not promise id order, so result order need not follow input order.
                    concurrentRes.TryAdd((int)state, lists);
                }, taskId++);
                tasks.Add(task);
            }

            foreach (var item in tasks)
            {
                // Tasks start only after every part has been built and initialised.
                item.Start();
            }
            var array = tasks.ToArray();
            Task.WaitAll(array);
            return concurrentRes.SelectMany(n => n.Value).ToList();

        }
    }

    public class MultiThreadBatchDataHandler<T> : IMultiDataBatchHandler<T>
    {
        private IWmsWorkContext _unity;

        #region 扩展属性
        private int MulitThreadCount = 5;
        public int GroupCount => MulitThreadCount;
        public void SetThreadCount(int count) => MulitThreadCount = count;
        public bool IsMulitThread => true;
        public System.Action SetContent { get; set; }
        #endregion

        public System.Action<List<T>> InitAction { get; set; }

        public MultiThreadBatchDataHandler(IWmsWorkContext unity)
        {
            _unity = unity;
        }


        public List<SyncResult> Handler(IEnumerable<T> data, System.Func<IEnumerable<T>, List<SyncResult>> action)
        {
            if (data == null || data.Count() < MulitThreadCount)
            {
                // Small inputs call `action` once with the whole data on this thread; `InitAction`
                // and `SetContent` are not invoked in this path.
                return action(data);
            }

            var concurrentRes = new ConcurrentDictionary<int, List<SyncResult>>();
            var processor = new BatchProcess<T>(data);

            processor.DivideEqually(MulitThreadCount);
            var tasks = new List<Task>();
            var taskId = 0;
            while (!processor.IsProcessEnd)
            {
                var taskCotent = new TaskContextWithWh(_unity);
                var batchData = processor.GetProcessData();

                if (InitAction != null)
                {
                    InitAction(batchData);
                }
                var task = new ScopedTask(state =>
                {
                    taskCotent.SetTaskContext();
                    SetContent?.Invoke();
                    // The list returned by `action` for this part is stored as-is under the task
                    // id, so the function decides how many results each part yields.
                    concurrentRes.TryAdd(System.Convert.ToInt32(state), action(batchData));
                }, taskId++);
                tasks.Add(task);
            }

            foreach (var item in tasks)
            {
                item.Start();
            }
            var array = tasks.ToArray();
            Task.WaitAll(array);
            return concurrentRes.SelectMany(n => n.Value).ToList();

        }
    }
}
