using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using System.ServiceModel;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Batch operations take a list of task numbers and answer with a List&lt;SyncResult&gt;.
    /// Single-task operations return one SyncResult, an int or nothing.
    /// </summary>
    public interface ILabourTaskService
    {
        /// <summary>
        /// 搜索人力任务
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<labour_task_detail> Search(SearchParameters searchParameters);

        /// <summary>
        /// 根据任务单号查找任务详情
        /// </summary>
        /// <param name="labourTaskNo"></param>
        /// <returns></returns>
        labour_task_detail GetLabourTaskDetail(string labourTaskNo);

        /// <summary>
        /// 删除操作
        /// </summary>
        /// <param name="taskNoList"></param>
        /// <returns></returns>
        List<SyncResult> DeleteLabourTask(List<string> taskNoList);

        /// <summary>
        /// 根据任务单号开始操作执行人力任务
        /// </summary>
        /// <param name="taskNoList"></param>
        /// <returns></returns>
        List<SyncResult> LabourTaskStartTask(List<string> taskNoList);

        /// <summary>
        /// 根据任务单号进来结束执行人力任务
        /// </summary>
        /// <param name="taskNoList"></param>
        /// <returns></returns>
        List<SyncResult> LabourTaskEndTask(List<string> taskNoList);

        /// <summary>
        /// 保存人力任务信息
        /// </summary>
        /// <param name="labourTaskDetailEditDto"></param>
        /// <returns></returns>
        SyncResult SaveLabourTaskDetail(LabourTaskDetailEditDTO labourTaskDetailEditDto);

        /// <summary>
        /// 完结任务
        /// </summary>
        /// <param name="taskNo"></param>
        void SetLabourTaskDetail(int taskNo);

        /// <summary>
        /// 新建人力任务
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        /// <returns></returns>
        int Create(LabourTaskDetailEditDTO taskDetalEditDto);

        /// <summary>
        /// 修改人力任务
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        /// <returns></returns>
        void Edit(LabourTaskDetailEditDTO taskDetalEditDto);

        /// <summary>
        /// 批量保存人力任务
        /// </summary>
        /// <param name="labourTaskDetailList"></param>
        /// <returns></returns>
        List<SyncResult> BatchSaveLabourTaskDetailList(List<LabourTaskDetailEditDTO> labourTaskDetailList);

        /// <summary>
        /// 创建任务并启动
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        void CreateTaskAndStart(LabourTaskDetailEditDTO taskDetalEditDto);


        /// <summary>
        /// Returns the service type, so the operating user id can be set in the same call chain as
        /// the call that follows.
        /// </summary>
        ILabourTaskService SetOperateUserId(string userId);

        /// <summary>
        /// Takes no arguments and returns the service type, so it can be chained like
        /// SetOperateUserId.
        /// </summary>
        ILabourTaskService CanDeleteProcessTask();

        /// <summary>
        /// Returns void, so any computed duration can only reach the caller through the passed
        /// items or service state.
        /// </summary>
        void CalcDuration(List<LabourTaskDetailQueryDTO> items);

        /// <summary>
        /// Unlike the list operations, SetLabourTaskDetail takes its task number as an int, not a
        /// string.
        /// </summary>
        void SetLabourTaskUdf(UpdateUdfDTO udf);
    }
}
