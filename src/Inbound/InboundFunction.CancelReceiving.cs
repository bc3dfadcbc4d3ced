/*
 * Reverses one receiving record of an inbound receipt line. It first checks that the line and the
 * record may still be cancelled. It then confirms that enough free stock remains at the received
 * location, plus any put-away targets, to take back the received quantity. Next it removes or
 * cancels the dependent put-away detail and tasks, QC rows and serial rows, writes a
 * cancel-history row, and deletes the receiving history and pallet rows. Finally it reduces the
 * receipt line and inventory, and returns any cancelled put-away tasks to the caller by appending
 * them to cancelTasks.
 */
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Consts;
using Quantum.Framework.Core;
using Quantum.Framework.Dal;
using Quantum.Framework.ErrorCode;
using Quantum.Framework.Infrastructure.Attr;
using Quantum.Framework.Infrastructure.Contract;
using Quantum.Framework.Infrastructure.Exceptions;
using Quantum.Framework.Infrastructure.Extension;
using Quantum.Framework.Log;
using Quantum.FrameWorkCore.BaseClass.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Util;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.Contract;
using Quantum.FrameWorkCore.Common.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FormService;
using Quantum.FrameWorkCore.LogEvent;
using Quantum.FrameWorkCore.ModuleWorkContext;
using Quantum.FrameWorkCore.NLogEvent;
using Quantum.FrameWorkCore.QueryCoditionsEx;
using Quantum.FrameWorkCore.SqlServerEx;
using Quantum.FrameWorkCore.UploadAttachment;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Web.Models;
using SCM.Configration.DTO;
using SCM.Configration.Service.ConfigrationService;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message;
using SCM.Contract.Message.Vo;
using SCM.Contract.Order;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.Refence;
using SCM.Contract.WMS7.ServiceEntity;
using SCM.Contract.WMS7.ServiceEntity.OperateModel;
using SCM.Contract.WMS7.ServiceEntity.OperationType;
using SCM.Contract.WMS7.ServiceEntity.Query;
using SCM.Contract.WMS7.VO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Attr;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.QueryFilters;
using SCM.WMS7.Service.WMSService;
using SCM.WMS7.Service.WMSService.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Transactions;
using static SCM.WMS7.Service.Common.CommonMethod;
using AutoMapper;


namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {   

        /// <summary>
        /// 环节取消收获
        /// </summary>
        /// <param name="unity">当前事务的对象</param>
        /// <param name="rdhmodel">RDH历史数据</param>
        /// <param name="_unitofWork">数据库持有对象</param>
        /// <param name="detailmodel">收获明细</param>
        /// <param name="detailmodellot">送货单明细档对应的批次档</param>
        /// <param name="PutawayList">送货上架明细</param>
        /// <param name="PutawayTaskList">送货任务明细</param>
        /// <param name="serialhislist">送货序列号历史记录</param>
        /// <param name="cancelTasks">取消的送货上架任务</param>
        /// <param name="qcdetailmodel">质检队列档</param>
        /// <param name="locModel">库位档</param>
        /// <param name="settingModel">库主工作参数收获取消是否自动取消送货上架任务</param>
        /// <param name="receiptProcess">当前送货单的收获过程</param>
        public void ExecuteCancelReceiving(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork
            , receipt_detail_history rdhmodel, List<putaway_task_detail> cancelTasks
            , receipt_detail detailmodel, receipt_detail_lot detailmodellot
            , List<putaway_detail> PutawayList, List<putaway_task_detail> PutawayTaskList
            , qc_detail qcdetailmodel, location locModel, owner_work_setting settingModel
            , List<receipt_process_list> receiptProcess
            , List<receipt_serial_detail_history> serialhislist,receipt_detail_lpn receiptdetaillpnmodel,WHConfigQueryDTO wh = null)
        {
            // Repositories and helpers are resolved from the caller's work context rather than
            // created here.
            var _commonService = unity.Resolve<CrudRepositoryBase>();
            var _inboundfun = unity.Resolve<InboundFunction>();
            var _invrecord = unity.Resolve<InvTransRecord>();
            var _receiptpallets = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.receipt_pallets_detail>>();

            // Only lines whose distribution status is New or Lock can have receiving cancelled,
            // and any other status is refused before anything is written.
            if (detailmodel.DISTRIBUTE_STATUS_SC !=  ProcessStatus.New && detailmodel.DISTRIBUTE_STATUS_SC != ProcessStatus.Lock)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000006"));
            }

            // A record already flagged "Y" for EDI sync cannot be cancelled, so the cancel-history
            // row below never stores "Y" in IS_HISTORY_SYNC_FLG.
            if (rdhmodel.IS_EDI_SYNC_FLG == "Y")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InboundReceivingFunction_Check2"));
            }

            #region 检验送货环节有没有生成送货上架任务，如果生产了，则取消送货上架任务
            // PTDetails stays null when no put-away was generated or the put-away detail is still
            // New, and later code treats null as no tasks.
            putaway_detail putawaydetailmodel = null;
            List<putaway_task_detail> PTDetails = null;
            decimal lavalableQtyAfterCancel = 0m;//送货取消后当前LPN下的剩余库存
            if (rdhmodel.IS_GENERATE_PT == "Y")
            {
                // First throws if PutawayList has no detail for this record's RDL_LINE_ID, so the
                // caller must include it whenever IS_GENERATE_PT is "Y".
                putawaydetailmodel = PutawayList.First(n => n.RDL_LINE_ID == rdhmodel.RDL_LINE_ID);
                if (putawaydetailmodel.PT_STATUS_SC != PutawayStatus.New)//新增状态不允许验证， 不存在关联上架任务
                {
                    PTDetails = PutawayTaskList.Where(n => n.PUTAWAY_ID == putawaydetailmodel.PUTAWAY_ID && n.LINE_ID == putawaydetailmodel.LINE_ID).ToList();
                }
            }
            #endregion

            #region 通过生成拷贝库存读取取消后的可用库存
            if (rdhmodel.IS_GENERATE_QC == "Y")
            {
                if (qcdetailmodel == null && !string.IsNullOrEmpty(rdhmodel.QC_LOT))
                {
                    // When no QC row was passed in, the text of the record GUID before its first
                    // '-' is matched against RECEIVED_ID; for example "A1-2" is searched as "A1".
                    var orgGuid = rdhmodel.GUID.Split('-')[0];
                    qcdetailmodel = _commonService.Get<SCM.WMS7.Model.Models.qc_detail>(n => n.RECEIPT_ID == rdhmodel.RECEIPT_ID && n.RECEIVED_ID == orgGuid);
                }

                if (qcdetailmodel != null)
                {
                    // A QC row past New can be cancelled only when the owner's switch is on and
                    // the receipt-level check allows it. In that case the QC rows are kept;
                    // otherwise one of two messages is raised.
                    if (qcdetailmodel.QC_STATUS_SC != QcStatus.New)
                    {
                        var _query = unity.Resolve<IQCConditionQuery>();
                        if (_query.IsQcResultProcessingAllowCancelReceivingSwithOn(rdhmodel.OWNER_ID))
                        {
                            if (!_query.IsCanCancelReceivingAfterQcCompleted(rdhmodel.RECEIPT_ID))
                            {
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InboundReceivingFunction_Check3"));
                            }
                        }
                        else
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000007"));
                        }
                    }
                    else
                    {
                        // A New QC row is removed by its key, and then every QC row sharing its
                        // RECEIVED_ID is removed too. These deletes happen before the stock check
                        // below, which can still throw.
                        _commonService.Delete<SCM.WMS7.Model.Models.qc_detail>(new object[] { qcdetailmodel.QC_ID, qcdetailmodel.LINE_ID });
                        _commonService.Delete<SCM.WMS7.Model.Models.qc_detail>(n => n.RECEIVED_ID == qcdetailmodel.RECEIVED_ID);
                    }
                }

            }

            var lpn = rdhmodel.LPN_ID;
            // Locations flagged IS_LOSE_ID keep stock under LPN "N/A", so the lookup uses that
            // instead of the received LPN.
            if (locModel != null && locModel.IS_LOSE_ID == "Y")
            {
                lpn = "N/A";
            }

            // The stock row key is lot, location, LPN and case, and the QC lot is used in place of
            // the normal lot when it is not null.
            var tempInvLotLocLpnModel = _commonService.GetByID<SCM.WMS7.Model.Models.inv_lot_loc_lpn_case>(new object[] { rdhmodel.QC_LOT ?? rdhmodel.LOT, rdhmodel.LOC, lpn, rdhmodel.CASE_ID });

            if (tempInvLotLocLpnModel != null)
            {
                // Free quantity is on-hand minus allocated, hold, picked, put-away (null counts as
                // 0) and take-up; for example 10 − 2 − 0 − 1 − 3 − 0 = 4.
                lavalableQtyAfterCancel = tempInvLotLocLpnModel.INV_QTY - tempInvLotLocLpnModel.ALLOCATED_QTY - tempInvLotLocLpnModel.HOLD_QTY
                    - tempInvLotLocLpnModel.PICKED_QTY - tempInvLotLocLpnModel.PUTAWAY_QTY.GetValueOrDefault() - tempInvLotLocLpnModel.TAKEUP_QTY;
            }
            #region 复制的库存 需要获取更新到目标的库存
            if (PTDetails != null && PTDetails.Count > 0)
            {
                // Stock already moved by put-away tasks counts toward the free total, grouped by
                // target lot, LPN and case.
                var groupDic = PTDetails.GroupBy(n => new { n.TO_LOT, n.TO_LPN_ID, n.TO_CASE_ID });
                foreach (var item in groupDic)
                {
                    var realocs = item.Select(n => n.TO_LOC).ToArray();
                    // A group with more than one task is resolved by a query over all of its
                    // target locations, while a single task uses a direct key lookup. PUTAWAY_QTY
                    // is not subtracted for these target rows.
                    if (realocs.Length > 1)
                    {
                        var invs = _commonService.GetByQuery<SCM.WMS7.Model.Models.inv_lot_loc_lpn_case>(n => n.LOT == item.Key.TO_LOT && realocs.Contains(n.LOC) && n.LPN_ID == item.Key.TO_LPN_ID && n.CASE_ID == item.Key.TO_CASE_ID);
                        if (invs.Count > 0)
                        {
                            lavalableQtyAfterCancel += invs.Sum(n => n.INV_QTY - n.ALLOCATED_QTY - n.HOLD_QTY - n.PICKED_QTY - n.TAKEUP_QTY);
                        }
                    }
                    else
                    {
                        var loc = realocs[0];
                        var targetInvLotLocLpnModel = _commonService.GetByID<SCM.WMS7.Model.Models.inv_lot_loc_lpn_case>(new object[] { item.Key.TO_LOT, loc, item.Key.TO_LPN_ID, item.Key.TO_CASE_ID });
                        if (targetInvLotLocLpnModel != null)
                        {
                            lavalableQtyAfterCancel += targetInvLotLocLpnModel.INV_QTY - targetInvLotLocLpnModel.ALLOCATED_QTY - targetInvLotLocLpnModel.HOLD_QTY
                                - targetInvLotLocLpnModel.PICKED_QTY - targetInvLotLocLpnModel.TAKEUP_QTY;
                        }
                    }
                }
            }
            #endregion
            // The cancel is refused when nothing is free or free stock is below the received
            // quantity; for example source 4 plus target 3 gives 7, so cancelling 8 fails while
            // cancelling 7 passes.
            if (lavalableQtyAfterCancel == 0 || lavalableQtyAfterCancel < rdhmodel.RECEIVED_QTY)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000008"));
            }
            #endregion

            // The put-away detail exists only when IS_GENERATE_PT was "Y", and it is deleted at
            // the end of this block unless a check throws first.
            if (putawaydetailmodel != null)
            {
                #region 逻辑删除送货上架明细(暂不处理者应该物理删除：因为送货验证的时候送货明细不存在 RECEIPT_ID 展示，下次送货验证的时候这个行号可能会出现）
                //如果送货流程为2步， 送货收获未验证状态下在生成送货上架任务上，送货上架任务是由送货维度生成的，
                //比如送货单A，B商品，A商品要上架到仓库1，B商品要上架到仓库2（通过绑定上架策略的规则），如果A商品送货后，取消送货任务，但是B商品也要取消送货任务。因为送货上架任务是由订单维度生成的
                //如果送货仅有一个步骤，则送货上架任务是生成在送货收获明细上的
                bool ptNotNew = putawaydetailmodel.PT_STATUS_SC != PutawayStatus.New;
                // Tasks are cancelled automatically only when the detail is past New, the owner
                // setting value is "Y" and the receipt process has exactly two steps. PTDetails is
                // non-null here because it was filled whenever the detail is past New.
                if (ptNotNew
                    && settingModel != null
                    && "Y".Equals(settingModel.VALUE)
                    && receiptProcess.Count == 2) //说明下架已经生成了上架任务 并且是送货2步流程 
                {
                    // Closed tasks and Complete tasks are each refused with their own message
                    // before any task is cancelled.
                    if (PTDetails.Any(n => n.PT_STATUS_SC == PutawayStatus.Closed))//如果送货上架 已经过账了， 不允许在验证了
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000009"));
                    }

                    if (PTDetails.Any(n => n.PT_STATUS_SC == PutawayStatus.Complete))
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000010"));
                    }

                    // Clearing the flag lets the check below pass once the tasks are cancelled.
                    ptNotNew = false;

                    foreach (var ptdetail in PTDetails)
                    {
                        CancelPutawayLines(unity, _unitofWork, ptdetail, putawaydetailmodel);
                    }

                    if (PTDetails != null)
                    {
                        // Cancelled tasks go back to the caller through cancelTasks.
                        cancelTasks.AddRange(PTDetails);
                    }
                }
                #endregion
                // This still throws when tasks exist but automatic cancel did not apply, for
                // example with a one-step process or a setting value other than "Y".
                if (ptNotNew)//非新增状态，验证阶段会检查，送货任务存在， 不允许验证
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Inbound_000011"));
                }
                // The put-away detail is deleted by receipt and line, whether it was New or its
                // tasks were just cancelled.
                _commonService.Delete<SCM.WMS7.Model.Models.putaway_detail>(new object[] { putawaydetailmodel.RECEIPT_ID, putawaydetailmodel.LINE_ID });

            }


            #region 取消收货
            // The LPN line linked to the record is marked not received and its receiver and date
            // are cleared, and a missing line is skipped.
            if (!string.IsNullOrEmpty(rdhmodel.RDL_LINE_ID))
            {
                receipt_detail_lpn rdlModel = _commonService.GetByID<receipt_detail_lpn>(new object[] { rdhmodel.RECEIPT_ID, rdhmodel.RDL_LINE_ID });
                if(rdlModel != null)
                {
                    rdlModel.IS_RECEIVED = "N";
                    rdlModel.RECEIVED_BY = null;
                    rdlModel.RECEIVED_DATE = null;
                    _commonService.Update(rdlModel);
                }
                
            }
            #endregion

            #region 保持储位仓库到送货收获历史档
            // A mapped instance of the history row is kept for the inventory entries at the end,
            // because the row itself is deleted below.
            receipt_detail_history rdhmodelOld = CommonMethod.MapData(rdhmodel, new receipt_detail_history());
            #endregion

            if (serialhislist.Count > 0)
            {
                // serialNumberList is a deferred query over serialhislist, and it serves both the
                // inventory-serial delete and the receipt-serial lookup.
                var serialNumberList = serialhislist.Select(n => n.SERIAL_NO);
                //1.删除库存序列号档
                _commonService.BatchDelete<SCM.WMS7.Model.Models.inv_serial>(n => serialNumberList.Contains(n.SERIAL_NO)
                && n.SKU_ID == rdhmodel.SKU_ID && n.OWNER_ID == rdhmodel.OWNER_ID);
                // Receipt serial rows for this receipt and SKU whose numbers appear in the history
                // are set back to New.
                var updateserials = _commonService.GetByQuery<SCM.WMS7.Model.Models.receipt_serial_detail>(n => n.RECEIPT_ID == rdhmodel.RECEIPT_ID
                    && serialNumberList.Contains(n.SERIAL_NO) && n.SKU_ID == rdhmodel.SKU_ID);
                //2.送货序列号档更新为未登录
                foreach (var item in updateserials)
                {
                    item.SERIAL_STATUS = ReceiptSerialStatus.New;
                    _commonService.Update(item);
                }
                //3.删除送货历史序列号档
                _commonService.BatchDelete<SCM.WMS7.Model.Models.receipt_serial_detail_history>(n => n.RDH_GUID.Equals(rdhmodel.GUID));
            }

            #region 插入送货历史取消记录
            // The cancel history copies the record, keeps the old sync flag in IS_HISTORY_SYNC_FLG
            // and sets IS_EDI_SYNC_FLG to "N".
            receipt_detail_cancel_history rdhcancelmodel = new receipt_detail_cancel_history();
            WmsAutoMapper.Mapper.Map(rdhmodel, rdhcancelmodel);
            rdhcancelmodel.IS_HISTORY_SYNC_FLG = rdhmodel.IS_EDI_SYNC_FLG;//保留历史SYNC_FLG数据
            rdhcancelmodel.IS_EDI_SYNC_FLG = "N";
            // AutoFillModelData runs after mapping, so the mapper cannot overwrite the fields it
            // fills.
            this.AutoFillModelData(rdhcancelmodel);
            _commonService.Insert(rdhcancelmodel);
            #endregion

            #region 删除送货历史收货档
            // The history row is deleted by GUID after the cancel copy is inserted, and the pallet
            // row with the same GUID is removed next if present.
            _commonService.Delete<SCM.WMS7.Model.Models.receipt_detail_history>(new object[] { rdhmodel.GUID });
            #endregion

            #region 删除received_pallets_detail档
            var palleDetailModel = _receiptpallets.Get(n => n.GUID == rdhmodel.GUID);
            if (palleDetailModel != null)
            {
                _receiptpallets.Delete(palleDetailModel);
            }
            #endregion
            #region 更新送货单明细的已收货数量
            //更新送货单明细数量
            UpdateReceiptDetailQtyStatus(unity, detailmodel, rdhmodel, "Cancel", null, null, 0m, wh);
            // After the Cancel quantity update of the receipt line, a received quantity of zero or
            // null also clears the receipt date, and then CheckQty is run on the line.
            if (detailmodel.RECEIVED_QTY.GetValueOrDefault() == 0m)
            {
                detailmodel.RECEIPT_DATE = null;
            }
            CommonMethod.CheckQty(detailmodel);
            #endregion

            #region LMS中环节取消收获加入库存流水

            // Both inventory entries use the saved mapped copy, and the stock change passes the
            // received quantity negated; for example 8 received gives −8.
            _invrecord.InsertReceiptInvTrans(unity, _unitofWork, detailmodel, rdhmodelOld, "ReceiptSub", 0m);
            _invrecord.ExecuteSpInventory(_unitofWork, rdhmodelOld, "receipt_detail_history", "N", InvOperationType.ReceiptReceiving, -1 * CommonMethod.GetDecValue(rdhmodel.RECEIVED_QTY));
            #endregion

            //更新送货单批次档
            if (detailmodellot != null)
            {
                // Only the passed lot object is flagged here, because this method does not save it
                // itself.
                detailmodellot.IS_CHECK_MUSTLOT = "Y";
            }

        }

    }
}
