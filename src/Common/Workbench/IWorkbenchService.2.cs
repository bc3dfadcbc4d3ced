/*
 * Base workbench service contract that the putaway, putaway task detail, replenishment and
 * pick-and-sowing services here extend. Init binds the workbench by ID or by an
 * equipment_management record, options come through SetOptions or InitOptions, lifecycle calls
 * cover Enqueue, Pending, Restart and Delete, and lookup helpers map tasks to order IDs and map
 * order IDs or tasks to SKU IDs. OrderStatusField and OrderIdField name the fields used to read
 * orders without knowing their type.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    public interface IWorkbenchService
    {
        /// <summary>
        /// 工作台ID
        /// </summary>
        string Id { get; }

        string TypeDescription { get; }

        /// <summary>
        /// 单据状态字段
        /// </summary>
        string OrderStatusField { get; }

        /// <summary>
        /// 单据ID字段
        /// 用于无需知道单据的类型
        /// </summary>
        string OrderIdField { get; }

        /// <summary>
        /// 获取等待入队的订单ID
        /// </summary>
        List<string> GetWaitingEnqueueOrderIds();

        /// <summary>
        /// 初始化
        /// </summary>
        void Init(string id);

        /// <summary>
        /// Overload that initializes from an equipment record rather than from an ID.
        /// </summary>
        void Init(equipment_management equ);

        /// <summary>
        /// 是否设置一个订单
        /// </summary>
        void SetOrderId(string orderId);

        void SetOptions(WorkbenchOptions options);
        /// <summary>
        /// 工作台的订单入队
        /// 1-给订单进行打标记启动工作台，2-给订单加上SDR
        /// </summary>
        void Enqueue();

        /// <summary>
        /// 工作台挂起
        /// </summary>
        void Pending();

        /// <summary>
        /// 工作台重启
        /// </summary>
        void Restart();

        /// <summary>
        /// 工作台任务删除
        /// </summary>
        void Delete();

        /// <summary>
        /// 检查当前工作台中是否存在工作台任务
        /// 若不存在工作台任务抛出异常
        /// </summary>
        void CheckExist();

        /// <summary>
        /// 查找工作台任务
        /// </summary>
        List<IWorkbenchTaskData> SearchTasks(QueryModel orderQuery, PageInfo pageInfo);

        /// <summary>
        /// Statuses are params, so a call with none passes an empty array.
        /// </summary>
        List<IWorkbenchTaskData> GetTasks(params WorkbenchStatus[] status);

        /// <summary>
        /// Returns WorkbenchOptions built for the given equipment, unlike SetOptions, which takes
        /// them ready-made.
        /// </summary>
        WorkbenchOptions InitOptions(equipment_management equ);

        List<ConditionItem> BuildDateConditions();

        string GetOrderId(IWorkbenchTaskData task);

        List<string> GetOrderIds(List<IWorkbenchTaskData> task);

        List<string> GetSkuIds(List<string> orderIds);

        List<string> GetSkuIds(List<IWorkbenchTaskData> tasks);
    }
}
