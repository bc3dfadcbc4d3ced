using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WavePickTaskData;
using SCM.WMS7.Service.Customization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 工作波次拣货任务
    /// </summary>
    public interface IWavePickTaskService
    {
        /// <summary>
        /// 设置拣货任务
        /// </summary>
        /// <param name="taskId">任务ID</param>
        void Init(string taskId);
        /// <summary>
        /// 切换到拣货任务历史
        /// </summary>
        void SwitchToHistory();
        /// <summary>
        /// 查找任务
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<v_wave_pick_task_list> Seach(SearchParameters seachParameters);
        /// <summary>
        /// 查找明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<v_wave_pick_task_detail_list> SeachDetails(SearchParameters seachParameters);
        /// <summary>
        /// 分配模式决定拣货操作员任务池查询条件
        /// </summary>
        /// <param name="operationMode">分配模式ID</param>
        /// <param name="isMatchEmpty">是否符合空</param>
        /// <returns>查询条件</returns>
        QueryModel GetOperationModeCondition(string operationMode, bool isMatchEmpty);
        /// <summary>
        /// 获取任务操作员的拣货任务
        /// </summary>
        /// <param name="userId">任务操作员id</param>
        /// <param name="condition">查询条件</param>
        /// <returns>拣货任务列表</returns>
        List<wave_pick_task> GetUserTasks(string userId, QueryModel condition);
        /// <summary>
        /// 分配拣货任务
        /// </summary>
        /// <param name="ids"></param>
        List<SyncResult> Distribute(List<string> ids);

        /// <summary>
        /// 查询拣货任务
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<WavePickTaskMainQueryDTO> SeachTask(SearchParameters seachParameters);
        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="taskId"></param>
        void CancelDistribute(string taskId);
        /// <summary>
        /// 批量取消分配拣货任务（解除与操作员绑定）
        /// </summary>
        /// <param name="taskIds"></param>
        void CancelTasks(List<string> taskIds);
        /// <summary>
        /// 批量更新拣货任务操作模式
        /// </summary>
        /// <param name="taskIds"></param>
        void UpdateTasks(List<string> taskIds);
        /// <summary>
        /// 批量清除拣货任务的拣货任务操作员
        /// </summary>
        /// <param name="taskIds"></param>
        void ClearTasks(List<string> taskIds);
        /// <summary>
        /// 拣货任务设置操作模式
        /// </summary>
        /// <param name="operationMode"></param>
        void SetTaskOperateMode(string operationMode);
        /// <summary>
        /// 单个产品拣货
        /// </summary>
        /// <param name="taskData"></param>
        void Picked(Dictionary<SCM.WMS7.Model.Models.wave_pick_task_detail, decimal> taskData);
        /// <summary>
        /// 重置发货订单备货状态
        /// </summary>
        /// <param name="orderIdInfos"></param>
        void ResetStockup(List<OrderIdInfo> orderIdInfos);
        /// <summary>
        /// 多个产品拣货
        /// </summary>
        /// <param name="taskData"></param>
        void Picked(Dictionary<string,Dictionary<SCM.WMS7.Model.Models.wave_pick_task_detail,decimal>> taskData, Dictionary<string,string> splitPickIds);
        /// <summary>
        /// 取消产品拣货
        /// </summary>
        /// <param name="taskData"></param>
        void Cancel(Dictionary<Model.Models.wave_pick_task_detail, decimal> taskData);

        /// <summary>
        /// 删除拣货任务
        /// </summary>
        /// <param name="taskId"></param>
        void Delete(string taskId);
        /// <summary>
        /// 删除拣货任务明细
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="lineIds"></param>
        void DeleteDetail(string taskId, List<decimal> lineIds = null);

        /// <summary>
        /// Removes the customer location converge rows created for the wave.
        /// </summary>
        void DeleteCustomerLocConverge(string waveId);
        /// <summary>
        /// Removes the split grid port rows created for the wave.
        /// </summary>
        void DeleteSplitGridPort(string waveId);

        /// <summary>
        /// 拣货任务
        /// </summary>
        wave_pick_task Task { get; }
        /// <summary>
        /// 拣货任务明细，明细拼装之后数据
        /// </summary>
        List<wave_pick_task_detail> Details { get;}
        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="userId"></param>
        void ManualAssign(string taskId, string userId);

        /// <summary>
        /// Splits the task details with the given guids into separate lines.
        /// </summary>
        void SplitWavePickTaskDetail(List<string> guIds);

        /// <summary>
        /// Customer split rows for the tasks matching the search.
        /// </summary>
        List<wave_pick_task_customer_split> WavePickTaskCustomerSplit(SearchParameters seachParameters);

        /// <summary>
        /// Preallocation data used by later task operations on this instance.
        /// </summary>
        void SetPreData(List<shipping_preallocate_detail> newPreDatas);

        /// <summary>
        /// Grid ports assigned for one wave.
        /// </summary>
        List<wave_pick_task_customer_split> GetGridPorts(string waveId);

        /// <summary>
        /// Grid ports matching a dynamic search.
        /// </summary>
        List<wave_pick_task_customer_split> SearchGridPorts(SearchParameters search);

        /// <summary>
        /// Customer location converge rows matching the search.
        /// </summary>
        List<wave_pick_task_customer_loc_cg> SearchWavePickTaskCustomerLocCg(SearchParameters searchParameters);

        /// <summary>
        /// Checks whether a pick task has already been generated for the item.
        /// </summary>
        void CheckIsGeneratedWavePickTask(IWavePickTaskData item);
    }
}
