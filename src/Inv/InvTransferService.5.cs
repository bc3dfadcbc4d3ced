/*
 * Manually allocates one inventory transfer line from a caller-chosen list of stock picks. Header
 * and line checks run first and throw on failure. Each pick's quantity is checked against
 * available inventory, and the picks together must fit the line's remaining quantity. Inside one
 * database transaction, each pick becomes a new pick-detail row: its target location is validated,
 * it is inserted, and an inventory stored procedure runs for it. The line, the header status and
 * the reviewer fields are then saved; any failure inside the transaction rolls back and returns an
 * IS_OK "N" result instead of throwing.
 */
using Autofac;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Nest;
using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.IRepository.EF;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS.IService;
using SCM.Contract.WebWork;
using SCM.RoleManage.DTO;
using SCM.TMS.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api.TMSDTO;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WMS7ServiceResult;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseImpl;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Job;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.TMS.Service;
using SCM.WMS7.Service.TMS.Service.ServiceFactory;
using SCM.WMS7.Service.WaveManagement;
using SCM.WMS7.Service.WaveManagement.Common;
using SCM.WMS7.Service.WSRequest;
using SCM.WMS7.Service.WSRequest.Service.CommonRequest;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Text;
using Quantum.Framework.Redis;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.ParamConfig;
using SCM.WMS7.Ext.RequestPrint;
using SCM.WMS7.Model.Ext;
using SCM.WMS7.Service.IESLog;
using SCM.WMS7.Service.ParamConfig;
using Match = System.Text.RegularExpressions.Match;
using Quantum.Applications.Core;
using SCM.WMS7.DTO.Api.EMPSDTO;
using static Quantum.FrameWorkCore.WebUI.C;


namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>
        /// 手工分配
        /// </summary>
        /// <param name="pickList"></param>
        /// <param name="transferid"></param>
        /// <param name="lineid"></param>
        public List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string transferid, string lineid)
        {
            // Holds exactly one entry on every path that returns: IS_OK "Y" after commit or "N"
            // with the exception message.
            var result = new List<SyncResult>();

            var invTransRecord = _unity.Resolve<InvTransRecord>();
            var invCommonMethod = _unity.Resolve<InvCommonMethod>();
            var invFunction = _unity.Resolve<InvFunction>();
            var outboundCommonMethod = _unity.Resolve<OutboundCommonMethod>();//出库公共

            var inv_transfer = _unity.Resolve<CrudRepository<inv_transfer>>();
            var inv_transfer_detail = _unity.Resolve<CrudRepository<inv_transfer_detail>>();
            var inv_transfer_pick_detail = _unity.Resolve<CrudRepository<inv_transfer_pick_detail>>();//转移捡货明细
            var locationSrv = _unity.Resolve<ILocationService>();
            WHConfigQueryDTO configInfo = _unity.Resolve<WHConfigQueryDTO>();

            // These checks run before the try block, so their BusinessExceptions reach the caller
            // instead of being turned into an "N" result.
            var targetStatus = InvTransferStatus.Allocated;
            this.CheckExist();
            // The same status set gates both the header here and the chosen line's status below.
            var canAllocateStatus = BuildCanAllocateStatus();
            this.CheckOrderStatus(canAllocateStatus.ToArray());
            this.CheckFlow(targetStatus);
            this.CheckTransferDetail();
            this.CheckWavePickTaskDoing();

            //检查原始库存，转移的数量要于该捡货明细数量相等
            foreach (var item in pickList)
            {
                // Each pick is checked separately against its own lot, location, LPN and case, so
                // two picks on the same stock are each compared with the full available quantity.
                outboundCommonMethod.CheckQtyOverInvAvailableQty(_unity, item.ALLOCATED_QTY.GetValueOrDefault(), item.LOT, item.LOC, item.LPN_ID, item.CASE_ID, R("ALLOCATED_QTY"));
            }

            // LINE_ID is compared as a string here, while the transaction block parses lineid to
            // decimal for its own lookup.
            var transferDetail = Details.FirstOrDefault(s => s.TRANSFER_ID == transferid && s.LINE_ID.ToString() == lineid);
            if (!canAllocateStatus.Contains(transferDetail.TRANSFER_STATUS_SC))
            {
                //订单明细状态为新建或已手分配时，才能操作手工分配
                throw new BusinessException(R("Inv_000212"));
            }

            //库存转移明细数量减去已分配、已完成数量
            var orderQty = CommonMethod.GetDecReduce(transferDetail.TRANSFER_QTY, transferDetail.TRANSFER_ALLOCATED_QTY, transferDetail.TRANSFER_CONFIRM_QTY);
            // Sum skips null ALLOCATED_QTY values. For example, if the line's remaining quantity
            // works out to 5 and the picks sum to 6, the call fails with both numbers in the
            // message.
            var availableQty = pickList.Sum(p => p.ALLOCATED_QTY);
            if (orderQty < availableQty)
            {
                throw new BusinessException(string.Format(R("Inv_000213"), orderQty, availableQty));
            }

            // Existing pick rows still in New status are loaded once, before the loop. They are
            // passed to location validation as the quantities already headed for target locations.
            // Rows inserted later in this call are added to this list as they are inserted.
            var pickDetails = inv_transfer_pick_detail.GetByQuery(x => x.TRANSFER_ID == transferid && x.TRANSFER_STATUS_SC == InvMoveStatus.New)
                .Select(s => new LocStrategyData()
                {
                    Qty = s.TRANSFER_QTY,
                    LpnId = s.TO_LPN_ID,
                    CaseId = s.TO_CASE_ID,
                    SkuId = s.SKU_ID,
                    OwnerId = s.OWNER_ID,
                    Loc = s.TO_LOC,
                    KeyLot = s.KEY_LOT,
                    OrderId = s.TRANSFER_ID
                }).ToList();// 查出转移捡货明细
            // All inserts, updates and stored-procedure calls below share this transaction, so a
            // failure on any pick undoes the picks already processed.
            using var ctx = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                //库存转移明细
                var dto = new
                {
                    transferid = transferid,
                    lineid = lineid
                };

                // A non-numeric lineid throws here, inside the try, and is reported as an "N"
                // result.
                decimal lineidNew = decimal.Parse(dto.lineid);
                var sos = _repo.GetByQuery<inv_transfer_detail>(s => s.TRANSFER_ID == dto.transferid && s.LINE_ID == lineidNew);
                // 库存转移信息验证
                if (sos.Count > 0)
                {
                    var skuArray = sos.Select(n => n.SKU_ID).Distinct().ToArray();
                    // The SKU's own owner, when set and different, replaces the order owner for
                    // every cache lookup that follows.
                    var orderOwnerId = sos.First().OWNER_ID;
                    var skuOwnerId = sos.First().SKU_OWNER_ID;
                    if (!string.IsNullOrWhiteSpace(skuOwnerId) && skuOwnerId != orderOwnerId)
                    {
                        orderOwnerId = skuOwnerId;
                    }
                    // SKUs are loaded into the cache before their lot template IDs are read, and
                    // the templates are loaded before GetLotTemplateDetails is called.
                    _unity.Resolve<CacheOwnerInfo>().AddSkus(orderOwnerId, skuArray);

                    var allSkus = _unity.Resolve<CacheOwnerInfo>().GetSkus(orderOwnerId).Select(n => n.LOT_TEMPLATE_ID).Distinct().ToArray();
                    _unity.Resolve<CacheOwnerInfo>().AddLotTemplateDetails(allSkus);
                    var skuInfo = _unity.Resolve<CacheOwnerInfo>().GetSku(orderOwnerId, sos.First().SKU_ID);

                    // Only the first matching line row is checked, comparing its FROM_ and TO_ lot
                    // fields under the SKU's lot template; an empty formatted result rejects the
                    // line.
                    if (string.IsNullOrEmpty(_unity.Resolve<LotDiffProcessor>().SetPrefix("FROM_", "TO_", "PACK_ID", "SKU_ID").SetLotTemplate(_unity.Resolve<CacheOwnerInfo>().GetLotTemplateDetails(skuInfo.LOT_TEMPLATE_ID)).Format(sos.First())))
                    {
                        throw new BusinessException(
                            SCM.WMS7.Service.StringExtensions.FormatStr(R("InvTransferService_00003"), dto.lineid
                        ));
                    }

                }

                foreach (var data in pickList)
                {

                    // A blank target case or LPN defaults to the source one, so the stock keeps
                    // its container unless the caller names a new one.
                    if (string.IsNullOrEmpty(data.TO_CASE_ID))
                    {
                        data.TO_CASE_ID = data.CASE_ID;
                    }
                    if (string.IsNullOrEmpty(data.TO_LPN_ID))
                    {
                        data.TO_LPN_ID = data.LPN_ID;
                    }

                    //更新分配数量
                    transferDetail.TRANSFER_ALLOCATED_QTY = CommonMethod.GetDecPlus(transferDetail.TRANSFER_ALLOCATED_QTY, data.ALLOCATED_QTY);
                    transferDetail.TRANSFER_STATUS_SC = invCommonMethod.GetInvTransferDetailStatus(dto.transferid, dto.lineid, _unity, transferDetail);

                    // 验证库存转移的分配库存信息  
                    var pickDetail = CommonMethod.MapData<inv_transfer_detail, inv_transfer_pick_detail>(transferDetail, new inv_transfer_pick_detail());//pick中存入header信息 
                    pickDetail.GUID = Guid.NewGuid().ToString("N");
                    // The transfer ID comes from the loaded header, not from the transferid
                    // argument.
                    pickDetail.TRANSFER_ID = _order.TRANSFER_ID;
                    // New is the status the pre-loop query filters on, so rows inserted here count
                    // as pending in later allocations.
                    pickDetail.TRANSFER_STATUS_SC = InvTransferStatus.New;//重要字段
                    pickDetail.TRANSFER_QTY = data.ALLOCATED_QTY;
                    pickDetail.LOT = data.LOT;
                    pickDetail.KEY_LOT = data.KEY_LOT;
                    pickDetail.LOC = data.LOC;
                    pickDetail.LPN_ID = data.LPN_ID;
                    pickDetail.CASE_ID = data.CASE_ID;
                    pickDetail.TO_LOT = "";
                    pickDetail.TO_KEY_LOT = "";
                    // With no target location on the line, the pick moves to its own source
                    // location.
                    pickDetail.TO_LOC = CommonMethod.CheckIsNull(transferDetail.TO_LOC) ? data.LOC : transferDetail.TO_LOC;
                    pickDetail.TO_LPN_ID = data.TO_LPN_ID;
                    pickDetail.TO_CASE_ID = data.TO_CASE_ID;
                    CommonMethod.ConvertNULL(pickDetail, true);

                    CommonMethod.AutoFillModelData(pickDetail, _unity);

                    var locType = LocStrategyOperationType.InvMoveAllocate;
                    // The check sees the current pick plus pickDetails, which holds the pending
                    // rows loaded before the loop and every row already inserted by this call. The
                    // current pick is not yet in that list, so it is counted once.
                    locationSrv.LocValidateCheck(pickDetail.TO_LOC, locType, LocStrategyBusinessType.InvTransfer,
                        new LocStrategyData()
                        {
                            Qty = pickDetail.TRANSFER_QTY,
                            LpnId = pickDetail.TO_LPN_ID,
                            CaseId = pickDetail.TO_CASE_ID,
                            SkuId = pickDetail.SKU_ID,
                            OwnerId = pickDetail.OWNER_ID,
                            Loc = pickDetail.TO_LOC,
                            KeyLot = pickDetail.KEY_LOT,
                            OrderId = pickDetail.TRANSFER_ID
                        }, pickDetails);
                    inv_transfer_pick_detail.Insert(pickDetail);
                    // Added only after a successful insert, so the next pick's location check
                    // includes this one; the stored procedure below then adjusts inventory for
                    // this pick's quantity.
                    pickDetails.Add(new LocStrategyData()
                    {
                        Qty = pickDetail.TRANSFER_QTY,
                        LpnId = pickDetail.TO_LPN_ID,
                        CaseId = pickDetail.TO_CASE_ID,
                        SkuId = pickDetail.SKU_ID,
                        OwnerId = pickDetail.OWNER_ID,
                        Loc = pickDetail.TO_LOC,
                        KeyLot = pickDetail.KEY_LOT,
                        OrderId = pickDetail.TRANSFER_ID
                    });

                    //修改库存
                    invTransRecord.ExecuteSpInventory(_unitofWork, pickDetail, RefTable.TRANSFER_PICK_DETAIL,
                       OprSeqFlag.N,
                       InvOperationType.TransferAllocate,
                       Convert.ToDecimal(data.ALLOCATED_QTY));
                    // One log entry is written per pick, so three picks produce three allocation
                    // entries for the same transfer.
                    _operationLogProcessor.Log(new OperationInfo() { BussnessId = _order.TRANSFER_ID, OperationModule = OperationModule.TRANSFER, Operation = Operation.Allocation });
                }
                // The line is written once after the loop, carrying the summed allocated quantity
                // and the last computed status.
                inv_transfer_detail.Update(transferDetail);
                // 库存转移单头处理
                this.UpdateOrderStatus(targetStatus);
                _order.REVIEWED_BY = loginUser.UserID;
                _order.REVIEWED_DATE = DateTime.Now;
                inv_transfer.Update(_order);
                // The unit of work is flushed before the database transaction commits, so its
                // changes are part of the same commit.
                _unitofWork.Commit(true);
                ctx.Commit();
                result.Add(new SyncResult() { IS_OK = "Y" });
            }
            catch (Exception ex)
            {
                // Rolling back alone would leave the failed changes tracked in the unit of work;
                // Reset clears them before the error is returned as text.
                ctx.Rollback();
                _unitofWork.Reset();
                result.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
            }
            return result;
        }

    }
}
