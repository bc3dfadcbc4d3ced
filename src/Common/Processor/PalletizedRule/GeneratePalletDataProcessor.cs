/*
 * Builds pallet rows for receipt lines from a palletizing rule. Each line's remaining quantity is
 * cut into chunks of the rule's pack size, and each chunk becomes a ReceiptDetailLpnEditDTO with a
 * newly numbered LPN_ID or CASE_ID. When the rule names both fields, each chunk is cut again into
 * case-sized rows. An Init overload must run before Generate: the dictionary one supplies explicit
 * quantities per line, while the list one falls back to expected minus palletized. Rules come from
 * the preload processor, loaded once per Generate, and lot rows are read once and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.PalletizedRule
{
    /// <summary>
    /// 核心逻辑实现省去如下逻辑别的地方迁移过来的时候需要注意
    /// 1.N道流程中生成标签关联关系触发货品
    /// 2.N道流程中托盘解绑标签
    /// 3.N道流程中任务完成的检验逻辑，比如整箱拆零存在不备货的情况下是不允许操作的
    /// </summary>
    public class GeneratePalletDataProcessor : IGeneratePalletDataProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService;
        private InboundFunction inboundFunction;
        private List<receipt_detail> details;
        private List<receipt_detail_lot> detailLots;
        /// <summary>
        /// When set, gives each line's quantity to palletize instead of expected minus palletized.
        /// </summary>
        private Dictionary<receipt_detail, decimal> detailQtys;

        IGeneratePalletDataPreLoadProcessor preLoadProcessor;

        public GeneratePalletDataProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo ownerInfo,
            ISkuPackService skuPackService, InboundFunction inboundFunction, IGeneratePalletDataPreLoadProcessor preLoadProcessor)
        {
            this.unity = unity;
            this.repo = repo;
            this.ownerInfo = ownerInfo;
            this.skuPackService = skuPackService;
            this.inboundFunction = inboundFunction;
            this.preLoadProcessor = preLoadProcessor;
        }

        public void Init(Dictionary<receipt_detail, decimal> detailQtys)
        {
            this.detailQtys = detailQtys;
            details = detailQtys.Keys.ToList();
        }

        public void Init(List<receipt_detail> details)
        {
            this.details = details;
        }

        public List<ReceiptDetailLpnEditDTO> Generate()
        {
            // Preloading runs once over all lines before the loop, so that GetRule can answer for
            // each line.
            preLoadProcessor.Init(details);
            preLoadProcessor.PreLoad();

            List<ReceiptDetailLpnEditDTO> list = new List<ReceiptDetailLpnEditDTO>();
            foreach (receipt_detail detail in details)
            {
                list.AddRange(GenerateRDL(detail));
            }

            return list;
        }

        private List<ReceiptDetailLpnEditDTO> GenerateRDL(receipt_detail detail)
        {
            palletized_rule rule = preLoadProcessor.GetRule(detail);

            CheckExist(rule);
            // A pack size of 0 must be rejected here, because the chunk loop would otherwise take
            // chunks of 0 and never end.
            CheckPackQtyIsMoreZero(rule, detail);

            List<ReceiptDetailLpnEditDTO> details = GeneratePalletDetails(detail, rule);

            // Only the exact value LPN_ID/CASE_ID splits by case. Those rows keep the LPN number
            // from the first pass and each gets its own case number.
            if (IsSplitDetailByCase(rule))
            {
                CheckCasePackQtyIsMoreZero(detail);

                return SplitDetailByCase(details);
            }

            return details;
        }

        private List<ReceiptDetailLpnEditDTO> GeneratePalletDetails(receipt_detail detail, palletized_rule rule)
        {
            List<ReceiptDetailLpnEditDTO> details = new List<ReceiptDetailLpnEditDTO>();

            decimal surplusPalletQty = GetSurplusPalletQty(detail);
            // Matched by receipt and line; Find gives null when no lot row matches, and that null
            // is passed on.
            receipt_detail_lot lot = GetDetailLots().Find(x => x.RECEIPT_ID == detail.RECEIPT_ID && x.LINE_ID == detail.LINE_ID);
            decimal palletQty = GetPackQty(detail, rule);
            while (surplusPalletQty > 0)
            {
                // Example: 25 remaining with a pallet size of 10 gives 10, 10 and a last 5 only
                // when IS_HANDLE_MANTISSA is Y; otherwise the 5 is left unpalletized.
                if (surplusPalletQty < palletQty && rule.IS_HANDLE_MANTISSA != "Y")
                {
                    break;
                }

                var qty = Math.Min(surplusPalletQty, palletQty);
                ReceiptDetailLpnEditDTO newDetail = inboundFunction.GenerateReceiptDetailLpn(detail, lot, qty, null);

                // LPN takes precedence: any field value containing LPN_ID gets an LPN number, a
                // case number comes only for exactly CASE_ID, and other values get neither.
                if (IsGenerateLpnId(rule))
                {
                    newDetail.LPN_ID = NextNumGenService.GetInstance().GenNextNumStr("LPN_ID", CommonMethod.GetWh(unity));
                }
                else if (IsGenerateCaseId(rule))
                {
                    newDetail.CASE_ID = NextNumGenService.GetInstance().GenNextNumStr("CASE_ID", CommonMethod.GetWh(unity));
                }

                details.Add(newDetail);

                surplusPalletQty -= qty;
            }

            return details;
        }

        private decimal GetSurplusPalletQty(receipt_detail detail)
        {
            if (detailQtys != null)
            {
                return detailQtys[detail];
            }

            // Null values count as zero: expected 100 and palletized 30 leave 70.
            return detail.EXPECTED_QTY.GetValueOrDefault() - detail.PALLETIZED_QTY.GetValueOrDefault();
        }

        private List<ReceiptDetailLpnEditDTO> SplitDetailByCase(List<ReceiptDetailLpnEditDTO> details)
        {
            List<ReceiptDetailLpnEditDTO> resultDetails = new List<ReceiptDetailLpnEditDTO>();

            foreach (ReceiptDetailLpnEditDTO detail in details)
            {
                // Case size comes from pack level "3" of each row's PACK_ID, checked earlier to be
                // above zero.
                var casePackQty = GetCasePackQty(detail.PACK_ID);
                var detailQty = detail.PALLETIZED_QTY.GetValueOrDefault();
                while (detailQty > 0)
                {
                    // Unlike the pallet pass, the remainder is always kept: a row of 25 with a
                    // case size of 12 gives 12, 12 and 1.
                    var qty = Math.Min(detailQty, casePackQty);
                    // Each case row is a mapped copy of the pallet row, so it keeps that row's
                    // LPN_ID. It gets its own quantity, a case number and a LINE_ID from a
                    // separate number series.
                    ReceiptDetailLpnEditDTO newDetail = WmsAutoMapper.Mapper.Map<ReceiptDetailLpnEditDTO>(detail);
                    newDetail.PALLETIZED_QTY = qty;
                    newDetail.CASE_ID = NextNumGenService.GetInstance().GenNextNumStr("CASE_ID", CommonMethod.GetWh(unity));
                    newDetail.LINE_ID = NextNumGenService.GetInstance().GenNextNumStr("RECEIPT_DETAIL_LPN", CommonMethod.GetWh(unity));
                    resultDetails.Add(newDetail);

                    detailQty -= qty;
                }
            }

            return resultDetails;
        }

        private List<receipt_detail_lot> GetDetailLots()
        {
            if (detailLots != null)
            {
                // Cached after the first call, for the lines set at that time.
                return detailLots;
            }

            detailLots = new List<receipt_detail_lot>();
            // One query per receipt, filtered to that receipt's line ids.
            var group = details.GroupBy(x => x.RECEIPT_ID);
            foreach (var g in group)
            {
                List<decimal> lineIds = g.Select(x => x.LINE_ID).ToList();
                detailLots.AddRange(repo.GetByQuery<receipt_detail_lot>(x => x.RECEIPT_ID == g.Key && lineIds.Contains(x.LINE_ID)));
            }

            return detailLots;
        }

        private decimal GetPackQty(receipt_detail detail, palletized_rule rule)
        {
            decimal qty;
            if (!StringHelper.IsEmpty(rule.SKU_UDF))
            {
                // A rule naming a sku udf property reads the pack size from that property of the
                // owner's sku udf record by reflection. An unknown name yields null, which
                // Convert.ToString turns into an empty string before ConverDecimal.
                sku_udf udf = ownerInfo.GetSkuUdf(detail.OWNER_ID, detail.SKU_ID);
                qty = CommonMethod.ConverDecimal(Convert.ToString(typeof(sku_udf).GetProperty(rule.SKU_UDF)?.GetValue(udf)), 0);
            }
            else
            {
                skuPackService.Init(detail.PACK_ID);
                // Otherwise the level comes from the palletizing mode. A missing pack gives null,
                // and Convert.ToDecimal of null is 0, which CheckPackQtyIsMoreZero rejects.
                qty = Convert.ToDecimal(skuPackService.GetPack(GetPackLevel(rule))?.PACK_QTY);
            }

            return qty;
        }

        private decimal GetCasePackQty(string packId)
        {
            skuPackService.Init(packId);
            return Convert.ToDecimal(skuPackService.GetPack("3")?.PACK_QTY);
        }

        private string GetPackLevel(palletized_rule rule)
        {
            // SkuCasePack maps to level "3", the same level GetCasePackQty uses; SkuPalletPack and
            // every other mode map to level "4".
            switch (rule.PALLETIZED_MODE_SC)
            {
                case "SkuCasePack":
                    return "3";
                case "SkuPalletPack":
                    return "4";
                default:
                    return "4";
            }
        }

        private bool IsSplitDetailByCase(palletized_rule rule)
        {
            return rule.PALLETIZED_FIELD_SC == "LPN_ID/CASE_ID";
        }

        private bool IsGenerateLpnId(palletized_rule rule)
        {
            return rule.PALLETIZED_FIELD_SC.Contains("LPN_ID");
        }

        private bool IsGenerateCaseId(palletized_rule rule)
        {
            return rule.PALLETIZED_FIELD_SC == "CASE_ID";
        }

        private void CheckExist(palletized_rule rule)
        {
            if (rule == null)
            {
                throw new BusinessException(C.R("PALLETIZED_RULE") + C.R("IS_NOT_NULL"));
            }
        }

        private void CheckPackQtyIsMoreZero(palletized_rule rule, receipt_detail detail)
        {
            // Calls GetPackQty a second time, so the udf read or pack service Init runs twice for
            // each line.
            if (GetPackQty(detail, rule) <= 0)
            {
                throw new BusinessException(C.R("货品" + detail.SKU_ID + "包装维护有误，获取到的包装数量为0"));
            }
        }

        private void CheckCasePackQtyIsMoreZero(receipt_detail detail)
        {
            if (GetCasePackQty(detail.PACK_ID) <= 0)
            {
                throw new BusinessException(C.R("货品" + detail.SKU_ID + "箱包装维护有误，箱包装数量必须大于0"));
            }
        }
    }
}
