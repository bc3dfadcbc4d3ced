/*
 * Validates putaway locations and their neighbouring locations, and looks up and receives inbound
 * receipts by SSCC, as part of the TBraritoService partial class. CalcRightLeftLoc stores a
 * location's neighbours in the shared fields _locRight and _locLeft, and CheckRightLeftLocLegal
 * reads them, so it must run first for the same location. The SSCC lookup finds open receipt lines
 * whose case or pallet ID matches. It builds per-case SKU summaries with BuildSSCCReceipteDetail
 * and then adds vendor, case and QC data. SSCC receiving checks the requested cases against the
 * receipt, hands the line IDs to ReceiptReceivingAppService and turns its first failed result into
 * a BusinessException.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common.Exceptions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTO.Bases;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ServiceBase.BaseExtensions;
using SCM.WMS7.Service.ServiceBase.V2.InboundService.Interface;
using SCM.WMS7.Service.ServiceBase.V2.InventoryBaseService.Interface;
using SCM.WMS7.Service.ServiceBase.V2.InventoryInfoService.Interface;
using SCM.WMS7.Service.ServiceBase.V2.InventoryService.Interface;
using SCM.WMS7.Service.ServiceBase.V2.OutboundService.Interface;
using SCM.WMS7.Service.ServiceBase.V2.WarehouseOrderBaseService.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TBraritoService : BaseService, ITBraritoService, IAppService
    {
        /// <summary>
        /// Requires a neighbour computed by CalcRightLeftLoc to share the current location's
        /// LOCATION_UDF1 group, be active and Normal, and hold no stock. The query already keeps
        /// only active Normal neighbours, so a null rightLoc or leftLoc means that side is absent
        /// or unusable.
        /// </summary>
        private void CheckRightLeftLocLegal(location locCurrentModel)
        {
            var locs = _repo.GetByQuery<location>(p => (p.LOC == _locRight || p.LOC == _locLeft) && p.STATUS == LocationStatus.Normal.ToString() && p.LOCATION_UDF1 == locCurrentModel.LOCATION_UDF1 && p.IS_ACTIVE == "Y");
            if (locs == null || !locs.Any())
            {
                throw new BusinessException(C.R("当前货位" + locCurrentModel.LOC + "未查到符合条件的占用货位,请检查!"));
            }

            var invList = _repo.GetByQuery<inv_sku_loc>(p => p.LOC == _locRight || p.LOC == _locLeft);

            var rightLoc = locs.FirstOrDefault(p => p.LOC == _locRight);
            // With no inventory rows for that location the sum is 0, which counts as empty.
            var rightLocInv = invList.Where(p => p.LOC == _locRight)?.Sum(p => p.INV_QTY);
            var leftLoc = locs.FirstOrDefault(p => p.LOC == _locLeft);
            var leftLocInv = invList.Where(p => p.LOC == _locLeft)?.Sum(p => p.INV_QTY);
            //只要有一侧货位是状态正常且库存为空,就通过校验
            if (rightLoc != null && rightLocInv <= 0 && leftLoc != null && leftLocInv <= 0)
            {
                // Reached when both neighbours are usable and empty, and the call is rejected.
                // Passing therefore needs exactly one usable empty neighbour.
                throw new BusinessException(C.R("请上架到货位" + locCurrentModel.LOC + "两侧货位!"));
            }
            else if (rightLoc != null && rightLoc.STATUS == LocationStatus.Normal.ToString() && rightLocInv <= 0)
            {
                return;
            }
            else if (leftLoc != null && leftLoc.STATUS == LocationStatus.Normal.ToString() && leftLocInv <= 0)
            {
                return;
            }
            // Reached when every usable neighbour holds stock, a sum above 0.
            throw new BusinessException(C.R("当前货位" + locCurrentModel.LOC + "占用货位库存不为空,请检查!"));
        }

        /// <summary>
        /// Throws when the pallet lookup returned null; the ID is only used in the message.
        /// </summary>
        private void CheckLpnExists(lpn lpnModel, string lpnId)
        {
            if (lpnModel == null)
            {
                throw new BusinessException(C.R("托盘" + lpnId + "不存在或已删除"));
            }
        }

        private void CheckLocExist(location locModel, string loc)
        {
            if (locModel == null)
            {
                throw new BusinessException(C.R("货位" + loc + "不存在或已删除"));
            }
        }

        /// <summary>
        /// Expects a non-null model, so CheckLocExist must pass first. Activation is checked before
        /// status, so an inactive location reports inactivity even if its status is also abnormal.
        /// </summary>
        private void CheckLocStatus(location locModel, string loc)
        {
            if (locModel.IS_ACTIVE != "Y")
            {
                throw new BusinessException(C.R("货位" + loc + "未启用"));
            }
            if (locModel.STATUS != LocationStatus.Normal.ToString())
            {
                throw new BusinessException(C.R("货位" + loc + "状态不为正常状态"));
            }
        }

        /// <summary>
        /// Sums INV_QTY over all inventory rows of the location and fails only for a total above 0,
        /// so a location with no rows passes.
        /// </summary>
        private void CheckInvEmpty(string loc)
        {
            var invList = _repo.GetByQuery<inv_sku_loc>(p => p.LOC == loc);
            var qty = invList.Sum(p => p.INV_QTY);
            if (qty > 0)
            {
                throw new BusinessException(C.R("货位" + loc + "库存不为空,请检查!"));
            }
        }

        /// <summary>
        /// Orders every location sharing LOCATION_UDF1 by COLUMN parsed as an integer, so column 10
        /// sorts after 9; a non-numeric COLUMN makes Convert.ToInt32 throw. For columns 1, 2, 3
        /// with the current location at 2, left is column 1 and right is column 3; at column 3,
        /// right is null.
        /// </summary>
        private void CalcRightLeftLoc(location locCurrent)
        {
            var locs = _repo.GetByQuery<location>(p => p.LOCATION_UDF1 == locCurrent.LOCATION_UDF1);
            var locArray = locs.OrderBy(p => Convert.ToInt32(p.COLUMN)).ToArray();

            // Array.IndexOf matches by Equals. The neighbours are the elements just before and
            // after that index, and null past either end.
            var currentIndex = Array.IndexOf(locArray, locCurrent);
            var rightLoc = (locArray.Length - 1) > currentIndex ? locArray[currentIndex + 1] : null;
            var leftLoc = currentIndex > 0 ? locArray[currentIndex - 1] : null;
            _locRight = rightLoc?.LOC;
            _locLeft = leftLoc?.LOC;
        }

        /// <summary>
        /// Without an SSCC, returns the first receipt matching the query, with no detail lines.
        /// With an SSCC, matches open lines by CASE_ID or LPN_ID. It returns null when no line
        /// matches or the lines belong to more than one receipt.
        /// </summary>
        public SSCCReceiptInfo SeachSSCCReceiptInfo(string SSCC, QueryModel query)
        {
            SSCCReceiptInfo ssccReceiptInfo = null;

            if (string.IsNullOrEmpty(SSCC))
            {
                if (query == null) 
                {
                    query = new QueryModel();
                    // Default filter when no query is given: receipts that are not fully received,
                    // closed or cancelled.
                    query.Items.Add(new ConditionItem { Field = "RECEIPT_STATUS_SC", Method = QueryMethod.NotIn, Value = new int[] { ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled } });
                }
                ssccReceiptInfo = _repo.GetQueryableByQuery<receipt>().Where(query).Select(n =>
                    new SSCCReceiptInfo
                    {
                        RECEIPT_ID = n.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = n.EXTERNAL_RECEIPT_ID,
                        RECEIPT_STATUS_SC = n.RECEIPT_STATUS_SC
                    }).FirstOrDefault();
            }
            else
            {
                // Unlike the no-SSCC filter, part-received lines are excluded too, so a case that
                // has started receiving no longer resolves.
                int[] invaildStatus = new[] { ReceiptStatus.PartReceived, ReceiptStatus.Received, CommonStatus.Closed, CommonStatus.Cancelled };
                var receiptDetails = _repo.GetQueryableByQuery<receipt_detail>(n => (n.CASE_ID == SSCC || n.LPN_ID == SSCC) && !invaildStatus.Contains(n.RECEIPT_STATUS_SC)).ToList();

                if (receiptDetails.Count > 0)
                {
                    if (receiptDetails.Select(n => n.RECEIPT_ID).Distinct().Count() != 1) { return null; }

                    receipt receipt = null;
                    var receiptId = receiptDetails.First().RECEIPT_ID;
                    if (query != null)
                    {
                        // The caller's query further narrows the single receipt. If the query
                        // filters it out, null is returned even though lines matched.
                        receipt = _repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == receiptId).Where(query).FirstOrDefault();
                    }
                    else
                    {
                        receipt = _repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == receiptId).FirstOrDefault();
                    }
                    if (receipt == null) { return ssccReceiptInfo; }

                    ssccReceiptInfo = new SSCCReceiptInfo
                    {
                        RECEIPT_ID = receipt.RECEIPT_ID,
                        EXTERNAL_RECEIPT_ID = receipt.EXTERNAL_RECEIPT_ID,
                        RECEIPT_STATUS_SC = receipt.RECEIPT_STATUS_SC,
                        DETAIL_INFO_LIST = BuildSSCCReceipteDetail(receiptDetails)
                    };
                }
            }
            // Enrichment runs on both paths, but only when a receipt was found.
            if (ssccReceiptInfo != null)
            {
                FillSSCCReceipteParterInfo(ssccReceiptInfo);
                FillSSCCReceipteCaseInfo(ssccReceiptInfo); 
                FillSSCCQCInfo(ssccReceiptInfo);
            }
            return ssccReceiptInfo;
        }

        /// <summary>
        /// Applies no status filter, unlike the search, so lines in any status for that case or
        /// pallet are summarised.
        /// </summary>
        public List<SSCCReceiptDetailInfo> GetSSCCReceiptDetails(string SSCC, string receiptId)
        {
            var receiptDetails = _repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && (n.CASE_ID == SSCC || n.LPN_ID == SSCC)).ToList();
            return BuildSSCCReceipteDetail(receiptDetails);
        }

        /// <summary>
        /// Groups shipping order lines by CASE_ID, counting distinct SKUs and summing ordered and
        /// allocated quantities per case.
        /// </summary>
        private List<SSCCOrderDetailInfo> BuildSSCCOrderDetail(List<shipping_order_detail> orderDetails, object order)
        {
            var data = orderDetails.GroupBy(n => n.CASE_ID).Select(n =>
            {
                var ssccId = n.Key;
                return new SSCCOrderDetailInfo
                {
                    SSCC = ssccId,
                    SKU_COUNT = n.Select(m => m.SKU_ID).Distinct().Count(),
                    TOTAL_ORDER_QTY = n.Sum(m => m.ORDER_QTY) ?? 0,
                    TOTAL_ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY) ?? 0
                };
            }).ToList();
            return data;
        }

        /// <summary>
        /// Uses the first trade-partner row of the receipt and reads the vendor without tracking.
        /// EXAMINE_RATE becomes 0 when no vendor record exists, and is left unchanged when
        /// VENDOR_ID is empty.
        /// </summary>
        private void FillSSCCReceipteParterInfo(SSCCReceiptInfo ssccReceipteInfo)
        {
            var parter = _repo.GetQueryableByQuery<receipt_trade_partner>(n => n.RECEIPT_ID == ssccReceipteInfo.RECEIPT_ID).FirstOrDefault();
            if (parter != null)
            {
                ssccReceipteInfo.VENDOR_ID = parter.VENDOR_ID;
                ssccReceipteInfo.VENDOR_NAME = parter.VENDOR_NAME;
                if (!string.IsNullOrEmpty(parter.VENDOR_ID))
                {
                    var vendor = _repo.GetQueryableByQuery<vendor>(n => n.VENDOR_ID == parter.VENDOR_ID).AsNoTracking().FirstOrDefault();
                    ssccReceipteInfo.EXAMINE_RATE = vendor?.EXAMINE_RATE ?? 0m;
                }
            }
        }

        private void FillSSCCQCInfo(SSCCReceiptInfo ssccReceipteInfo)
        {
            var qc = _repo.Get<qc>(q => q.RECEIPT_ID == ssccReceipteInfo.RECEIPT_ID);
            // Null when the receipt has no QC record.
            ssccReceipteInfo.QC_STATUS_SC = qc?.QC_STATUS_SC;
        }

        /// <summary>
        /// Groups lines by CASE_ID, including lines matched through LPN_ID, then by SKU. The first
        /// line of each SKU supplies name, pack and unit, and EXPECTED_QTY is summed. For case A
        /// with SKU1 lines of 5 and 3 and an SKU2 line of 2, A gets SKU entries of 8 and 2,
        /// SKU_COUNT 2 and TOTAL_EXPECTED_QTY 10.
        /// </summary>
        private List<SSCCReceiptDetailInfo> BuildSSCCReceipteDetail(List<receipt_detail> receiptDetails)
        {
            var data = new List<SSCCReceiptDetailInfo>();
            foreach (var detailGrp in receiptDetails.GroupBy(n => n.CASE_ID))
            {
                var case_id = detailGrp.Key;
                var skus = detailGrp.GroupBy(n => n.SKU_ID).Select(n =>
                {
                    var model = n.First();
                    return new SSCCReceiptDetailSkuInfo
                    {
                        SKU_ID = model.SKU_ID,
                        SKU_NAME = model.SKU_NAME,
                        PACK_ID = model.PACK_ID,
                        UOM_ID = model.UOM_ID,
                        PACK_QTY = model.PACK_QTY ?? 0,
                        EXPECTED_QTY = n.Sum(m => m.EXPECTED_QTY) ?? 0
                    };
                }).ToList();

                data.Add(new SSCCReceiptDetailInfo
                {
                    SSCC = case_id,
                    SKU_COUNT = skus.Count,
                    TOTAL_EXPECTED_QTY = skus.Sum(n => n.EXPECTED_QTY),
                    SKU_INFO_LIST = skus
                });
            }
            return data;
        }

        /// <summary>
        /// With a non-empty list, only the receipt's lines whose CASE_ID is listed are validated
        /// and received. With a null or empty list, null is passed on so the whole receipt is
        /// received. Returns the distinct case IDs of the lines handled.
        /// </summary>
        public List<string> SSCCReceiving(List<string> SSCC, string receiptId)
        {
            List<receipt_detail> receiptDetails = null;
            if (SSCC != null && SSCC.Count > 0)
            {
                receiptDetails = _repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && SSCC.Contains(n.CASE_ID)).ToList();
                CheckSSCCValid(receiptId, receiptDetails, SSCC);
            }
            return SSCCReceiving(receiptId, receiptDetails).Select(n => n.CASE_ID).Distinct().ToList();
        }

        /// <summary>
        /// Receives the given receipt lines (every open line of the receipt when null) as far as possible
        /// (ReceiptReceivingAppService.AutoReceivingAsPossible), throwing the first failure, and returns
        /// those lines.
        /// </summary>
        private List<receipt_detail> SSCCReceiving(string receiptId, List<receipt_detail> receiptDetails)
        {
            // Passes distinct line IDs, or null when no lines were selected.
            var results = _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.ReceiptReceivingAppService>()
                .AutoReceivingAsPossible(receiptId, receiptDetails?.Select(n => n.LINE_ID).Distinct().ToList());
            var fail = results?.FirstOrDefault(n => n.IS_OK == SCM.WMS7.DTO.Other.SyncResult.IS_OK_N);
            if (fail != null)
            {
                throw new BusinessException(fail.ERROR_MSG);
            }
            // When no lines were given, all lines of the receipt are loaded after receiving, so
            // the caller gets every case ID of the receipt.
            return receiptDetails ?? _repo.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId).ToList();
        }

        /// <summary>
        /// Fills the case (SSCC) data of the receipt info; which case data it adds is not shown in this
        /// tree (SSCCReceiptInfo carries no case fields beyond DETAIL_INFO_LIST).
        /// </summary>
        private void FillSSCCReceipteCaseInfo(SSCCReceiptInfo ssccReceipteInfo)
        {
            throw new NotSupportedException("TBraritoService.FillSSCCReceipteCaseInfo is not in this tree.");
        }

        /// <summary>
        /// Rejects the request first if any matched line is part-received or received, listing
        /// those cases. It then rejects it if any requested SSCC has no line in the receipt.
        /// </summary>
        private void CheckSSCCValid(string receiptId, List<receipt_detail> receiptDetails, List<string> SSCC)
        {
            int[] receivedStatus = new[] { ReceiptStatus.PartReceived, ReceiptStatus.Received };
            //已收货的
            var received = receiptDetails.Where(n => receivedStatus.Contains(n.RECEIPT_STATUS_SC)).Select(n => n.CASE_ID).Distinct().ToArray();
            if (received.Length > 0)
            {
                throw new BusinessException(C.R($"SSCC[{received.ToList().Plain()}]已收货"));
            }
            //查询不到的
            received = receiptDetails.Select(n => n.CASE_ID).Distinct().ToArray();
            // Compares distinct found cases with the list length. For requested A, B, C with lines
            // only for A and B, 2 differs from 3 and the message names C. The list must hold
            // distinct SSCCs, because a repeated entry also makes the counts differ.
            if (received.Length != SSCC.Count)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在SSCC[{2}]"), C.R("RECEIPT_ID"), receiptId, SSCC.Except(received).ToList().Plain()));
            }
        }
    }
}
