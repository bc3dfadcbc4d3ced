/*
 * Builds pallet (LPN) detail DTOs for a batch of receipts up front, then hands them out one
 * receipt at a time. Init has the shared related-data cache fill the receipt detail list for all
 * given IDs, caches SKU data per owner, and runs the pallet-data generator once per receipt. It
 * collects the generated rows in _rdls and the IDs of receipts whose generation threw in
 * _genFailIds. Call Init first, then SetReceiptId and GetProcessData as many times as needed. A
 * private helper picks the receiving-validation rule detail for a line by checking order-, detail-
 * and SKU-level filters.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.PalletizedRule;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Dalvavex
{
    public class GenerateReceiptDetailLpnProcess : IGenerateReceiptDetailLpnProcess
    {
        /// <summary>
        /// Shared receipt cache: Fill loads the details into _details, and Register/RegisterDetail
        /// choose the receipt and line that its BuildDTO methods describe.
        /// </summary>
        CacheReceiptRelatedData _relatedData;
        List<receipt_detail> _details;
        CacheOwnerInfo _ownerInfo;
        PalletizedProcessor _processor;
        List<ReceiptDetailLpnEditDTO> _rdls;
        string _receiptId;
        /// <summary>
        /// Receipts whose pallet generation threw; GetProcessData returns nothing for these.
        /// </summary>
        List<string> _genFailIds;
        IGeneratePalletDataProcessor _generatePalletDataProcessor;
        public GenerateReceiptDetailLpnProcess(CacheReceiptRelatedData receiptRelatedData, CacheOwnerInfo ownerInfo, PalletizedProcessor processor, IGeneratePalletDataProcessor generatePalletDataProcessor)
        {
            _relatedData = receiptRelatedData;
            _ownerInfo = ownerInfo;
            _processor = processor;
            _details = new List<receipt_detail>();
            _rdls = new List<ReceiptDetailLpnEditDTO>();
            _genFailIds = new List<string>();
            _generatePalletDataProcessor = generatePalletDataProcessor;
        }

        /// <summary>
        /// Must run before SetReceiptId and GetProcessData, since all generation happens here.
        /// </summary>
        public void Init(List<string> receiptIds)
        {
            PreData(receiptIds);
        }

        /// <summary>
        /// Only selects which receipt's rows GetProcessData returns; no processing happens here.
        /// </summary>
        public void SetReceiptId(string receiptId)
        {
            _receiptId = receiptId;
        }

        private void PreData(List<string> receiptIds)
        {
            // Only the detail list is kept; the other lists passed in are new lists that nothing
            // here keeps afterwards.
            _relatedData.Fill(receiptIds, new List<receipt>(), null, null, null, null, new List<receipt_process>(), new List<receipt_process_list>(), _details);
            CacheSkuInfo();
            GetPalletizedData();
        }

        public List<ReceiptDetailLpnEditDTO> GetProcessData()
        {
            // Example: if receipt R1 threw during generation and SetReceiptId("R1") was called,
            // the result is an empty list.
            return _rdls.Where(x => x.RECEIPT_ID == _receiptId && !_genFailIds.Contains(_receiptId)).ToList();
        }

        private void CacheSkuInfo()
        {
            // Grouping by owner lets each owner's SKU data be cached with one batch of distinct
            // SKU IDs instead of line by line.
            foreach (var group in _details.GroupBy(n => n.OWNER_ID))
            {
                string[] skuIds = group.Select(n => n.SKU_ID).Distinct().ToArray();
                _ownerInfo.CacheOutboundSkuInfos(group.Key, skuIds);
                _ownerInfo.AddSkuUdfs(group.Key, skuIds);
                _ownerInfo.AddSkuAlias(group.Key, skuIds);
                _ownerInfo.AddSkuBarcodes(group.Key, skuIds);
            }
        }

        public void GetPalletizedData()
        {
            // Each receipt is handled on its own: an exception is logged, the receipt ID is
            // recorded, and the loop goes on with the next receipt.
            foreach (var group in _details.GroupBy(x => x.RECEIPT_ID))
            {
                try
                {
                    _relatedData.Register(group.Key);
                    var detailDatas = group.ToList();
                    // Each detail line maps to its QTY_RECEIVING; the shared generator is
                    // re-initialised for every receipt before Generate runs.
                    _generatePalletDataProcessor.Init(detailDatas.ToDictionary(x => x, x => x.QTY_RECEIVING));
                    _rdls.AddRange(_generatePalletDataProcessor.Generate());
                }
                catch (Exception e)
                {
                    LogEx.LogError("入库单" + group.Key + "生成码盘明细失败，原因:" + e.Message);
                    _genFailIds.Add(group.Key);
                }
            }
        }

        /// <summary>
        /// Returns the first rule detail, newest UPDATED_DATE first, whose order, detail and SKU
        /// filters all match this line. Returns null, with a log entry, if the SKU has no
        /// validation rule or no rule detail matches.
        /// </summary>
        private validation_in_rule_detail GetRuleDetail(receipt_detail detail)
        {
            _ownerInfo.RegisterSku(detail.OWNER_ID, detail.SKU_ID);
            var skuRule = _ownerInfo.GetSkuRule(detail.OWNER_ID, detail.SKU_ID);
            if (string.IsNullOrEmpty(skuRule?.VALIDATION_IN_RULE_ID))
            {
                LogEx.LogError($"入库单{detail.RECEIPT_ID}货品{detail.SKU_ID}未维护收货验证规则");
                return null;
            }
            // Selecting the line makes the detail DTO built next describe this line.
            _relatedData.RegisterDetail(detail.LINE_ID);
            var order = _relatedData.BuildDTO();
            var detailData = _relatedData.BuilDetaildDTO();
            var skuInfo = _ownerInfo.BuildDTO();

            // Newest first, so when several rule details match, the most recently updated one
            // wins.
            var ruleDetails = _ownerInfo.GetValidationRuleDetails(skuRule.VALIDATION_IN_RULE_ID).OrderByDescending(x => x.UPDATED_DATE).ToList();
            var oFilters = _ownerInfo.GetValidationRuleOFilters(skuRule.VALIDATION_IN_RULE_ID).OrderBy(o => o.SEQ_NO).ToList();
            var ruleSkuFilters = _ownerInfo.GetValidationRuleSkuFilters(skuRule.VALIDATION_IN_RULE_ID).OrderBy(o => o.SEQ_NO).ToList();

            foreach (var ruleDetail in ruleDetails)
            {
                // Filters belong to a rule detail through LINE_ID; FILTER_TABLE then splits them
                // into receipt-header and receipt-detail conditions.
                var details = oFilters.Where(x => x.LINE_ID == ruleDetail.LINE_ID).ToList();
                var oFilter = details.Where(x => x.FILTER_TABLE == "RECEIPT").ToList();
                if (!oFilter.IsEmpty())
                {
                    var whereValue = GenerateRuleSetValue(oFilter);
                    // The where string is checked against a one-element list, so Any() is true
                    // only if this order matches. A rule detail with no filters of a kind passes
                    // that check.
                    if (!new List<ReceiptEditDTO> { order }.Where(whereValue).Any()) continue;
                }

                var detailWhere = details.Where(x => x.FILTER_TABLE == "RECEIPT_DETAIL").ToList();
                if (!detailWhere.IsEmpty())
                {
                    var whereValue = GenerateRuleSetValue(detailWhere);
                    if (!new List<ReceiptDetailEditDTO> { detailData }.Where(whereValue).Any()) continue;
                }

                var ruleSkufilters = ruleSkuFilters.Where(x => x.LINE_ID == ruleDetail.LINE_ID).ToList();
                if (!ruleSkufilters.IsEmpty())
                {
                    var where = GenerateSkuRuleSetValue(ruleSkufilters);
                    if (!new List<SkuEditDTO> { skuInfo }.Where(where).Any()) continue;
                }
                return ruleDetail;
            }
            LogEx.LogError($"入库单{detail.RECEIPT_ID}行号{detail.LINE_ID}未匹配到收货验证规则明细");
            return null;
        }

        private string GenerateRuleSetValue(List<validation_in_rule_o_filter> orderSettingfilter)
        {
            // Filter rows become rule-set values; AdjustSpecailOp may expand one value into
            // several before they are joined into one where string.
            return QtRuleSet.BuildSqlWhereByRule(orderSettingfilter.ToRuleSetValue().SelectMany(n => n.AdjustSpecailOp()).ToList()).ToString();
        }

        private string GenerateSkuRuleSetValue(List<validation_in_rule_sku_filter> ruleSkufilterList)
        {
            // SKU filter rows map field for field, with LINE_ID as an integer sort id.
            return QtRuleSet.BuildSqlWhereByRule(
              ruleSkufilterList.Select(
                ruleItem => new RuleSetValue()
                {
                    FiledValue = ruleItem.FILTER_FIELD,
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = ruleItem.LINE_ID.GetInt()
                }).ToList()).ToString();
        }
    }
}
