/*
 * Holds one device interactive task, its details and its latest open response for a single
 * registered task id. Each is loaded lazily through the repository and cleared whenever a
 * different id is registered. Details and the response are only read once GetOrder finds the task.
 * AddResponse both caches a new response and inserts it through the unit of work. Fill works apart
 * from the registered id, appending rows for a list of ids to caller-supplied lists, while
 * GetResponseMessage and GetResponseData convert response payloads to and from JSON.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 设备任务相关数据
    /// </summary>
    public class DeviceTaskRelatedData : ITaskRelatedData
    {
        private readonly IWmsWorkContext unity;
        private readonly CrudRepositoryBase repo;
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;

        /// <summary>
        /// All three belong to DeviceTaskId and are set back to null by Reset when the id changes.
        /// </summary>
        private device_interactive_task order = null;
        private List<device_interactive_task_detail> details = null;
        private device_interactive_task_resp response = null;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="repo"></param>
        /// <param name="unitOfWork"></param>
        public DeviceTaskRelatedData(IWmsWorkContext unity, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
        {
            this.unity = unity;
            this.repo = repo;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// 设备任务Id
        /// </summary>
        public string DeviceTaskId { get; private set; }

        /// <summary>
        /// 注册设备任务id
        /// </summary>
        public virtual void Register(string deviceTaskId)
        {
            // Registering the same id again keeps the cached rows. Any other id, including null,
            // clears them.
            if (deviceTaskId == this.DeviceTaskId)
            {
                return;
            }
            else
            {
                this.DeviceTaskId = deviceTaskId;
                Reset();
            }
        }

        /// <summary>
        /// 设置数据
        /// </summary>
        /// <param name="task"></param>
        /// <param name="details"></param>
        protected void SetData(device_interactive_task task = null, List<device_interactive_task_detail> details = null)
        {
            // Does nothing when no id is registered. Non-null rows set here are returned by the
            // getters instead of being queried.
            if (string.IsNullOrEmpty(this.DeviceTaskId))
            {
                return;
            }

            this.order = task;
            this.details = details;
        }

        private void Reset()
        {
            order = null;
            details = null;
            response = null;
        }

        /// <summary>
        /// 获取设备任务
        /// </summary>
        /// <returns></returns>
        public device_interactive_task GetOrder()
        {
            if(order != null)
            {
                return order;
            }

            if(!string.IsNullOrEmpty(this.DeviceTaskId))
            {
                // A null result is not remembered, so an unknown id is looked up again on each
                // call.
                order = repo.GetByID<device_interactive_task>(this.DeviceTaskId);
            }

            return order;
        }

        /// <summary>
        /// 获取设备任务详情
        /// </summary>
        /// <returns></returns>
        public List<device_interactive_task_detail> GetDetails()
        {
            if (details != null)
            {
                return details;
            }

            // Details are queried only when the task itself exists. Otherwise an empty list is
            // returned and nothing is cached, so the next call tries again.
            if(GetOrder() != null)
            {                
                details = repo.GetByQuery<device_interactive_task_detail>(n => n.DEVICE_INTERACTIVE_TASK_ID == this.DeviceTaskId);
            }

            return details ?? new List<device_interactive_task_detail>();
        }

        /// <summary>
        /// 获取调用响应数据json字符串
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="response"></param>
        /// <returns></returns>
        public string GetResponseMessage<T>(T response) where T : class
        {
            if (response == null)
            {
                return string.Empty;
            }

            var message = JsonConvert.SerializeObject(response);
            // Payloads over 1000 characters are serialized again without null members to shorten
            // them, and the result may still be longer. Example: a 1200-character payload whose
            // null members take 300 characters comes back at about 900.
            if (message.Length > 1000)
            {
                message = JsonConvert.SerializeObject(response, Formatting.None,
                    new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
            }

            return message;
        }

        /// <summary>
        /// 获取调用响应数据(转化RESPONSE_MESSAGE字段数据)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetResponseData<T>() where T : class
        {
            var data = GetResponse();
            if (data == null || string.IsNullOrEmpty(data.RESPONSE_MESSAGE))
            {
                return default(T);
            }

            // A RESPONSE_MESSAGE that does not parse as T yields null instead of throwing.
            try
            {
                return JsonConvert.DeserializeObject<T>(data.RESPONSE_MESSAGE);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// 获取调用响应数据
        /// </summary>
        /// <returns></returns>
        public device_interactive_task_resp GetResponse()
        {
            if(response != null)
            {
                return response;
            }

            if(GetOrder() != null)
            {
                // Only responses with the Open execute status count, and of those the most
                // recently created one is taken.
                var status = DeviceInteractiveTask.SendTask.ExecuteStatus.Open.Ordinal();
                response = repo.GetQueryableByQuery<device_interactive_task_resp>(n => n.DEVICE_INTERACTIVE_TASK_ID == this.DeviceTaskId && n.EXECUTE_STATUS == status)
                    .OrderByDescending(n=>n.CREATED_DATE).FirstOrDefault();
            }

            return response;
        }

        /// <summary>
        /// 添加任务响应记录
        /// </summary>
        /// <param name="response"></param>
        public void AddResponse(device_interactive_task_resp response)
        {
            // Adding a response needs a registered task that exists. The exception's message says
            // the task id is not registered yet.
            if (GetOrder() == null)
            {
                throw new ArgumentNullException("还未注册设备任务Id");
            }

            // The new response becomes the cached one, so GetResponse returns it without a query.
            this.response = response;
            this.unitOfWork.Insert<device_interactive_task_resp>(response);
        }

        /// <summary>
        /// 填充数据 
        /// </summary>
        /// <param name="taskIds"></param>
        /// <param name="tasks"></param>
        /// <param name="details"></param>
        public virtual void Fill(List<string> taskIds, List<device_interactive_task> tasks = null, List<device_interactive_task_detail> details = null, List<device_interactive_task_resp> responses = null)
        {
            // An empty id list returns at once without any query.
            if (taskIds.Count == 0)
            {
                return;
            }

            if (tasks != null)
            {
                var found = repo.GetByQuery<device_interactive_task>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID));
                tasks.AddRange(found);
                // When the database has fewer tasks than requested, the unit of work is queried as
                // well so that pending tasks are included. Rows already found are not added again.
                if (found.Count < taskIds.Count)
                {
                    var foundIds = found.Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
                    tasks.AddRange(unitOfWork.GetByQuery<device_interactive_task>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID))
                        .Where(n => !foundIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)));
                }
            }

            if (details != null)
            {
                // Details and responses are read from the repository only, not from the unit of
                // work.
                details.AddRange(repo.GetByQuery<device_interactive_task_detail>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)));
            }

            if(responses != null)
            {
                responses.AddRange(repo.GetByQuery<device_interactive_task_resp>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)));
            }
        }
    }
}
