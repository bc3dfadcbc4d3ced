/*
 * Builds the pick-task list shown to one user, with each task's open pick lines attached. When an
 * order query is given, it first narrows the caller's condition to tasks that hold new, open pick
 * lines for the matching orders, and optionally to lines in the chosen zones. The wave pick task
 * service then returns the user's tasks under that condition. Lines, orders, locations and code
 * descriptions are loaded in bulk before the projection, so the per-task work runs in memory.
 */
using Autofac;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.ConvertValue;
using SCM.Contract.WMS7.IService.Model.Request.CFB.OperationRecord;
using SCM.Log;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Picking;
using SCM.WMS7.DTO.Request.UpdateCount;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.SCMEnumApp.Enum;
using SCM.WMS7.DTO.Response.API.CFB;
using SCM.WMS7.DTO.Request.Common;
using SCM.WMS7.DTO.Enum;
using static Quantum.FrameWorkCore.EFEx.ExpressionHelper;
using match_data_verification = SCM.WMS7.Model.Models.match_data_verification;
using SCM.WMS7.DTO.Equal;
using SCM.WMS7.DTO.Request.CFB.EmptyPalletAllocation;
using SCM.WMS7.Service.Common.UDFAndDefaultSettingCommon;
using Microsoft.AspNetCore.Mvc;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Holds a repository, a unit of work and UDF settings; GetUserTasks reads only the repository
    /// and services resolved from WorkCtx.
    /// </summary>
    public class CFBService : AppServiceBase
    {
        /// <summary>
        /// Every query in GetUserTasks goes through this repository, so it must be set before that
        /// method is called.
        /// </summary>
        private CrudRepositoryBase repo;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        private UDFSettingDTO udfSettingDto;
        /// <summary>
        /// 获取用户分拣任务
        /// </summary>
        public List<object> GetUserTasks(string userId, QueryModel condition,QueryModel orderCondition,List<string> zoneIds)
        {
            var ShippingOrderService = WorkCtx.Resolve<IShippingOrderService>();
            var wavePickTaskService = WorkCtx.Resolve<IWavePickTaskService>();
            var wh = WorkCtx.Resolve<WHConfigQueryDTO>();
            var whlist = CommonMethod.GetWhconfigs();

            // Without an order condition, the caller's task condition is passed to the task
            // service unchanged.
            if(orderCondition != null)
            {
                var ids = ShippingOrderService.SearcVIds(orderCondition);
                var orderDatas = repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(n => ids.Contains(n.SHIPPING_ORDER_ID)
                && n.PICK_STATUS == (int)OrderStatus.New && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放");
                // Task ids come from every new, open line of the matched orders, before any zone
                // filter is applied.
                var toDoOrderTaskIds = orderDatas.Select(x => x.TASK_ID).ToList();
                if (zoneIds.Any()) //人工选库区处理
                {
                    var locs = orderDatas.Select(x => x.PICK_LOC).ToList();
                    var filterlocs = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.location>(n => zoneIds.Contains(n.ZONE_ID)).Select(n => n.LOC).ToList();
                    // This replaces the list with tasks whose lines sit in a selected zone. For
                    // example, lines at A01 (zone Z1) and B02 (zone Z2) with zoneIds [Z1] keep
                    // only A01's task.
                    toDoOrderTaskIds = orderDatas.Where(x=>filterlocs.Contains(x.PICK_LOC)).Select(x => x.TASK_ID).ToList();
                }

                // The In item is appended to the caller's own QueryModel, so the caller sees the
                // added restriction after the call.
                condition.Items.Add(new ConditionItem() { Field = "TASK_ID", Method = QueryMethod.In , Value = toDoOrderTaskIds});
            }
            var taskList = wavePickTaskService.GetUserTasks(userId, condition);
            if (taskList.Count > 0)
            {
                var taskIds = taskList.Select(n => n.TASK_ID).ToArray();
                // Pick lines are loaded once for all listed tasks and grouped by task, so the
                // projection below reads them per task without further queries. A task with no
                // open, non-cancelled line has no key here and is shown with an empty order list.
                var groupData = repo.GetByQuery<v_wave_pick_task_detail_list>(n => taskIds.Contains(n.TASK_ID) && n.PICK_STATUS != (int)CommonStatus.Cancelled && n.WAVE_PICK_TASK_DETAIL_UDF5 == "开放").GroupBy(n => n.TASK_ID).ToDictionary(n=>n.Key,n=>n.ToList());
                // Order and location keys are made distinct so that each one is fetched in a
                // single bulk query.
                var orderIds = groupData.SelectMany(n=>n.Value).Select(n=>n.SHIPPING_ORDER_ID).Distinct().ToArray();
                var locs = groupData.SelectMany(n => n.Value).Select(n => n.PICK_LOC).Distinct().ToArray();
                var orders = repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
                var locations = repo.GetByQuery<Model.Models.location>(n => locs.Contains(n.LOC));
                // Line status descriptions also come from the task status codes, so the order
                // status codes are looked up against the same table.
                var sysStatus = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_STATUS, WorkCtx);
                var sysType = new SysCodeSetting(SysCodeSetting.WAVE_PICK_TASK_TYPE, WorkCtx);
                var orderType = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, WorkCtx);
                // In the projection, First() throws InvalidOperationException for any line whose
                // order or pick location is missing from the bulk-loaded lists, and the whole call
                // fails.
                return taskList.Select(n => new
                {
                    n.TASK_ID,
                    n.TASK_TYPE,
                    n.TASK_STATUS,
                    n.OPERATION_USER_ID,
                    n.WH_ID,
                    n.WAVE_NUM,
                    n.SUM_QTY,
                    n.SUM_WEIGHT,
                    n.SUM_VOLUME,
                    n.REMARKS,
                    n.CREATED_USER_ID,
                    n.CREATED_TIME,
                    n.MODIFIED_USER_ID,
                    n.MODIFIED_TIME,
                    n.TASK_UDF1,
                    n.TASK_UDF2,
                    n.TASK_UDF3,
                    statusName = sysStatus.GetDescription(n.TASK_STATUS.ToString()),
                    typeName = sysType.GetDescription(n.TASK_TYPE.ToString()),
                    orders = groupData.GetValueOrDefault(n.TASK_ID, new List<v_wave_pick_task_detail_list>()).Select(x => new
                    {
                        x.SHIPPING_ORDER_ID,
                        x.WO_TYPE,
                        x.WO_STATUS,
                        x.PICK_LOC,
                        x.LOT,
                        x.PICK_ID,
                        x.LPN,
                        x.SKU_ID,
                        x.UOM,
                        x.REAL_QTY,
                        x.ACT_QTY,
                        x.WEIGHT,
                        x.VOLUME,
                        x.WO_UDF1,
                        x.WO_UDF2,
                        x.WO_UDF3,
                        soInfo = orders.Where(y=>y.SHIPPING_ORDER_ID == x.SHIPPING_ORDER_ID).First(),
                        locname = locations.Where(y => y.LOC == x.PICK_LOC).First().LOC_NAME,
                        typeName = orderType.GetDescription(x.WO_TYPE.ToString()),
                        statusName = sysStatus.GetDescription(x.WO_STATUS.ToString()),
                    })
                }).Cast<object>().ToList();
            }
            // When the service finds no tasks, an empty list is returned rather than null.
            return new List<object>();
        }

    }
}
