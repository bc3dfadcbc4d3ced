/*
 * Voids replenishment orders and confirms replenishments. The void path checks each order's
 * status, cancels its task data, deletes the row with SQL, takes its task quantity back off the
 * linked shipping order line and header, and deletes any linked inventory move order. All of this
 * runs in one database transaction that commits only if no order failed. Confirmation runs the
 * work-context overload inside a child container scope built from the warehouse query. A pluggable
 * additional process can be set on the instance, and lot attributes held in a field can be copied
 * onto records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.GeneralUtility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Integration;
using SCM.WMS7.Service.Common.Method;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Task = System.Threading.Tasks.Task;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// When this field is null, FillingLotAttribute leaves its records untouched.
        /// </summary>
        private LotAttributeApiDTO _lotAttribute = null;

        /// <summary>
        /// 作废补货单
        /// </summary>
        /// <param name="replenishmentIds"></param>
        /// <returns></returns>
        public List<SyncResult> DeleteReplenishment(string replenishmentIds)
        {
            var w = (IWmsWorkContext) UnityTool.GetUnityContainer();
            var result = new List<SyncResult>();
            var repRep = w.Resolve<CrudRepository<replenishment>>();
            var shippingOrderRep = w.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRep = w.Resolve<CrudRepository<shipping_order_detail>>();
            var unitOfWork = w.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = w.Resolve<OutboundFunction>();
            var invFunction = w.Resolve<InvFunction>();
            var taskControlService = w.Resolve<TaskControlService>();
            var unitOfWorkWrap = w.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // With automatic change detection off, changed entities must be passed explicitly to
            // the repository Update calls, as is done below for the shipping order detail and
            // header.
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            // Empty entries are dropped, so "A,,B" yields ["A","B"]. A null argument throws here,
            // before the transaction or the try block is entered.
            var listKey = replenishmentIds.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            using (IDbContextTransaction dbContextTransaction = unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //根据 ID 获取 待作废的补货单记录
                    List<replenishment>
                        listReps = repRep.GetByQuery(q => listKey.Contains(q.REPLENISHMENT_ID), true).ToList();
                    // Task data is prepared for the whole batch once, before each record is
                    // cancelled one by one in the loop.
                    taskControlService.PrepareTaskData(listReps.ToArray());
                    foreach (replenishment item in listReps)
                    {
                        /* 待分配（NewAllocated）、新建（New）状态则可以作废
                        * 修改shipping_order_detail.REP_QTY和shipping_order.TOTAL_REP_QTY，扣减作废的补货单数量 */
                        if (StringExtensions.IsNotIn(item.REPLENISHMENT_STATUS_SC,
                            new[]
                            {
                                ReplenishmentStatus.NewAllocated.ToString(), ReplenishmentStatus.New.ToString()
                            }))
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = item.REPLENISHMENT_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000649"))
                            });
                            continue;
                        }
                        // A failure while cancelling task data becomes that record's error message
                        // and skips the record, instead of aborting the whole batch through the
                        // outer catch.
                        try
                        {
                            taskControlService.CancelTaskData(item);
                        }
                        catch (Exception e)
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = "",
                                DATA_ID = item.REPLENISHMENT_ID,
                                DATA_LINE_ID = "",
                                IS_OK = "N",
                                ERROR_MSG = e.Message
                            });
                            continue;
                        }

                        // The replenishment row is removed by a direct SQL delete keyed on
                        // REPLENISHMENT_ID, not through the repository.
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "REPLENISHMENT",
                            nameof(replenishment.REPLENISHMENT_ID), item.REPLENISHMENT_ID);

                        // Quantities are given back only when the record names a shipping order
                        // and a line number above zero. A null ORDER_LINE_ID counts as 0 and skips
                        // this step.
                        if (!string.IsNullOrEmpty(item.SHIPPING_ORDER_ID) &&
                            (item.ORDER_LINE_ID ?? 0) > 0)
                        {
                            //获取关联的出库单记录
                            var shippingOrderDetail =
                                shippingOrderDetailRep.GetByQuery(s => (s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID)
                                                                       && (s.LINE_ID == item.ORDER_LINE_ID), true).FirstOrDefault();

                            if (shippingOrderDetail != null)
                            {
                                var shippingOrder = shippingOrderRep.GetByID(shippingOrderDetail.SHIPPING_ORDER_ID);
                                //计算出的补货量
                                decimal repQty =
                                    CommonMethod.GetDecReduce(shippingOrderDetail.REP_QTY, item.REP_TASK_QTY);
                                // The line quantity is clamped at 0 when GetDecReduce returns a
                                // negative value. The header TOTAL_REP_QTY set below is not
                                // clamped.
                                if (repQty < 0) repQty = 0;

                                //更新出库单、出库单明细 中的补货量字段
                                shippingOrderDetail.REP_QTY = repQty;
                                shippingOrderDetailRep.Update(shippingOrderDetail);

                                shippingOrder.TOTAL_REP_QTY = CommonMethod.GetDecReduce(shippingOrder.TOTAL_REP_QTY,
                                    item.REP_TASK_QTY);
                                shippingOrderRep.Update(shippingOrder);
                            }
                        }
                        
                        if (!string.IsNullOrEmpty(item.MOVE_ID))
                        {
                            // The linked inventory move order is deleted using the same work
                            // context and unit of work, so it shares this transaction.
                            DeleteInvMoveOrder(item.MOVE_ID, w, unitOfWork);
                        }
                    }

                    //不为空 则说明出错 结束
                    if (result.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        // When any record failed, the method returns without committing. Leaving
                        // the using block then disposes the uncommitted transaction, which rolls
                        // back the deletes and updates already made for the records that passed.
                        return result;
                    }
                    // The unit-of-work wrapper commits first so that its pending changes are
                    // written inside the open transaction before that transaction is committed.
                    unitOfWorkWrap.Commit();
                    dbContextTransaction.Commit();

                    // Success is reported as a single entry for the whole batch, with the original
                    // comma-separated ID string as DATA_ID.
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = replenishmentIds,
                        DATA_LINE_ID = "",
                        IS_OK = "Y",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("TradePartner_000012")
                    });
                }
                catch (Exception ex)
                {
                    // Any exception thrown in the try block rolls back everything and yields one
                    // failure entry for the whole input. Its message is the localized text plus
                    // the exception message.
                    dbContextTransaction.Rollback();
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = replenishmentIds,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000586") + "," + ex.Message
                    });
                }
            }

            return result;
        }

        
        /// <summary>
        /// Stores an IConfirmReplenishmentAdditionalProcess on this instance, replacing any that
        /// was set before.
        /// </summary>
        public void SetReplenishmentAdditionalProcess(IConfirmReplenishmentAdditionalProcess replenishmentAdditionalProcess)
        {
            this.replenishmentAdditionalProcess = replenishmentAdditionalProcess;
        }

        /// <summary>
        /// C06-补货确认
        /// </summary>
        /// <param name="keyValues">补货单ID</param>
        /// <param name="repqty">实际补货数量</param>
        /// <param name="toloc">目的地库位</param>
        /// <param name="tolpnid">目的地容器号</param>
        /// <param name="tocaseid">目的地箱号</param>
        /// <param name="uomid"></param>
        /// <returns></returns>
        public List<SyncResult> ReplenishmentConfirm(List<string> keyValues, decimal repqty = 0, string toloc = null,
            string tolpnid = null, string tocaseid = null, string uomid = null, WHConfigQueryDTO wh = null,
            string isSplit = "Y", string IsAvaInv = null, ReplenishmentOptions options = null)
        {
            List<SyncResult> result = null;
            // wh is passed by reference, so creating the child container may replace it. The scope
            // is disposed once the work-context overload returns its results.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var w = scope.WorkContext as IWmsWorkContext;
                result = ReplenishmentConfirm(w, keyValues, repqty, toloc, tolpnid, tocaseid, uomid, wh, isSplit, IsAvaInv, options);
            }
            return result;
        }

        /// <summary>
        /// 填充批次属性
        /// </summary>
        /// <param name="replenishments"></param>
        private void FillingLotAttribute<T>(List<T> replenishments)
        {
            // Without a lot attribute there is nothing to copy, so the list is returned as is.
            if (_lotAttribute == null)
            {
                return;
            }

            // Each record gets Extend called three times: with no prefix, with "FROM_" and with
            // "TO_". This covers the plain, source-side and destination-side lot attribute sets.
            foreach (var replenishment in replenishments)
            {
                replenishment.Extend(_lotAttribute, string.Empty);
                replenishment.Extend(_lotAttribute, "FROM_");
                replenishment.Extend(_lotAttribute, "TO_");
            }
        }
   }
}
