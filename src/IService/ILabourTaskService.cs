/*
 * Declares labour task detail operations: searching, fetching one task, creating, editing, saving
 * singly or in batches, deleting, starting and ending tasks, computing durations and changing UDF
 * values through the API. The delete, start and end operations take a list of task numbers and
 * return a list of SyncResult, while a single save returns one SyncResult. SetOperateUserId and
 * CanDeleteProcessTask return an ILabourTaskService, which lets them be chained ahead of another
 * call.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    public interface ILabourTaskService
    {
        /// <summary>
        /// 根据SearchParameters返回一个动态模型的列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<labour_task_detail> Search(SearchParameters searchParameters);

        labour_task_detail GetLabourTaskDetail(string labourTaskNo);

        List<SyncResult> DeleteLabourTask(List<string> taskNoList);

        /// <summary>
        /// Takes task numbers as strings and reports one SyncResult list for the whole batch.
        /// </summary>
        List<SyncResult> LabourTaskStartTask(List<string> taskNoList);

        List<SyncResult> LabourTaskEndTask(List<string> taskNoList);

        SyncResult SaveLabourTaskDetail(LabourTaskDetailEditDTO labourTaskDetailEditDto);

        /// <summary>
        /// Takes the task number as an int, whereas GetLabourTaskDetail and the batch operations
        /// use string task numbers.
        /// </summary>
        void SetLabourTaskDetail(int taskNo);

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        /// <returns></returns>
        int Create(LabourTaskDetailEditDTO taskDetalEditDto);

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="taskDetalEditDto"></param>
        void Edit(LabourTaskDetailEditDTO taskDetalEditDto);

        /// <summary>
        /// 批量保存作业任务
        /// </summary>
        /// <param name="labourTaskDetailList">作业任务列表</param>
        /// <returns></returns>
        List<SyncResult> BatchSaveLabourTaskDetailList(List<LabourTaskDetailEditDTO> labourTaskDetailList);

        /// <summary>
        /// 创建任务并开始执行
        /// </summary>
        /// <param name="taskDetalEditDto">不需要员工号，从配置中取</param>
        /// <returns></returns>
        void CreateTaskAndStart(LabourTaskDetailEditDTO taskDetalEditDto);

        /// <summary>
        /// The user id is passed here rather than as a parameter of each operation.
        /// </summary>
        ILabourTaskService SetOperateUserId(string userId);

        ILabourTaskService CanDeleteProcessTask();

        /// <summary>
        /// 计算整个作业任务耗时
        /// </summary>
        /// <param name="items"></param>
        void CalcDuration(List<LabourTaskDetailQueryDTO> items);

        /// <summary>
        /// 通过API修改作业任务的UDF
        /// </summary>
        /// <param name="udf"></param>
        void SetLabourTaskUdf(UpdateUdfDTO udf);
    }
}
