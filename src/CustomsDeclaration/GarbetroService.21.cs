using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq.Expressions;
using SCM.WMS7.DTO;
using System.Transactions;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI.Client;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Extension;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Context;
using Quantum.FrameWorkCore.WebApp;
using System.Data;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Dapper;
using FluentFTP;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inbound;
using System.Collections.Concurrent;
using Quantum.FrameWorkCore.Configration.DI;
using Quantum.FrameWorkCore.Context.Http;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class GarbetroService : BaseService, IGarbetroService, IAppService
    {
        List<DTO.Edit.InvMoveDetailEditDTO> BulkShortageBuildInvMoveDetailInfo(Model.Models.inv_move invMove, List<Model.Models.shipping_pick_detail> pickDetails,string orderid = null)
        {
            // The list is rebuilt on every call, so lines from an earlier call are never carried
            // over.
            _invMoveDetails = new List<DTO.Edit.InvMoveDetailEditDTO>();
            int idx = 1;
            string tocode = CancelContainerPickToLoc;
            var lots = pickDetails.Select(s => s.LOT).Distinct().ToList();
            // Lot attributes for all picks are loaded in one query, not one query per pick.
            var lotData = _repo.GetByQuery<Model.Models.lot_attribute>(q => lots.Contains(q.LOT), true);
            foreach (var item in pickDetails)
            {
                DTO.Edit.InvMoveDetailEditDTO invMoveDetail = new DTO.Edit.InvMoveDetailEditDTO();
                invMoveDetail.Extend(item);
                // The move covers the full allocated quantity of the pick. The confirmed quantity
                // stays 0 until the move is carried out.
                invMoveDetail.MOVE_QTY = item.ALLOCATED_QTY;
                invMoveDetail.MOVE_CONFIRM_QTY = 0;
                invMoveDetail.LOC = item.LOC;
                invMoveDetail.TO_LOC = tocode;
                invMoveDetail.MOVE_ID = invMove.MOVE_ID;
                invMoveDetail.MOVE_STATUS_SC = InvMoveStatus.New;
                // The target case and LPN equal the source ones, so the goods stay in their
                // container and only the location changes to the cancel pick-to location.
                invMoveDetail.TO_CASE_ID = invMoveDetail.CASE_ID;
                invMoveDetail.TO_LPN_ID = invMoveDetail.LPN_ID;
                // The order id is stored on every line so each move can be traced back to its
                // shipping order.
                invMoveDetail.MOVED_UDF9 = orderid;
                var lotAttr = lotData.FirstOrDefault(f => f.LOT == item.LOT);
                if (lotAttr != null)
                {
                    invMoveDetail.Extend(lotAttr);
                }
                _invMoveDetails.Add(invMoveDetail);
                // Line ids are numbered from 1 in the order of the pick list.
                invMoveDetail.LINE_ID = idx++;
            }
            return _invMoveDetails;
        }
        /// <summary>
        /// 根据入库单查询分配信息
        /// </summary>
        /// <param name="receiptId">入库单号</param>
        /// <param name="customerid">货主</param>
        /// <param name="skuid">商品编码</param>
        public List<DTO.Query.ReceiptDistributeDTO> SearchReceiptDistributeDatas(string receiptId,string customerid, string skuid)
        {
            if (string.IsNullOrEmpty(receiptId))
                throw new BusinessException(C.R("CustomsDeclaration_000082"));

            if (string.IsNullOrEmpty(customerid))
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000007"));

            if (_repo.GetByID<Model.Models.receipt>(receiptId) == null)
                throw new BusinessException(C.R("CustomsDeclaration_000083"));

            var retList = new List<DTO.Query.ReceiptDistributeDTO>();

            var details = _repo.GetByQuery<Model.Models.receipt_detail>(q => q.RECEIPT_ID== receiptId, true);
            // The SKU filter is optional. When it is empty, all lines of the receipt are
            // distributed.
            if(!string.IsNullOrEmpty(skuid))
            {
                details = details.Where(w => w.SKU_ID == skuid).ToList();
            }
            // A receipt with no matching lines returns an empty list rather than failing.
            if (details.Any())
            {
                var lineids = details.Select(s => s.LINE_ID).ToList();
                var lots = _repo.GetByQuery<Model.Models.receipt_detail_lot>(q => q.RECEIPT_ID == receiptId && lineids.Contains(q.LINE_ID), true);
                foreach (var item in details)
                {
                    // The quantity that can be distributed is expected minus received minus
                    // rejected for each line.
                    _distributeService.Init(item, CommonMethod.GetDecReduce(item.EXPECTED_QTY, item.RECEIVED_QTY, item.REJECTED_QTY), false);
                    _distributeService.SetDetailCondition(customerid);
                    var detail = WmsAutoMapper.Mapper.Map<List<DTO.Query.DistributeDetailQueryDTO>, List<DTO.Query.ReceiptDistributeDTO>>(_distributeService.GetDetail());
                    var lotData = lots.FirstOrDefault(f => f.LINE_ID == item.LINE_ID);
                    // Produce and expire dates are copied only when the receipt line has a lot
                    // record. Otherwise they stay as the distribution service set them.
                    if(lotData != null)
                    {
                        detail.ForEach(f =>
                        {
                            f.PRODUCE_DATE = lotData.PRODUCE_DATE;
                            f.EXPIRE_DATE = lotData.EXPIRE_DATE;
                        });
                    }
                    // Results are rounded to 6 decimals before zero lines are dropped. A tiny
                    // leftover from decimal division then counts as zero and is removed.
                    detail.ForEach(f =>f.DISTRIBUTE_QTY = Math.Round(f.DISTRIBUTE_QTY, 6));
                    detail.RemoveAll(n => n.DISTRIBUTE_QTY == Decimal.Zero);
                    retList.AddRange(detail);
                }

            }
            if (retList != null && retList.Any())
            {
                decimal Idx = 1;
                // Lines from different receipt lines are merged, so each owner, SKU, pack,
                // customer and date combination appears once with the summed quantity.
                retList = retList.GroupBy(g =>new { g.OWNER_ID, g.SKU_OWNER_ID, g.SKU_ID, g.SKU_NAME, g.PACK_ID, g.PACK_QTY, g.CUSTOMER_ID,g.CUSTOMER_NAME, g.PRODUCE_DATE, g.EXPIRE_DATE })
                                 .Select(s => new DTO.Query.ReceiptDistributeDTO() { DETAIL_ID = Idx.ToString().PadLeft(3,'0'),OWNER_ID = s.Key.OWNER_ID, SKU_OWNER_ID = s.Key.SKU_OWNER_ID, SKU_ID = s.Key.SKU_ID,SKU_NAME = s.Key.SKU_NAME,
                                     PACK_ID = s.Key.PACK_ID,PACK_QTY= s.Key.PACK_QTY,CUSTOMER_ID = s.Key.CUSTOMER_ID,CUSTOMER_NAME = s.Key.CUSTOMER_NAME,PRODUCE_DATE = s.Key.PRODUCE_DATE,EXPIRE_DATE = s.Key.EXPIRE_DATE,DISTRIBUTE_QTY= s.Sum(d => d.DISTRIBUTE_QTY) }).ToList();
            }
            return retList;

        }
#if CANNOT_COMPILE // never called; TakeStockPoolRecharge (a stock-pool recharge) is written nowhere in the tree
        /// <summary>
        /// 收货并生成拣货信息供装车
        /// </summary>
        public DTO.Other.WebApiResult ReceivingDistributePick(DTO.Query.ReceivingDistributePickDTO dto)
        {
            if (string.IsNullOrEmpty(dto.RECEIPT_ID))
                throw new BusinessException(C.R("CustomsDeclaration_000082"));
            if (string.IsNullOrEmpty(dto.SKU_ID))
                throw new BusinessException(C.R("Processor_Inv_000005"));
            if (string.IsNullOrEmpty(dto.CUSTOMER_ID))
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000007"));
            if (string.IsNullOrEmpty(dto.PACK_ID))
                throw new BusinessException(C.R("CustomsDeclaration_000084"));
            // The total is counted in base units: 3 cases of PACK_QTY 12 plus 5 loose pieces gives
            // 41. A total of zero or less is rejected before any data is touched.
            decimal qty = dto.CASE_COUNT * dto.PACK_QTY + dto.BULK_COUNT;
            if (qty <= 0)
                throw new BusinessException(C.R("CustomsDeclaration_000085"));
            var retList = new List<string>();
            List<string> orderIds = new List<string>();
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    // Only lines that still have something outstanding (expected greater than
                    // received plus rejected) can take this receipt.
                    var details =_repo.GetByQuery<Model.Models.receipt_detail>(q => q.RECEIPT_ID == dto.RECEIPT_ID && q.SKU_ID == dto.SKU_ID
                                                                    && q.EXPECTED_QTY > q.RECEIVED_QTY + q.REJECTED_QTY, true).ToList();
                    if (!details.Any())
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000086"));
                    }
                    // The turnover box is checked before anything is received, so an unusable box
                    // stops the call before any receiving work runs.
                    if(!string.IsNullOrEmpty(dto.TURNOVER_CASE_ID))
                    {
                        SetCartonNo(dto.TURNOVER_CASE_ID);
                        CheckCarton();
                        CheckCartonIsUsable(dto.TURNOVER_CASE_ID, dto.CUSTOMER_ID);
                    }

                    var holdqty = qty;
                    var receivedQtys = new Dictionary<Model.Models.receipt_detail, decimal>();
                    var lineids = details.Select(s => s.LINE_ID).ToList() ;
                    var lots = _repo.GetByQuery<Model.Models.receipt_detail_lot>(q => q.RECEIPT_ID == dto.RECEIPT_ID && lineids.Contains(q.LINE_ID), true);
                    foreach (var detail in details)
                    {
                        // A line without a lot record passes null lot data to the processor and to
                        // the history builder.
                        var lotData = lots.FirstOrDefault(f => f.LINE_ID == detail.LINE_ID);
                        _receivingProc.SetProcessData(detail, lotData);
                        var historyData = _inboundfunction.GenerateReceiptDetailHistory(detail, lotData);
                        // A line may take no more than the quantity still left to place. With qty
                        // 41 and outstanding lines of 30 and 20, the first line receives 30 and
                        // leaves 11; the second is capped at 11 and brings holdqty to 0.
                        var lineQty = holdqty;
                        if(historyData.RECEIVED_QTY > holdqty)
                        {
                            historyData.RECEIVED_QTY = holdqty;
                            holdqty = 0;
                        }
                        else
                        {
                            holdqty = CommonMethod.GetDecReduce(holdqty, historyData.RECEIVED_QTY);
                        }
                        receivedQtys[detail] = lineQty - holdqty;
                        // The dates entered at receiving override the ones taken from the receipt
                        // line.
                        historyData.PRODUCE_DATE = dto.PRODUCE_DATE;
                        historyData.EXPIRE_DATE = dto.EXPIRE_DATE;
                        _receivingProc.Exceute(new List<DTO.Edit.ReceiptDetailHistoryEditDTO>() { historyData });
                        // Once the whole quantity is placed, later outstanding lines are left
                        // unreceived.
                        if (holdqty == 0)
                            break;
                    }
                    _pickDetails = new List<Model.Models.shipping_pick_detail>();
                    foreach (var detail in details.Where(w => receivedQtys.ContainsKey(w)))
                    {
                        _distributeService.Init(detail, receivedQtys[detail]);
                        _distributeService.SetCacheData(_cacheOwnerInfo, null);
                        _distributeService.SetShippingStep(OrderStatus.Picked);
                        _distributeService.SetDetailCondition(dto.CUSTOMER_ID);
                        _distributeService.ConfirmOnlyToFCL();
                        _pickDetails.AddRange(_distributeService.PickDetails);
                        orderIds.AddRange(_distributeService.PickDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                    }

                    if(!string.IsNullOrEmpty(dto.TURNOVER_CASE_ID))
                    {
                        string shippingContainerId = string.Empty;
                        var searchmodel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel()
                        {
                            Items = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>()
                            {
                                 new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                                  {
                                      Field = "STATUS",
                                      Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                                      Value = new int[] { ShippingContainerStatus.New, ShippingContainerStatus.PartPick }
                                  }
                            }
                        };
                        // An existing shipping container in New or PartPick status is reused. A
                        // new one is created from the turnover case id only when none is found.
                        var cempty = GetShippingContainerSearch(searchmodel).FirstOrDefault();
                        if(cempty != null)
                        {
                            shippingContainerId = cempty.SHIPPING_CONTAINER_ID;
                        }
                        if (string.IsNullOrEmpty(shippingContainerId))
                        {
                            shippingContainerId = GetShippingContainerId(dto.TURNOVER_CASE_ID);
                        }
                        _containerService.SetData(shippingContainerId, dto.CUSTOMER_ID);
                        _containerService.SetShippingContainerUdf(new DTO.Api.UDFSettingDTO() { UDF2 = dto.TURNOVER_CASE_ID });
                        // The picks from every detail line are attached to the one container and
                        // then marked as part picked.
                        _containerService.Attached(_pickDetails, true);
                        _containerService.PartPick();
                    }
                    // The commit happens before the stock-pool recharge starts. The background
                    // task therefore sees the committed receipt and picks, and a failure in it
                    // cannot roll them back.
                    trans.Commit();
                    if(orderIds.Any())
                    {
                        // One order can appear under several detail lines, so the ids are made
                        // distinct before the query and the recharge.
                        orderIds = orderIds.Distinct().ToList();
                        var waveids = _repo.GetQueryableByQuery<Model.Models.shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), false)
                            .Select(s => s.WAVE_ID).Distinct().ToList().RemoveNull();
                        TaskContext task = new TaskContext();
                        new ScopedTask(() => TakeStockPoolRecharge(orderIds)).Start();
                    }
                }
                catch (Exception ex)
                {
                    // The unit of work is reset before the rollback so that pending tracked
                    // changes are not saved again later. A failure during rollback is only logged.
                    try
                    {
                        _unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception ie)
                    {
                        LogEx.LogDebug(ie.Message);
                    }
                    // Errors come back as an "N" result with the message instead of being thrown
                    // to the caller.
                    return new DTO.Other.WebApiResult() { EXEC_RESULT = "N", ERROR_MSG = ex.Message };
                }
            }
            return new DTO.Other.WebApiResult() { EXEC_RESULT = "Y", ID = string.Join(",", retList) };
        }
#endif
    }
}
