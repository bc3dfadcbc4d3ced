/*
 * Handles RF inventory moves for this service: kit (BOM) moves that build and allocate an
 * inventory transfer, plain SKU moves passed to the inventory info service, and confirmation of
 * allocated transfers into confirmed move orders, plus a shipped flag for B2C pick lines. The
 * methods share instance fields rather than parameters: _invMovePickDetailParam, _bomId and
 * _invList feed BomMove, while _transactionId, _invtransferModel, _pickQuery and _moveDetails
 * carry one transfer through confirmation. Each write path opens a database transaction, commits
 * the unit of work and then the transaction, and on failure rolls back and rethrows.
 */
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Nest;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Comm;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.Mobile.Dto;
using SCM.WMS7.Service.ReportSqlService;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Tms;
using SCM.WMS7.Service.Wms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Dapper;
using SCM.WMS7.Service.BcpDoExcuteService.ReverseManual;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        ///  SKU  Bom移库
        /// </summary>
        /// <returns></returns>
        private string BomMove()
        {
            var time = DateTime.Now;
            SetInv();
            LogEx.LogInfo($"BomMove-RFTransfer,SetInv:耗时:{(DateTime.Now - time).TotalMilliseconds}ms");
            CheckInv();
            // Kit lines are keyed by owner plus kit id, so owner "A1" and kit "K01" look up BOM_ID
            // "A1_K01".
            var bomDetailList = _repo.GetByQuery<bom_detail>(n => n.BOM_ID == _invMovePickDetailParam.OWNER_ID + "_" + _bomId);
            if (!bomDetailList.Any())
                throw new BusinessException("套装明细不存在");
            var skuIds = bomDetailList.Select(n => n.COMPONENT_SKU_ID).Distinct().ToList();
            // Inventory is narrowed to component SKUs only, so non-component rows never enter the
            // per-lot kit count.
            _invList = _invList.Where(n => skuIds.Contains(n.SKU_ID)).ToList();
            CheckSuitMoveQty(bomDetailList);
            var builds = new InvTransferEditDTO
            {
                SKU_OWNER_ID = _invMovePickDetailParam.OWNER_ID,
                OWNER_ID = _invMovePickDetailParam.OWNER_ID,
                TRANSFER_MODE_SC = "STTransfer",
                TRANSFER_STATUS_SC = InvTransferStatus.New.ToString(),
                TRANSFER_REASON_SC = "Work",
                TRANSFER_TYPE_SC = "Normal",
                TR_UDF10 = InvTransferStatus.Confirmed.ToString(),
                TR_UDF9 = CommonMethod.CoventLoc2DbValue(_invMovePickDetailParam.TO_LOC, _unity),
                InvTransferDetails = new List<InvTransferDetailEditDTO>()
            };

            InvTransferDetailEditDTO transferDetailBuilds;
            var transferQty = _invMovePickDetailParam.MOVE_QTY;
            string lotAttr14 = string.Empty;
            // Each LOT_ATTR14 group is filled with as many whole kits as its stock allows before
            // the next group is tried.
            foreach (var lot in _invList.GroupBy(n => n.LOT_ATTR14))
            {
                // A fresh value is built per group, and every detail from that group gets it as
                // TO_LOT_ATTR14.
                lotAttr14 = BuildLotAttr14();
                // Rows with an empty LOT_ATTR14 are never used for a kit move.
                if (string.IsNullOrEmpty(lot.Key))
                    continue;
                // Starts at the kits still wanted and drops to the smallest whole number of kits
                // any component allows. Example: 5 wanted, component A needs 2 per kit with 7
                // available gives 3, component B needs 1 with 10 available, so 3 kits; a component
                // missing from the lot gives 0.
                var availableQty = transferQty;
                foreach (var bomDetail in bomDetailList)
                {
                    var invList = lot.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                    if (!invList.Any())
                    {
                        availableQty = 0;
                        break;
                    }
                    var qty = Math.Truncate(CommonMethod.GetDecDivide(invList.Sum(n => n.AVAILABLE_QTY), bomDetail.BOM_QTY));
                    availableQty = availableQty > qty ? qty : availableQty;
                }
                // Kits actually taken from this lot: the smaller of the outstanding kits and what
                // the lot supports.
                decimal conformQty = transferQty > availableQty ? availableQty : transferQty;
                foreach (var bomDetail in bomDetailList)
                {
                    var invList = lot.Where(n => n.SKU_ID == bomDetail.COMPONENT_SKU_ID).ToList();
                    // Units needed for this component, e.g. 3 kits × 2 per kit = 6.
                    decimal? remainQty = CommonMethod.GetDecMultiply(conformQty, bomDetail.BOM_QTY);
                    foreach (var item in invList)
                    {
                        var qty = remainQty;
                        decimal? qty1;
                        // Takes the smaller of the remaining need and this row's available stock;
                        // rows of 4 and 3 against a need of 6 give lines of 4 and 2.
                        qty = (qty > (qty1 = item.AVAILABLE_QTY) ? qty1 : qty);
                        transferDetailBuilds = new InvTransferDetailEditDTO();
                        // Copying the row as plain, FROM_ and TO_ fields makes the target match
                        // the source apart from TO_LOT_ATTR14; the target location is kept in the
                        // header's TR_UDF9.
                        transferDetailBuilds.Extend(item);
                        transferDetailBuilds.Extend(item, "FROM_");
                        transferDetailBuilds.Extend(item, "TO_");
                        transferDetailBuilds.TO_LOT_ATTR14 = lotAttr14;
                        transferDetailBuilds.TRANSFER_QTY = qty;
                        builds.InvTransferDetails.Add(transferDetailBuilds);
                        remainQty = CommonMethod.GetDecReduce(remainQty, qty);
                        if (remainQty == 0) break;
                    }
                }
                // Outstanding kits shrink by what this lot supplied; the loop ends once none
                // remain.
                transferQty = CommonMethod.GetDecReduce(transferQty, conformQty);
                if (transferQty == 0) break;
            }
            LogEx.LogInfo($"BomMove-RFTransfer,构建数据:耗时:{(DateTime.Now - time).TotalMilliseconds}ms");

            var invTransferService = _unity.Resolve<InvTransferService>();
            // SetData, AddDetails and ManualAllocateFromDetail run in this order in one
            // transaction, so a failure in allocation also undoes the header and detail inserts.
            using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    invTransferService.SetData(builds, true);
                    LogEx.LogInfo($"BomMove-SetData:耗时:{(DateTime.Now - time).TotalMilliseconds}ms");
                    invTransferService.AddDetails(builds.InvTransferDetails);
                    LogEx.LogInfo($"BomMove-AddDetails:耗时:{(DateTime.Now - time).TotalMilliseconds}ms");
                    invTransferService.ManualAllocateFromDetail();
                    LogEx.LogInfo($"BomMove-ManualAllocateFromDetail:耗时:{(DateTime.Now - time).TotalMilliseconds}ms");
                    _unitofWork.Commit(true);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    LogEx.LogError(e);
                    Rollback(_unitofWork, transaction);
                    throw e;
                }
            }
            // Returns the TRANSFER_ID of the header DTO that was given to SetData.
            return builds.TRANSFER_ID;
        }

        /// <summary>
        /// 已经提交成功后，完全确认，产生移库单
        /// </summary>
        /// <param name="transactionIds"></param>
        public List<SyncResult> CreatedInvMoveAndConfirmFromInvTransfer(List<string> transactionIds)
        {
            // Unless a caller set it already, confirmation also creates a move order with
            // Confirmed status.
            _createInvMoveOperation = _createInvMoveOperation ?? new CreateInvMoveOperation
            {
                IsCreateMoveOrder = true,
                MoveOrderStatus = InvMoveStatus.Confirmed
            };
            var result = new List<SyncResult>();
            // All requested transfers are fetched in one query, then matched per id.
            var dic = _repo.GetByIDs<inv_transfer>(n => n.TRANSFER_ID, transactionIds, false);
            var invTransferService = _unity.Resolve<InvTransferService>();

            // Each id is handled on its own: a failure is recorded as "N" with its message and the
            // loop moves to the next id.
            foreach (var id in transactionIds)
            {
                try
                {
                    _transactionId = id;
                    _invtransferModel = dic.FirstOrDefault(n => n.TRANSFER_ID == _transactionId);
                    CheckInvTransferExist();
                    // Only transfers in Allocated status can be confirmed.
                    if (_invtransferModel.TRANSFER_STATUS_SC != InvTransferStatus.Allocated)
                        throw new BusinessException("非分配状态不允许操作");
                    // TR_UDF9 holds the target location that BomMove stored on the header.
                    _toLoc = _invtransferModel.TR_UDF9;
                    _invTransferDetail = _repo.GetQueryableByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == _transactionId, false).ToList();
                    _transferPickDetails = _repo.GetByQuery<inv_transfer_pick_detail>(n => n.TRANSFER_ID == _transactionId, false);
                    _pickQuery = WmsAutoMapper.Mapper.Map<List<inv_transfer_pick_detail>, List<InvTransferPickDetailQueryDTO>>(_transferPickDetails);

                    // Move DTOs are built only when a move order is requested; otherwise
                    // _moveDetails is used as it stands.
                    if (_createInvMoveOperation.IsCreateMoveOrder)
                    {
                        BuildInvMoveEditDto();
                        BuildInvMoveDetailEditDto();
                    }
                    foreach (var item in _transferPickDetails)
                    {
                        // MOVED_UDF1 holds the pick line id as text, so each move detail takes the
                        // target lot of its pick line; a non-numeric value makes Convert.ToDecimal
                        // throw, which fails this id.
                        _moveDetails.Where(n => Convert.ToDecimal(n.MOVED_UDF1) == item.LINE_ID).ForEach(n =>
                        {
                            n.KEY_LOT = item.TO_KEY_LOT;
                            n.LOT = item.TO_LOT;
                        });
                    }

                    using (var transaction = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            invTransferService.SetData(_invtransferModel, 0);
                            var syncResults = invTransferService.ManualConfirm(_pickQuery);
                            // Any "N" from ManualConfirm aborts the transfer, with the distinct
                            // error messages joined by commas.
                            if (syncResults.Any(n => n.IS_OK == "N"))
                                throw new BusinessException(string.Join(",", syncResults.Where(n => n.IS_OK == "N").Select(n => n.ERROR_MSG).Distinct().ToList()));

                            // Lots are copied again from _pickQuery, the DTOs handed to
                            // ManualConfirm, so lot values set on them during confirmation reach
                            // the move details.
                            foreach (var item in _pickQuery)
                            {
                                _moveDetails.Where(n => Convert.ToDecimal(n.MOVED_UDF1) == item.LINE_ID).ForEach(n =>
                                {
                                    n.KEY_LOT = item.TO_KEY_LOT;
                                    n.LOT = item.TO_LOT;
                                });
                            }
                            ProcessInvMove();

                            // Clears the Confirmed marker and target location that BomMove wrote
                            // into the UDF fields.
                            _invtransferModel.TR_UDF10 = string.Empty;
                            _invtransferModel.TR_UDF9 = string.Empty;
                            _unitofWork.Commit(true);
                            transaction.Commit();
                            result.Add(new SyncResult { DATA_ID = _transactionId, IS_OK = "Y" });
                            // The OMS message is sent only after both commits succeed.
                            invTransferService.SendOMSMessage();
                            // Shared per-transfer state is reset so the next id starts clean.
                            ResetTransferConfirmAndCreateMove();
                        }
                        catch (Exception e)
                        {
                            LogEx.LogError(e);
                            Rollback(_unitofWork, transaction);
                            throw e;
                        }
                    }

                }
                catch (Exception e)
                {
                    // The error for this transfer is recorded under its id and the loop goes on to
                    // the next.
                    result.Add(new SyncResult { DATA_ID = _transactionId, IS_OK = "N", ERROR_MSG = e.Message });
                }
            }
            return result;
        }


        /// <summary>
        /// SKU移库
        /// </summary>
        /// <returns></returns>
        private string SkuMove()
        {
            var whConfig = new List<DTOQueryUserInfo>();
            // Validates the user ids and fills whConfig with their role data, which decides later
            // whether a performance record is written.
            if (!_baseInfoService.JudgeUserIDS(_userids, ref whConfig))
                throw new BusinessException(C.R("WebApiService_000008") + _userids.JsonSerializer());
            SetInv();
            // Inventory is handed over in ascending INV_QTY order.
            var invDtos = WmsAutoMapper.Mapper.Map<List<vinventory_std>, List<InvQueryDTO>>(_invList).OrderBy(q => q.INV_QTY).ToList();
            var roleInvConfig = _invInfoService.MoveForRF(invDtos, _whModel.WH_GID, _invMovePickDetailParam.MOVE_QTY, _invMovePickDetailParam.TO_LOC, _invMovePickDetailParam.TO_CASE_ID, _invMovePickDetailParam.TO_LPN_ID, _whModel);
            if (roleInvConfig.IS_OK == "N")
                throw new BusinessException(roleInvConfig.ERROR_MSG);
            //插入角色标识的user却数据有值
            if (roleInvConfig.IS_OK == "Y" && whConfig.Count > 0)
            {
                try
                {
                    // The SKU recorded is the one on the first inventory row in that order.
                    _baseInfoService.InsertUserPerformance(whConfig, roleInvConfig.DATA_ID, "", _invMovePickDetailParam.OWNER_ID, invDtos[0].SKU_ID, "20", "MV", "RF", _invMovePickDetailParam.MOVE_QTY, _unity);
                }
                catch (Exception e)
                {
                    // A failure to record performance is only logged, so the completed move is
                    // still returned.
                    LogEx.LogInfo(C.R("WebApiService_000143:") + e.Message);
                }
            }
            // Returns the move result's DATA_ID as text, or null when it has none.
            return roleInvConfig.DATA_ID?.ToString();
        }

        /// <summary>
        /// B2C集货满箱后，回写源方发货状态
        /// </summary>
        public void B2CPickShipping(string numberNo,string shippingid)
        {
            // Selects pick lines of this shipping order whose PICK_UDF3 equals the given number.
            List<shipping_pick_detail> Lsit= _repo.GetByQuery<shipping_pick_detail>(x=>x.SHIPPING_ORDER_ID== shippingid && x.PICK_UDF3==numberNo, true, false);
            // Nothing is written or committed when no lines match.
            if(Lsit!=null && Lsit.Count>0)
            {
                foreach (var item in Lsit)
                {
                    item.PICK_UDF4 = "已发货";
                    _repo.Update(item);
                }
                // One commit covers all updated lines.
                _unitofWork.Commit(true);
            }
        }

    }
}
