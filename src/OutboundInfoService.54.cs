/*
 * Reverts submitted outbound in-transit tasks to the new state for each ID in a comma-separated
 * list. For each task it undoes the linked receipt inside the destination warehouse's own child
 * container, resets the master and detail status, updates the shipping order and the task
 * progress, then commits. All repositories and the unit of work come from one container resolved
 * from wh and are shared across the loop, with one Commit per ID. Outcomes are returned as one
 * SyncResult per ID, marked Y or N.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataSource;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.QuantumFilterTools;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UIEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.BasicFile;
using SCM.WMS7.DTO.BasicFile.HU;
using SCM.WMS7.DTO.Cigarette;
using SCM.WMS7.DTO.Constraint;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.InboundMgt;
using SCM.WMS7.DTO.Management;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Enum;
using SCM.WMS7.DTO.Other.Msg;
using SCM.WMS7.DTO.Other.Output;
using SCM.WMS7.DTO.Other.Output.WaveOutput;
using SCM.WMS7.DTO.Other.Para;
using SCM.WMS7.DTO.OutboundMgt;
using SCM.WMS7.DTO.PM;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Basicfile;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Management;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Cigarette;
using SCM.WMS7.Service.Tools.QueryMapping.OutboundGetwaveWhere;
namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库作业服务类
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region  出库任务模块

        /// <summary>
        /// 出库任务撤消下发
        /// </summary>
        public List<SyncResult> CancelSubmitShippingIntransit(string intransitid, WHConfigQueryDTO wh = null)
        {
            // wh is passed by ref, so the call may fill in or replace the caller's warehouse
            // config before the repositories are resolved.
            var workContext = UnityTool.GetUnityContainer(ref wh);
            var res = new List<SyncResult>();
            var receiptMstEntityCrudRepository = workContext.Resolve<CrudRepository<shipping_intransit>>();
            var receiptDetailEntityCrudRepository = workContext.Resolve<CrudRepository<shipping_intransit_detail>>();
            var outboundCommonMethod = workContext.Resolve<OutboundCommonMethod>();
            var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            // Empty entries are dropped, so "A,,B" yields two IDs, A and B, and an empty string
            // yields no results at all.
            foreach (var intransitid1 in intransitid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                // Each ID has its own try, so a thrown error only adds an N entry for that ID and
                // the loop moves on.
                try
                {
                    //出库任务主表
                    var intransitMain = receiptMstEntityCrudRepository.GetByID(intransitid1);
                    // An unknown ID skips the reset steps but still reaches the progress update
                    // and commit below.
                    if (intransitMain != null)
                    {
                        // A task not in Submit status ends the whole call at once; IDs after it
                        // are not processed, and IDs before it are already committed.
                        if (!intransitMain.INTRANSIT_STATUS.Equals(IntransitStatus.Submit))
                        {
                            res.Add(new SyncResult() { WH_ID = intransitMain.WH_ID, DATA_ID = intransitid1, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000215"), intransitid1) });
                            return res;
                        }
                        //删除收货单
                        if (!string.IsNullOrEmpty(intransitMain.RECEIPT_ID))
                        {
                            // The receipt lives in the destination warehouse (DEST_WHGID), so its
                            // data is reached through a separate child container that is disposed
                            // after use.
                            using (var childScope = UnityTool.GetCreateChildContainer(intransitMain.DEST_WHGID))
                            {
                                var childContext = childScope.WorkContext as IWmsWorkContext;
                                var inboundInfoService = childContext.Resolve<InboundInfoService>();
                                var receiptMstEntityCrudRepository1 = childContext.Resolve<CrudRepositoryBase>();

                                try
                                {
                                    // With no IN transactions left for the receipt, nothing was
                                    // received against it, so the receipt can be deleted outright.
                                    if (receiptMstEntityCrudRepository1.GetByQuery<inv_trans>(d => d.RECEIPT_ID == intransitMain.RECEIPT_ID && d.TRANS_TYPE == TransType.IN).Count == 0)
                                    {
                                        //如果收货记录都回退了，收货单数据就可以删除掉
                                        inboundInfoService.DeleteReceipt(new List<object[]>() { new string[] { intransitMain.RECEIPT_ID } }, childContext);
                                    }
                                    else
                                    {
                                        // Some inbound transactions still exist, so the receipt is
                                        // cancelled instead of deleted.
                                        inboundInfoService.CancelReceipt(new List<object[]>() { new string[] { intransitMain.RECEIPT_ID } }, childContext);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Wraps the inbound error with the receipt ID; the outer catch
                                    // turns it into an N result and skips the reset for this task.
                                    throw new BusinessException(string.Format(C.R("OutboundInfoService_000216"), intransitMain.RECEIPT_ID, e.Message));
                                }
                            }
                        }
                        // The task's submit data is cleared so it can be submitted again and
                        // linked to a new receipt.
                        intransitMain.INTRANSIT_STATUS = IntransitStatus.New;
                        intransitMain.RECEIPT_ID = "";
                        intransitMain.SUBMIT_BY = "";
                        intransitMain.SUBMIT_DATE = null;
                        // AutoFillModelData is applied before each Update to both the master and
                        // each detail row.
                        AutoFillModelData(intransitMain);
                        receiptMstEntityCrudRepository.Update(intransitMain);
                        //出库任务明细
                        foreach (var detailitem in receiptDetailEntityCrudRepository.GetByQuery(q => q.INTRANSIT_ID == intransitid1).ToList())
                        {
                            // Every detail row of the task goes back to New, whatever its own
                            // previous status was.
                            detailitem.INTRANSIT_STATUS = IntransitStatus.New;
                            AutoFillModelData(detailitem);
                            receiptDetailEntityCrudRepository.Update(detailitem);
                        }
                        // 修改出库单状态
                        outboundCommonMethod.ShippingOrderOperationNew(intransitMain.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000001", string.Empty, "OutboundInfoService_000217", workContext, unitOfWork);
                    }
                    // 修改出库任务状态
                    outboundCommonMethod.UpdateShippingIntransitProcess(intransitid1, Int32.Parse(IntransitStatus.Submit), workContext, true);
                    // Commits only after the receipt handling, the master and detail resets, and
                    // the order and progress updates have all run for this ID.
                    unitOfWork.Commit();
                    res.Add(new SyncResult() { WH_ID = "", DATA_ID = intransitid1, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("OutboundInfoService_000218") });
                }
                catch (Exception ex)
                {
                    // Any failure for this ID, including the wrapped receipt error, is reported
                    // with an empty WH_ID and the exception message.
                    res.Add(new SyncResult() { WH_ID = "", DATA_ID = intransitid1, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            // Holds one entry per processed ID.
            return res;
        }
        #endregion
    }
}
