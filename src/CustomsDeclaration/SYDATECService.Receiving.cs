/*
 * Part of a customs-declaration service for a warehouse system, covering quality-check detail
 * search, inventory lookups by case, and several receiving entry points. The search checks a
 * created-date window, forces a status filter, loads matching qc_detail rows and sums them per
 * group before paging. Each receiving method resolves process objects from the unity container,
 * initialises them with the caller's arguments and wires them into a ReceiptReceivingAppService
 * through its setters. Only after that does it start receiving. Inventory lookups delegate the
 * case and inner-case quantity rules to InvCaseProcess.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.SYDATEC;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SYDATECService
    {
        /// <summary>
        /// Returns aggregated QC detail rows for one page, or throws BusinessException when the
        /// created-date condition is missing or spans more than a month.
        /// </summary>
        public List<QcDetailQueryDTO> SearchQcDetails(SearchParameters seachParameters)
        {
            // Collects the values of every CREATED_DATE condition item: one value is treated as a
            // start bound only, and two or more as a range whose first two entries are start and
            // end.
            List<object> conditions = seachParameters.QueryModel.Items.Where(a => a.Field == nameof(WMS7.Model.Models.receipt.CREATED_DATE)).Select(s => s.Value).ToList();
            if (conditions.IsEmpty())
            {
                throw new BusinessException(C.R("质检明细") + ":" + C.R("请先设置创建日期的查询时间！"));
            }

            if (conditions.Count == 1)
            {
                // With only a start bound, the start may be at most one month before today, e.g.
                // today 15 Mar gives base 15 Feb, so a start of 10 Feb is rejected and 20 Feb
                // passes.
                var base_time = DateTime.Now.Date.AddMonths(-1);
                var compare_time = Convert.ToDateTime(conditions.FirstOrDefault());
                int result = DateTime.Compare(base_time, compare_time);
                if (result == 1)
                {
                    throw new BusinessException(C.R("质检明细") + ":" + C.R("查询日期不能超过一个月！"));
                }
            }
            else
            {
                var base_time = Convert.ToDateTime(conditions[0]);
                // The end may be at most one calendar month after the start; AddMonths clamps
                // month ends, so a start of 31 Jan allows an end up to 28 Feb (29 in a leap year).
                var dateTime = base_time.AddMonths(1);
                int result = DateTime.Compare(Convert.ToDateTime(conditions[1]), dateTime);
                if (result == 1)
                {
                    throw new BusinessException(C.R("质检明细") + ":" + C.R("日期之间间隔不能超过一个月！"));
                }
            } 

            // Restricts results to rows whose QC status is QcStatus.Complete or
            // OrderStatus.Closed, on top of the caller's conditions.
            seachParameters.QueryModel.Items.Add(new ConditionItem() { Field = nameof(WMS7.Model.Models.qc_detail.QC_STATUS_SC), Method = QueryMethod.IN, Value = new int[] { QcStatus.Complete, OrderStatus.Closed } });

            // Filtering runs in the query, but grouping happens in memory after ToList. Pagination
            // therefore applies to the grouped list, so PageInfo counts groups, not raw detail
            // rows.
            return _repo.GetQueryableByQuery<WMS7.Model.Models.qc_detail>().Where(seachParameters.QueryModel, "").ToList()
                .GroupBy(g => new { g.QC_ID, g.SKU_ID, g.EXTERNAL_LOT, g.LOT_ATTR01 }).Select(s =>
                {
                    QcDetailQueryDTO info = AutoMapperTool.Map<WMS7.Model.Models.qc_detail, QcDetailQueryDTO>(s.First(), new QcDetailQueryDTO());
                    info.EXPECTED_QTY = s.Sum(b => b.EXPECTED_QTY);
                    info.QC_SKIP_QTY = s.Sum(c => c.QC_SKIP_QTY);
                    info.QCD_SKIP_QTY = s.Sum(d => d.QCD_SKIP_QTY);
                    info.GOOD_SKIP_QTY = s.Sum(e => e.GOOD_SKIP_QTY);
                    info.QC_QTY = s.Sum(f => f.QC_QTY);
                    info.QCD_QTY = s.Sum(g => g.QCD_QTY);
                    info.GOOD_QTY = s.Sum(h => h.GOOD_QTY);
                    info.DAMAGE_QTY = s.Sum(i => i.DAMAGE_QTY);
                    info.HOLD_QTY = s.Sum(j => j.HOLD_QTY);
                    info.LINE_IDS = string.Join(",", s.Select(k => k.LINE_ID));
                    return info;
                }).ToList().Pagination(seachParameters.PageInfo);
        }

        public int GetReceiptStatus(string receiptId)
        {
            CacheReceiptRelatedData cache = unity.Resolve<CacheReceiptRelatedData>();
            cache.Register(receiptId);
            // Yields 0 when the cache holds no order for the receipt.
            return cache.GetOrder()?.RECEIPT_STATUS_SC ?? 0;
        }

        public VInvLotLocLpnCaseQueryDTO GetInnerCaseInventory(string innerCaseId)
        {
            var query = new { caseId = "" };

            InvCaseProcess process = unity.Resolve<InvCaseProcess>();
            var innerCase = process.Get(innerCaseId);
            if (innerCase == null) { return null; }
            // The inner case is mapped to its outer case id; a missing inner case or an empty
            // outer id makes the method return null.
            query = new { caseId = process.GetCaseId(innerCase) };
            if (string.IsNullOrEmpty(query.caseId)) { return null; } 

            // Only a case row with positive inventory is used. Its quantity is then replaced by
            // what remains of this inner case for the row's pack, and available quantity is set to
            // that same figure.
            var data = _repo.Get<vinv_lot_loc_lpn_case>(n => n.CASE_ID == query.caseId && n.INV_QTY > 0);
            if (data == null) { return null; }
            data.INV_QTY = process.GetSurplusInnerCaseQty(innerCase, data.PACK_ID);
            data.AVAILABLE_QTY = data.INV_QTY;

            return AutoMapperTool.Map<vinv_lot_loc_lpn_case, VInvLotLocLpnCaseQueryDTO>(data);
        }

        public List<object> GetInvInnerCaseInfo(string caseId, decimal maxReceivedQty = decimal.MaxValue)
        {
            InvCaseProcess process = unity.Resolve<InvCaseProcess>();
            var inners = process.GetInners(caseId);
            if (inners.Count == 0) { return new List<object>(); }
            process.GetInnerCasePackQtyByCase(caseId);

            // Each inner case is reported with its picked quantity capped at maxReceivedQty. The
            // default MaxValue leaves it uncapped, and AVAILABLE_QTY is always zero.
            return inners.Select(n => new { LPN_ID = n.LPN_DUDF1, CASE_ID = n.CASE_ID, INV_QTY = Math.Min(maxReceivedQty, process.GetInnerPickedQty(n)), AVAILABLE_QTY = decimal.Zero }).Cast<object>().ToList();
        }

        public List<string> RecevingBySkuOfReturnType(string receiptId, string skuId, LotAttributeEditDTO lot, string lpnId, string caseId, string innerCaseId, decimal? receivedQty)
        {
            // Receiving is serialised per caseId under the "ReturnRecevingCase" key with one
            // retry. The using block releases the lock once receiving finishes or throws.
            using (var storageBoxLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                        "ReturnRecevingCase",   //木箱维度的加锁控制
                        caseId,
                        null,
                        FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes , null, null, null))
            {
                // The lock is scoped to the current warehouse before it is taken, so the same case
                // id is locked per warehouse.
                storageBoxLock.SetWhId(CommonMethod.GetWhGid(unity));
                storageBoxLock.Lock();

                ReceivingGenerateDataOfReturnTypeProcess generateProcess = unity.Resolve<ReceivingGenerateDataOfReturnTypeProcess>();
                ReceiptReceivingAppService receiving = unity.Resolve<ReceiptReceivingAppService>();

                // 明细收货
                generateProcess.Init(receiptId, skuId, lot, lpnId, caseId, innerCaseId, receivedQty);
                receiving.SetGenerateProcess(generateProcess);
                receiving.ManualReceiving(receiptId, skuId, new LotAttributeInfo() { OnlyPartLot = true, Lot = lot });
                // Returns each case id produced by the generated data once, in first-seen order.
                return generateProcess.Data.Select(n => n.CASE_ID).Distinct().ToList();
            }
        }

        public void ReceivingByOrder(string receiptId, LotAttributeEditDTO lot, bool isSplitCase, bool isGenerateCaseInner)
        {
            ReceivingOrderGenerateDataProcess generateProcess = unity.Resolve<ReceivingOrderGenerateDataProcess>();
            ReceivingOrderInvLpnDetailProcess invLpnDetail = unity.Resolve<ReceivingOrderInvLpnDetailProcess>();
            ReceiptReceivingAppService receiving = unity.Resolve<ReceiptReceivingAppService>();

            // 整单收货
            generateProcess.Init(receiptId, isSplitCase, isGenerateCaseInner);
            // Whole-order receiving: the additional process receives the same split and inner-case
            // flags as the generate process, so the two stay consistent.
            invLpnDetail.Init(isSplitCase, isGenerateCaseInner);
            receiving.SetGenerateProcess(generateProcess);
            receiving.SetAdditionalProcess(invLpnDetail);
            receiving.Receiving(receiptId, new LotAttributeInfo() { OnlyPartLot = true, Lot = lot });
        }

        public List<receipt_detail_history> ReceivingBySku(string receiptId, string skuId, LotAttributeEditDTO lot, string lpnId, bool isSplitCase, bool isGenerateCaseInner, decimal receivedQty)
        {
            ReceivingGenerateDataProcess generateProcess = unity.Resolve<ReceivingGenerateDataProcess>();
            ReceivingInvLpnDetailProcess invLpnDetail = unity.Resolve<ReceivingInvLpnDetailProcess>();
            ReceiptReceivingAppService receiving = unity.Resolve<ReceiptReceivingAppService>();

            // 明细收货
            generateProcess.Init(receiptId, skuId, lpnId, isSplitCase, isGenerateCaseInner, receivedQty);
            invLpnDetail.Init(isSplitCase, lpnId, false);
            // The LPN detail process reads the data built by generateProcess, so both must share
            // the same instance.
            invLpnDetail.SetGenerateProcess(generateProcess);
            receiving.SetGenerateProcess(generateProcess);
            receiving.SetAdditionalProcess(invLpnDetail);
            // Case splitting adds a customize step that also works from the generated data.
            if (isSplitCase)
            {
                ReceivingCaseSplitProcess caseSplitProcess = unity.Resolve<ReceivingCaseSplitProcess>();
                caseSplitProcess.SetGenerateDataProcess(generateProcess);
                receiving.SetCustomizeProcess(caseSplitProcess);
            }
            receiving.ManualReceiving(receiptId, skuId, new LotAttributeInfo() { OnlyPartLot = true, Lot = lot });
            // Returns the receipt detail history records collected by the LPN detail process
            // during receiving.
            return invLpnDetail.Data;
        }
    }
}
