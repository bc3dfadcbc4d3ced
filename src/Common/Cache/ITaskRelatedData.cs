/*
 * Device interactive task cache: Register takes the task id, and the getters return the task, its
 * details and its response. Fill preloads several task ids with optional task, detail and response
 * rows.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;


namespace SCM.WMS7.Service.Common.Cache
{
    public interface ITaskRelatedData
    {
        string DeviceTaskId { get; }


        device_interactive_task GetOrder();
        void Register(string deviceTaskId);

        List<device_interactive_task_detail> GetDetails();

        device_interactive_task_resp GetResponse();

        /// <summary>
        /// Generic over a reference type T, so the caller chooses the shape the response data is
        /// read as.
        /// </summary>
        T GetResponseData<T>() where T : class;

        string GetResponseMessage<T>(T response) where T : class;

        void AddResponse(device_interactive_task_resp response);

        void Fill(
                    List<string> taskIds,
                    List<device_interactive_task> tasks = null,
                    List<device_interactive_task_detail> details = null,
                    List<device_interactive_task_resp> responses = null);
    }
}
