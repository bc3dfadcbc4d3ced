using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 作业工作台。
    /// </summary>
    public interface IWorkbenchService
    {
        /// <summary>
        /// id
        /// </summary>
        string Id { get; }
        /// <summary>
        /// 订单类型描述
        /// </summary>
        string TypeDescription { get; }
        /// <summary>
        /// 订单状态字段
        /// </summary>
        string OrderStatusField { get; }
        /// <summary>
        /// 订单Id字段
        /// </summary>
        string OrderIdField { get; }

        /// <summary>
        /// 检索等待进入工作台的单据。
        /// </summary>
        /// <returns></returns>
        List<string> GetWaitingEnqueueOrderIds();

        /// <summary>
        /// 初始化。
        /// </summary>
        /// <param name="id"></param>
        void Init(string id);

        /// <summary>
        /// 按设备信息初始化。
        /// </summary>
        /// <param name="equ"></param>
        void Init(equipment_management equ);

        /// <summary>
        /// 添加要进入的订单Id
        /// </summary>
        void SetOrderId(string orderId);
        /// <summary>
        /// 设置选项
        /// </summary>
        /// <param name="options"></param>
        void SetOptions(WorkbenchOptions options);
        /// <summary>
        /// 进入工作台。
        /// </summary>
        void Enqueue();


        /// <summary>
        /// Holds the workbench order without removing it.
        /// </summary>
        void Pending();

        /// <summary>
        /// Resumes a pending workbench order.
        /// </summary>
        void Restart();

        /// <summary>
        /// 删除
        /// </summary>
        void Delete();

        /// <summary>
        /// Checks that the order set by SetOrderId is on the workbench.
        /// </summary>
        void CheckExist();



        /// <summary>
        /// Paged search over orders matching orderQuery.
        /// </summary>
        List<IWorkbenchTaskData> SearchTasks(QueryModel orderQuery, PageInfo pageInfo);

        /// <summary>
        /// Passing no status returns tasks in every status.
        /// </summary>
        List<IWorkbenchTaskData> GetTasks(params WorkbenchStatus[] status);

        /// <summary>
        /// Builds options from device settings, for later use with SetOptions.
        /// </summary>
        WorkbenchOptions InitOptions(equipment_management equ);
        /// <summary>
        /// Date range conditions taken from the current options.
        /// </summary>
        List<ConditionItem> BuildDateConditions();

        /// <summary>
        /// Field named by OrderIdField gives the order id of a task.
        /// </summary>
        string GetOrderId(IWorkbenchTaskData task);

        /// <summary>
        /// One order id for each task in the list.
        /// </summary>
        List<string> GetOrderIds(List<IWorkbenchTaskData> task);

        /// <summary>
        /// Overload that looks up SKUs from order ids rather than from loaded tasks.
        /// </summary>
        List<string> GetSkuIds(List<string> orderIds);

        /// <summary>
        /// Overload that reads SKUs from tasks already loaded.
        /// </summary>
        List<string> GetSkuIds(List<IWorkbenchTaskData> tasks);
    }
}
