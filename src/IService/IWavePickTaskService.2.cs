/*
 * Declares wave pick task search, distribution to users, picking, cancelling, deletion, and grid
 * port and customer split lookups. Init takes a task id, while Task, Details, SwitchToHistory and
 * SetTaskOperateMode take none, so they act on whatever task the instance currently holds.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WavePickTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IWavePickTaskService
    {
        void Init(string taskId);
        void SwitchToHistory();
        List<v_wave_pick_task_list> Seach(SearchParameters seachParameters);

        List<v_wave_pick_task_detail_list> SeachDetails(SearchParameters seachParameters);

        /// <summary>
        /// Builds a QueryModel that matches the condition parameter of GetUserTasks, so one call
        /// can feed the other: first a condition from the operation mode, then the tasks for a
        /// user.
        /// </summary>
        QueryModel GetOperationModeCondition(string operationMode, bool isMatchEmpty);
        List<wave_pick_task> GetUserTasks(string userId, QueryModel condition);
        List<SyncResult> Distribute(List<string> ids);

        List<WavePickTaskMainQueryDTO> SeachTask(SearchParameters seachParameters);
        /// <summary>
        /// Takes a single task id, whereas CancelTasks takes a list.
        /// </summary>
        void CancelDistribute(string taskId);
        void CancelTasks(List<string> taskIds);
        void UpdateTasks(List<string> taskIds);
        void ClearTasks(List<string> taskIds);
        void SetTaskOperateMode(string operationMode);
        /// <summary>
        /// Maps each task detail entity to a decimal quantity for one task.
        /// </summary>
        void Picked(Dictionary<wave_pick_task_detail, decimal> taskData);
        /// <summary>
        /// 重置订单备货
        /// </summary>
        /// <param name="orderIdInfos"></param>
        void ResetStockup(List<SCM.WMS7.DTO.Api.OrderIdInfo> orderIdInfos);


        /// <summary>
        /// Groups the same detail-to-quantity maps under string keys and adds a string-to-string
        /// map of split pick ids.
        /// </summary>
        void Picked(Dictionary<string, Dictionary<wave_pick_task_detail, decimal>> taskData, Dictionary<string,string> splitPickIds);
        /// <summary>
        /// Takes the same detail-to-quantity map shape as the single-map Picked overload.
        /// </summary>
        void Cancel(Dictionary<wave_pick_task_detail, decimal> taskData);

        void Delete(string taskId);
        /// <summary>
        /// lineIds is optional and defaults to null.
        /// </summary>
        void DeleteDetail(string taskId, List<decimal> lineIds = null);

        void DeleteCustomerLocConverge(string waveId);
        void DeleteSplitGridPort(string waveId);


        wave_pick_task Task { get; }
        List<wave_pick_task_detail> Details { get; }

        void ManualAssign(string taskId, string userId);

        void SplitWavePickTaskDetail(List<string> guIds);

        /// <summary>
        /// Takes SearchParameters, while GetGridPorts returns the same row type for a single wave
        /// id.
        /// </summary>
        List<wave_pick_task_customer_split> WavePickTaskCustomerSplit(SearchParameters seachParameters);

        void SetPreData(List<shipping_preallocate_detail> newPreDatas);

        /// <summary>
        /// 获取格口分配
        /// </summary>
        /// <returns></returns>
        List<wave_pick_task_customer_split> GetGridPorts(string waveId);

        /// <summary>
        /// 搜索格口分配接口
        /// </summary>
        /// <returns></returns>
        List<wave_pick_task_customer_split> SearchGridPorts(SearchParameters search);

        List<wave_pick_task_customer_loc_cg> SearchWavePickTaskCustomerLocCg(SearchParameters searchParameters);

        /// <summary>
        /// 校验是否已经生成波次拣货任务
        /// </summary>
        /// <param name="item"></param>
        public void CheckIsGeneratedWavePickTask(IWavePickTaskData item);
    }
}
