/*
 * Handles the device task step that takes an outbound LPN off its location. It resolves one target
 * location, confirms the task's inventory move order at that location, and then records the new
 * physical location and the Removed stock status for the LPN through the location manager. The
 * parameters passed to SetExecuteParam decide which move pick details are confirmed and with what
 * quantities; they are handed to the move service between Init and Confirm. In gray box mode the
 * same location is also written into other open device tasks that still carry this LPN. Cancel
 * removes the move order's allocation instead.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor
{
    /// <summary>
    /// 出库下架处理器
    /// </summary>
    public class OutboundReturnLocProcessor : TaskDataProcessorBase
    {
        IWmsWorkContext unity;
        ILocationManager locationManager;
        InvMoveServiceNew invMoveService;
        /// <summary>
        /// Source of the task details, order and device response that every step reads.
        /// </summary>
        ITaskRelatedData relatedData;
        protected DeviceTaskDetailDTO ExecDetail;
        /// <summary>
        /// True when the execute detail carries a positive EXECUTE_QTY; BeforeExec then splits that
        /// quantity across details instead of taking each detail's full MOVE_QTY.
        /// </summary>
        protected bool isByQtyExec;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public OutboundReturnLocProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            locationManager = unity.Resolve<ILocationManager>();
            invMoveService = unity.Resolve<InvMoveServiceNew>();
            relatedData = unity.Resolve<ITaskRelatedData>();
        }

        /// <summary>
        /// 传入节点
        /// </summary>
        /// <param name="ExecDetail"></param>
        public void SetExecuteParam(DeviceTaskDetailDTO ExecDetail)
        {
            // Must be called before execution for BeforeExec to take effect; while ExecDetail
            // stays null, BeforeExec sets no process data on the move service.
            this.ExecDetail = ExecDetail;
            this.isByQtyExec = ExecDetail.EXECUTE_QTY > 0;
        }

        protected override void DoExecute(ITaskData[] taskDatas)
        {
            // The location is resolved once, so the move confirmation, the LPN record and other
            // tasks all receive the same value.
            var loc = GetLoc();
            InvMoveConfirm(loc);
            UpdateLpnPhysicsLoc(loc);
            UpdateLpnStockStatus(LpnLocationNew.Removed);
            UpdateLpnPhysicsLocInOtherTask(loc);//灰箱模式不生成移位单，其他任务存在此LPN的任务的LOC也需要更新，以便下次执行拣货账位正确
        }

        /// <summary>
        /// Takes TO_LOC of the first task detail unless the device response has a non-empty Loc.
        /// For example, with TO_LOC "A01" and response Loc "B02" the result is "B02", and with no
        /// response or an empty Loc it is "A01".
        /// </summary>
        private string GetLoc()
        {
            var taskDetail = relatedData.GetDetails().FirstOrDefault();
            if (taskDetail == null)
            {
                // With no task detail there is no location to fall back on, so execution stops
                // here.
                throw new ArgumentNullException("Task Detail");
            }

            var loc = taskDetail.TO_LOC;

            var responseData = relatedData.GetResponseData<DeviceTaskResponseDTO>();
            if (responseData != null && !string.IsNullOrEmpty(responseData.Loc))
            {
                loc = responseData.Loc;
            }
            return loc;
        }

        private void BeforeExec(string moveId)
        {
            if (ExecDetail != null)
            {
                SearchParameters parameters = new SearchParameters();
                QueryModel where = null;
                if (ExecDetail != null)
                {
                    // A sample pick detail filled from the execute detail becomes the QueryModel
                    // that narrows GetPickDetails for this move; a null line id is passed as 0.
                    inv_move_pick_detail findModel = new inv_move_pick_detail()
                    {
                        MOVE_ID = ExecDetail.ORDER_ID,
                        OWNER_ID = ExecDetail.OWNER_ID,
                        SKU_ID = ExecDetail.SKU_ID,
                        SKU_NAME = ExecDetail.SKU_NAME,
                        LOC = ExecDetail.LOC,
                        LPN_ID = ExecDetail.LPN_ID,
                        CASE_ID = ExecDetail.CASE_ID,
                        LINE_ID = ExecDetail.DETAIL_LINE_ID ?? 0,
                        GUID = ExecDetail.DETAIL_ID
                    };
                    parameters.GetSqlWhereByModel(findModel);
                    where = parameters.QueryModel;
                }

                List<inv_move_pick_detail> details = invMoveService.GetPickDetails(moveId, where);
                var totalQty = ExecDetail.EXECUTE_QTY;
                var libs = new Dictionary<inv_move_pick_detail, decimal>();
                // With EXECUTE_QTY 10 and details whose MOVE_QTY is 6 and 8, the first gets 6 and
                // leaves 4, the second gets 4 and leaves 0, and the loop breaks. When not
                // executing by quantity, every detail gets its full MOVE_QTY through the
                // ContainsKey check below.
                foreach (var detail in details)
                {
                    if (isByQtyExec)//根据条码执行，一个条码对应一个明细，如果总数大于条码数量明细数量取条码数量，否则取明细数量
                    {
                        if (detail.MOVE_QTY > totalQty)
                        {
                            libs.Add(detail, totalQty);
                            totalQty = 0;
                        }
                        else
                        {
                            libs.Add(detail, detail.MOVE_QTY ?? 0);
                            totalQty -= detail.MOVE_QTY ?? 0;
                        }
                    }

                    // Target location, LPN and case are overwritten only when the execute detail
                    // supplies them; otherwise each detail keeps its own.
                    if (!ExecDetail.TO_LOC.CheckIsNull())
                    {
                        detail.TO_LOC = ExecDetail.TO_LOC;
                    }
                    if (!ExecDetail.TO_LPN_ID.CheckIsNull())
                    {
                        detail.TO_LPN_ID = ExecDetail.TO_LPN_ID;
                    }
                    if (!ExecDetail.TO_CASE_ID.CheckIsNull())
                    {
                        detail.TO_CASE_ID = ExecDetail.TO_CASE_ID;
                    }
                    if (!libs.ContainsKey(detail))
                    {
                        libs.Add(detail, detail.MOVE_QTY ?? 0);
                    }

                    if (isByQtyExec && totalQty == 0)
                    {
                        break;
                    }
                }
                // This dictionary tells the move service which details to confirm and with what
                // quantity.
                invMoveService.SetProcessData(libs);
            }
        }

        /// <summary>
        /// Does nothing when the task has no order id. Otherwise Init, then BeforeExec, then
        /// Confirm run in that order, so Confirm works with the process data that was set after
        /// Init.
        /// </summary>
        private void InvMoveConfirm(string loc)
        {
            var order = relatedData.GetOrder();
            var orderId = order?.ORDER_ID;

            if (string.IsNullOrEmpty(orderId))
            {
                return;
            }

            invMoveService.Init(orderId);
            BeforeExec(orderId);
            invMoveService.Confirm(loc);
        }

        private void UpdateLpnPhysicsLoc(string loc)
        {
            // Uses the LPN of the first task detail, the same detail GetLoc read.
            var taskDetail = relatedData.GetDetails().FirstOrDefault();
            var lpnId = taskDetail.LPN_ID;

            locationManager.UpdateLpnPhysicsLoc(lpnId, loc);
        }

        private void UpdateLpnStockStatus(LpnLocationNew stockStatus)
        {
            var taskDetail = relatedData.GetDetails().FirstOrDefault();
            var lpnId = taskDetail.LPN_ID;

            locationManager.UpdateLpnStockStatus(lpnId, stockStatus);
        }

        /// <summary>
        /// Runs only in gray box mode and only when the LPN id is non-empty.
        /// </summary>
        private void UpdateLpnPhysicsLocInOtherTask(string loc)
        {
            if (!locationManager.IsGrayBoxMode)
            {
                return;
            }

            var taskDetail = relatedData.GetDetails().FirstOrDefault();
            var lpnId = taskDetail.LPN_ID;

            if (string.IsNullOrEmpty(lpnId.GetRealString()))
            {
                return;
            }

            var crudService = unity.Resolve<CrudRepositoryBase>();
            var status = DeviceExcuteStatus.Open.Ordinal();
            // Candidates are open tasks whose rule key is empty or contains the LPN id as text;
            // the detail query below narrows them.
            var taskIds = crudService.GetQueryableByQuery<device_interactive_task>(n => n.EXECUTE_STATUS == status && (string.IsNullOrEmpty(n.DEVICE_RULE_KEY) || n.DEVICE_RULE_KEY.Contains(lpnId))).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
            if (taskIds.Count == 0)
            {
                return;
            }
            // Keeps only the tasks that have a detail for this very LPN, with each task id listed
            // once.
            taskIds = crudService.GetQueryableByQuery<device_interactive_task_detail>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID) && n.LPN_ID == lpnId).Select(n => n.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            if (taskIds.Count == 0)
            {
                return;
            }
            // Tasks with a rule key have the old location text in that key swapped for the new
            // one.
            var ruleKeyTasks = crudService.GetByQuery<device_interactive_task>(n => taskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID) && !string.IsNullOrEmpty(n.DEVICE_RULE_KEY), true);
            if (ruleKeyTasks.Count > 0)
            {
                var ruleTaskIds = ruleKeyTasks.Select(n => n.DEVICE_INTERACTIVE_TASK_ID).ToList();
                var ruleKeys = crudService.GetQueryableByQuery<device_interactive_task_detail>(n => ruleTaskIds.Contains(n.DEVICE_INTERACTIVE_TASK_ID)).Select(n => new { DEVICE_INTERACTIVE_TASK_ID = n.DEVICE_INTERACTIVE_TASK_ID, LOC = n.LOC }).ToList();
                foreach (var task in ruleKeyTasks)
                {
                    // The LOC of the first detail found for the task is the text that gets
                    // replaced. For example, rule key "K-A01" with LOC "A01" and new loc "B02"
                    // becomes "K-B02", and every occurrence is replaced.
                    var result = ruleKeys.FirstOrDefault(n => n.DEVICE_INTERACTIVE_TASK_ID == task.DEVICE_INTERACTIVE_TASK_ID);
                    if (result != null)
                    {
                        task.DEVICE_RULE_KEY = task.DEVICE_RULE_KEY.Replace(result.LOC, loc);
                    }
                }
            }

            var unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // The condition restricts the update to the matched tasks and to details of this LPN
            // only.
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem
            {
                Field = "DEVICE_INTERACTIVE_TASK_ID",
                Method = QueryMethod.In,
                Value = taskIds
            });
            queryModel.Items.Add(new ConditionItem
            {
                Field = "LPN_ID",
                Method = QueryMethod.In,
                Value = new List<string> { lpnId }
            });
            // A bulk update of the details for this LPN in the matched tasks.
            unitOfWorkWrap.BatchUpdate<device_interactive_task_detail>(queryModel, n => new device_interactive_task_detail { LOC = loc });
        }

        /// <summary>
        /// When an order id is present, removes the move order's allocation; the location and LPN
        /// updates are left untouched.
        /// </summary>
        public override void Cancel(ITaskData[] taskDatas)
        {
            var order = relatedData.GetOrder();
            if (order == null || string.IsNullOrEmpty(order.ORDER_ID))//拣货单为空，则不需要操作任何单据，直接返回
            {
                return;
            }
            invMoveService.DeleteFromAllocate(order.ORDER_ID);
        }
    }
}
