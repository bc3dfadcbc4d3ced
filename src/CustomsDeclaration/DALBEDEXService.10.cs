/*
 * Puts away the stock of one receipt line and LPN into a scanned location, and adds helpers that
 * check for and batch-save LPN detail records. CarPutawayByLpn checks the location, its pallet
 * limit, the receipt, its line and the putaway details before it opens a database transaction.
 * Inside the transaction it sets up PutawayProcessor, puts away and confirms each putaway detail,
 * and may then allocate the stock to the shipping order named in R_UDF10, hold it automatically
 * and update the LPN. Any failure resets the unit of work, rolls back and rethrows.
 */
using AutoMapper;
using FluentFTP.Helpers;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.ExceptionHandle;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ViewModels;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Enums;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.List;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Ref;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Repository;
using SCM.WMS7.Service.Account;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.LPN;
using Shared.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// 单个上架，设置了货位上架时也需要验证，扫码枪需要
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineId"></param>
        /// <param name="lpnId"></param>
        /// <param name="putawayLoc"></param>
        public void CarPutawayByLpn(string receiptId, decimal? lineId, string lpnId, string putawayLoc,string lpnlocno)
        {
            //验证库位是否存在
            var loc = _repo.GetByID<location>(putawayLoc);
            // An unknown location code stops the call before any data is read or written.
            if (loc == null)
            {
                throw new BusinessException(C.R("货位不存在"));
            }
            // The pallet limit is checked only when an LPN is given and MAX_LPN_QTY is set above
            // zero.
            if (!string.IsNullOrEmpty(lpnId) && loc.MAX_LPN_QTY != null && loc.MAX_LPN_QTY > 0)
            {
                //检查上架托盘是否超过设定的最大限制个数
                var lpnNum = _repo.GetByQuery<vinventory>(a => a.LPN_ID != lpnId && a.LPN_ID != DataNull.TheNull && a.LOC == putawayLoc && a.INV_QTY > 0).Select(d => d.LPN_ID).Distinct().Count();
                // Only other pallets count, so putting away an LPN already in the location never
                // counts against itself. With MAX_LPN_QTY 3 and two other LPNs holding stock the
                // call goes on; with three it throws.
                if (lpnNum >= loc.MAX_LPN_QTY)
                {
                    throw new BusinessException(C.R($"超过货位{putawayLoc}设置的托盘限制个数"));
                }
            }

            LogEx.LogInfo(C.R("工单托盘开始上架1查询入库单信息"));
            //1、查询入库单信息
            var receiptOrder = _repo.Get<v_receipt_list>(p => p.RECEIPT_ID == receiptId);
            CheckReceiptExists(receiptOrder, receiptId);
            LogEx.LogInfo(C.R("工单托盘开始上架2查询入库单明细"));
            //2、查询入库单明细
            var receiptDetailModel = _repo.Get<v_receipt_detail_list>(p => p.RECEIPT_ID == receiptId && p.LINE_ID == lineId);
            CheckReceiptDetailExists(receiptDetailModel);

            var PutawayProc = _unity.Resolve<PutawayProcessor>();
            LogEx.LogInfo(C.R("工单托盘开始上架3查询入库单上架信息"));
            //查询上架信息
            var putawayDetailList = _repo.GetByQuery<putaway_detail>(p => p.RECEIPT_ID == receiptId && p.RECEIPT_LINE_ID == lineId && p.LPN_ID == lpnId);
            // This guarantees the putaway loop runs at least once, so the task detail read after
            // the loop comes from this call.
            CheckPutawayDetailExist(putawayDetailList);

            // The putaway, the allocation, the hold and the LPN update share this transaction and
            // are committed or rolled back together.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                LogEx.LogInfo(C.R("工单托盘开始上架4生成上架任务 "));
                //根据入库单生成上架任务
                PutawayProc.SetProcessData(receiptDetailModel.RECEIPT_ID);
                // SetProcessData and SetOptions are called before ManualPutaway. ReloadAllDetails
                // reloads every receipt line that is not flagged deleted, mapped to
                // receipt_detail.
                PutawayProc.SetOptions(new ReceiptOptions
                {
                    TrackDetail = true,
                    ReloadAllDetails = p => _repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_ID == p.RECEIPT_ID && !d.DELETE_FLAG)
                        .Map<v_receipt_detail_list, receipt_detail>().ToList()
                });

                foreach (var item in putawayDetailList)
                {
                    LogEx.LogInfo(C.R("工单托盘开始上架5上架开始"));
                    // Each detail's whole RECEIVED_QTY goes to the scanned location.
                    PutawayProc.ManualPutaway(item.LINE_ID, putawayLoc, item.RECEIVED_QTY, null, "");
                    LogEx.LogInfo(C.R("工单托盘开始上架6确认上架"));
                    // Each putaway is confirmed right away, using the task detail that the
                    // ManualPutaway call just before it left on the processor.
                    PutawayProc.PutawayConfirm(new List<putaway_task_detail> { PutawayProc.InsertPutawayTaskDetail });
                }
                // After the loop this holds the task detail of the last putaway detail processed.
                // Its LPN, case, lot and key lot are used for the allocation and the hold below.
                var task = PutawayProc.InsertPutawayTaskDetail;

                //是否为订单的自动分配入库,如果为自动分配入库则生成捡取任务
                if (!string.IsNullOrEmpty(receiptOrder.R_UDF10))
                {
                    LogEx.LogInfo(C.R("工单托盘开始上架7如果满足订单 分配给订单"));
                    // A non-empty R_UDF10 is used as the ID of the shipping order that this
                    // receipt is meant to fill.
                    var shippingOrder = _repo.Get<v_shipping_list>(p => p.SHIPPING_ORDER_ID == receiptOrder.R_UDF10);
                    var shippingOrderDetail = _repo.Get<v_shipping_detail_list>(p => p.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID
                    && p.OWNER_ID == receiptDetailModel.OWNER_ID && p.SKU_ID == receiptDetailModel.SKU_ID);

                    // The allocation runs only when IsFillOrder accepts the receipt line against
                    // the shipping order line with the same owner and SKU.
                    if (IsFillOrder(receiptOrder, receiptDetailModel, shippingOrder, shippingOrderDetail))
                    {
                        // The allocation processor gets the shipping order ID and line before
                        // ManualExceute runs.
                        _allocationProc.SetProcessData(shippingOrderDetail.SHIPPING_ORDER_ID, shippingOrderDetail.LINE_ID, true, true);
                        var shippingPickDetail = new ShippingPickDetailQueryDTO
                        {
                            WH_ID = shippingOrderDetail.WH_ID,
                            SHIPPING_ORDER_ID = shippingOrderDetail.SHIPPING_ORDER_ID,
                            ORDER_LINE_ID = shippingOrderDetail.LINE_ID,
                            ORDER_STATUS_SC = OrderStatus.New.ToString(),
                            OWNER_ID = shippingOrderDetail.OWNER_ID,
                            SKU_ID = shippingOrderDetail.SKU_ID,
                            SKU_NAME = shippingOrderDetail.SKU_NAME,
                            PACK_ID = shippingOrderDetail.PACK_ID,
                            PACK_QTY = shippingOrderDetail.PACK_QTY ?? 0,
                            UOM_ID = shippingOrderDetail.UOM_ID,
                            EA_UOM_ID = shippingOrderDetail.EA_UOM_ID,
                            ALLOCATED_QTY = putawayDetailList.Sum(p => p.PUTAWAY_QTY) ?? 0,
                            LOC = putawayLoc,
                            LPN_ID = task.LPN_ID,
                            CASE_ID = task.CASE_ID,
                            RECEIPT_ID = receiptDetailModel.RECEIPT_ID,
                            RECEIPT_LINE_ID = receiptDetailModel.LINE_ID,
                            LOT = task.LOT,
                            KEY_LOT = task.KEY_LOT,
                        };
                        // The allocated quantity is the sum of PUTAWAY_QTY over all putaway
                        // details loaded for this LPN. The pick is pinned to the putaway location
                        // and to the last task's LPN, case and lot.
                        _allocationProc.ManualExceute(new List<ShippingPickDetailQueryDTO> { shippingPickDetail });
                        // This saves the allocation changes while the outer transaction is still
                        // open, so a later failure still rolls them back.
                        _unitofWork.Commit(true);
                    }

                }
                // LOT_ATTR04 of the receipt line decides whether the new stock is put on hold.
                if (IsAutoHold(receiptDetailModel.LOT_ATTR04))
                {
                    LogEx.LogInfo(C.R("工单托盘开始上架8是否自动冻结"));
                    var InvProc = _unity.Resolve<InvFunction>();
                    // Only rows that have no hold yet and have available stock are picked, so
                    // stock already on hold is not held again.
                    List<vinventory> vinventories = _repo.GetByQuery<vinventory>
                        (a => a.LOC == putawayLoc && a.LPN_ID == task.LPN_ID && a.CASE_ID == task.CASE_ID && a.LOT == task.LOT && a.HOLD_QTY == 0 && a.AVAILABLE_QTY > 0);
                    var invEdits = WmsAutoMapper.Mapper.Map<List<vinventory>, List<InvHoldEditDTO>>(vinventories);
                    // All holds made in one call share this identity, for example 20240101093000
                    // for a call made at 09:30:00 on that day.
                    var Identity = DateTime.Now.ToString("yyyyMMddHHmmss");
                    invEdits.ForEach(a =>
                    {
                        // The first inventory row with the same lot, location, LPN and case
                        // supplies the quantity, so its whole available quantity is held.
                        var qty = vinventories.First(b => b.LOT == a.LOT && b.LOC == a.LOC && b.LPN_ID == a.LPN_ID && b.CASE_ID == a.CASE_ID);
                        a.HOLD_QTY = qty.AVAILABLE_QTY;
                        a.HOLD_IDENTITY = Identity;
                    });
                    LogEx.LogInfo(C.R($"工单托盘开始上架9开始冻结data:{JsonConvert.SerializeObject(invEdits)}"));
                    foreach (var item in invEdits)
                    {
                        // Each hold is made for the logged-in user, in the same transaction.
                        InvProc.ExecuteInvHold(_unity, _unitofWork, item, LoginUser.UserID);
                    }
                }

                // The LPN is updated only when a value for lpnlocno is given.
                if (!string.IsNullOrEmpty(lpnlocno))
                {
                    UpdateLpn(lpnId, lpnlocno);
                }
                
                tran.Commit();
                LogEx.LogInfo(C.R("工单托盘开始上架10上架完成"));
            }
            catch (Exception ex)
            {
                // Reset comes before Rollback so that pending entity changes are dropped as well.
                // A failure here is only logged, so the original exception still reaches the
                // caller.
                try
                {
                    UnitOfWorkExtension.Reset(_unitofWork);
                    tran.Rollback();
                }
                catch (Exception subEx)
                {
                    LogEx.LogInfo(C.R($"入库单[{receiptId}]行号[{lineId}]LPN[{lpnId}]上架提交异常:[{JsonConvert.SerializeObject(subEx)}]"));
                }
                throw ex;
            }
            finally
            {
                // The transaction is disposed on success and on failure.
                if (tran != null)
                {
                    tran.Dispose();
                    LogEx.LogInfo(C.R("工单托盘11上架结束开始返回"));
                }
            }
        }

        private void CheckPutawayDetailExist(List<putaway_detail> putawayDetailList)
        {
            // A null or empty list is treated the same way, as no matching putaway details.
            if (putawayDetailList == null || !putawayDetailList.Any())
                throw new BusinessException(C.R("未查询到符合条件的上架明细,请检查!"));
        }
        public void CheckLpnDetail(string LpnID, string CaseID)
        {
            //查询出入库子明细单是否存在
            lpn_detail lpnDetailModel = _repo.Get<lpn_detail>(l => LpnID == l.LPN_ID && l.CASE_ID == CaseID);
            // An existing row with the same LPN and case ID counts as a duplicate.
            if (lpnDetailModel != null)
            {
                // This throws a plain Exception rather than a BusinessException.
                throw new Exception($"LPN_ID:{LpnID},CASE_ID:{CaseID},{C.R("CustomsDeclaration_000248")} ");
            }
        }
        public bool SaveLpnDetail(List<lpn_detail> detailEditDTOs)
        {
            try
            {
                // AutoFillModelData runs on each record before the batch insert.
                detailEditDTOs.ForEach(d =>
                {
                    AutoFillModelData(d);
                });

                // All records are inserted in one batch and committed together.
                _repo.BatchInsert(detailEditDTOs.ToArray());
                _unitofWork.Commit(true);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into a false result, so the caller sees no
                // exception.
                LogEx.LogInfo(C.R("保存LPnDetail出错" + ex.Message + ex.InnerException?.ToString()));
                return false;
            }
        }
    }
}
