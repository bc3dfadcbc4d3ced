/*
 * Caches device interactive tasks and their detail rows by task id, loading only ids it has not
 * seen yet with one batched query per kind. Register adds ids to both dictionaries. Init also
 * makes one id current, so that Get and GetDetails return that task's entries. Ids with no task in
 * the database are stored with null values in both dictionaries, which marks them as already
 * looked up. Later Register calls skip them, and lookups for them return null or nothing. Entries
 * are never removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 设备任务缓存数据
    /// </summary>
    public class CacheDeviceInteractiveTaskData
    {
        private readonly IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheDeviceInteractiveTaskData(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._repo = repo;
        }

        private string _taskId = null;

        /// <summary>
        /// Null until the first Register that queries. Maps task id to task, with null for an id
        /// found missing.
        /// </summary>
        private Dictionary<string, device_interactive_task> _tasks = null;
        /// <summary>
        /// Same keys as _tasks: an empty list for a task without details, null for a missing task.
        /// </summary>
        private Dictionary<string, List<device_interactive_task_detail>> _taskDetails = null;

        /// <summary>
        /// 判断是否已经初始化过任务Id
        /// </summary>
        public bool IsRegistered { get => !string.IsNullOrEmpty(_taskId); }

        /// <summary>
        /// 设备任务Id
        /// </summary>
        public string TaskId
        {
            get
            {
                return _taskId;
            }
        }

        /// <summary>
        /// 注册设备任务Id
        /// </summary>
        /// <param name="taskId"></param>
        public void Register(string taskId)
        {
            Register(new string[] { taskId });
        }

        /// <summary>
        /// 注册设备任务Id
        /// </summary>
        /// <param name="taskIds"></param>
        public void Register(IEnumerable<string> taskIds)
        {
            // Before the first load every id is new. Afterwards only ids absent from _tasks are
            // kept.
            List<string> newTaskIds = null;
            if (_tasks == null)
            {
                newTaskIds = taskIds.ToList();
            }
            else
            {
                newTaskIds = new List<string>(taskIds.Count());
                foreach (var taskId in taskIds)
                {
                    if (!_tasks.ContainsKey(taskId))
                    {
                        newTaskIds.Add(taskId);
                    }
                }
            }

            // Returns without a query when every id is already cached. Before the first load this
            // happens only on empty input, which leaves _tasks null.
            if (newTaskIds.Count == 0)
            {
                return;
            }

            List<device_interactive_task> newTasks = _repo.GetByQuery<device_interactive_task>(n => newTaskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID));
            // Details are grouped by task id so that each task's rows can be stored as one list.
            Dictionary<string, List<device_interactive_task_detail>> taskDetails = _repo.GetByQuery<device_interactive_task_detail>(n => newTaskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID))
                .GroupBy(n => n.DEVICE_INTERACTIVE_TASK_ID).ToDictionary(n => n.Key, n => n.ToList());

            var ids = new List<string>(newTasks.Count);

            if (_tasks == null)
            {
                // On the first load the query results become the dictionaries. Tasks without
                // detail rows get an empty list, so GetDetails finds an entry for every found
                // task.
                _tasks = newTasks.ToDictionary(n => n.DEVICE_INTERACTIVE_TASK_ID, n => n);
                _taskDetails = taskDetails;
                foreach (var taskId in _tasks.Keys)
                {
                    if (!_taskDetails.ContainsKey(taskId))
                    {
                        _taskDetails.Add(taskId, new List<device_interactive_task_detail>());
                    }
                }
                ids.AddRange(_tasks.Keys);
            }
            else
            {
                // Later loads add to the existing dictionaries. Add does not collide here because
                // the filter above excluded cached ids.
                foreach (var task in newTasks)
                {
                    _tasks.Add(task.DEVICE_INTERACTIVE_TASK_ID, task);
                    if (taskDetails.ContainsKey(task.DEVICE_INTERACTIVE_TASK_ID))
                    {
                        _taskDetails.Add(task.DEVICE_INTERACTIVE_TASK_ID, taskDetails[task.DEVICE_INTERACTIVE_TASK_ID]);
                    }
                    else
                    {
                        _taskDetails.Add(task.DEVICE_INTERACTIVE_TASK_ID, new List<device_interactive_task_detail>());
                    }

                    ids.Add(task.DEVICE_INTERACTIVE_TASK_ID);
                }
            }

            // Example: newTaskIds [A, B, C] with only A and B in the database gives ids [A, B], so
            // C is added with a null task and null details.
            if (ids.Count != newTaskIds.Count)
            {
                var idTemps = newTaskIds.Except(ids);
                foreach (var id in idTemps)
                {
                    _tasks.Add(id, null);
                    _taskDetails.Add(id, null);
                }
            }
        }

        /// <summary>
        /// 初始化设备任务Id
        /// </summary>
        /// <param name="taskId"></param>
        public void Init(string taskId)
        {
            // Registers only when the current id changes. Register itself skips ids already
            // cached, so switching back to an earlier id costs no query.
            if (string.IsNullOrEmpty(_taskId) || _taskId != taskId)
            {
                _taskId = taskId;
                Register(taskId);
            }
        }

        /// <summary>
        /// 获取已经注册缓存的设备任务数据
        /// </summary>
        public device_interactive_task Get()
        {
            if(IsRegistered)
            {
                // Init registered _taskId, so the key exists. It holds null when the task was not
                // found.
                return _tasks[_taskId];
            }

            return null;
        }

        /// <summary>
        /// 获取设备任务数据
        /// </summary>
        /// <param name="taskIds"></param>
        /// <returns></returns>
        public List<device_interactive_task> GetByIds(List<string> taskIds)
        {
            // Ids never registered and ids found missing are both skipped. The result follows the
            // order of taskIds.
            var datas = new List<device_interactive_task>();
            if (_tasks != null)
            {
                foreach (var taskId in taskIds)
                {
                    if (_tasks.ContainsKey(taskId))
                    {
                        var data = _tasks[taskId];
                        if (data != null)
                        {
                            datas.Add(data);
                        }
                    }
                }
            }
            return datas;
        }

        /// <summary>
        /// 获取设备任务详情数据
        /// </summary>
        /// <param name="taskIds"></param>
        /// <returns></returns>
        public List<device_interactive_task_detail> GetDetailsByIds(List<string> taskIds)
        {
            var datas = new List<device_interactive_task_detail>();
            // Checking _tasks covers _taskDetails as well, since the two are created together.
            // Details of all tasks are concatenated in the order of taskIds.
            if (_tasks != null)
            {
                foreach (var taskId in taskIds)
                {
                    if (_taskDetails.ContainsKey(taskId))
                    {
                        var data = _taskDetails[taskId];
                        if (data != null)
                        {
                            datas.AddRange(data);
                        }
                    }
                }
            }
            return datas;
        }

        /// <summary>
        /// 获取已经注册缓存的设备任务详情数据
        /// </summary>
        public List<device_interactive_task_detail> GetDetails()
        {
            if (IsRegistered)
            {
                // May be null for a task that was not found, unlike the empty list returned when
                // nothing is registered.
                return _taskDetails[_taskId];
            }

            return new List<device_interactive_task_detail>();
        }
    }
}
