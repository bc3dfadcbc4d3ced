/*
 * Generates pick allocations for a whole LPN during stockup picking. Stockup lines are narrowed to
 * the LPN, and inventory is read for the LPN and location only. Validate then requires that the
 * LPN holds one SKU, is fully available, matches the lot and equals the outstanding stockup
 * exactly. When the pack uses inner packaging, every case on the LPN must also be whole. Each
 * stockup line then gets its full pickable quantity, and every distinct case on the LPN is picked,
 * using the inventory list kept in a field between GetVinventories and PickInvCase.
 */
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class StockupPickByLpnGenerateDataProcess:StockupPickGenerateDataProcessBase
    {
        private string lpnId;
        private List<SCM.WMS7.Model.Models.vinventory> invs;

        public StockupPickByLpnGenerateDataProcess(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, 
            InvCaseProcess invCaseProcess,
            SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData shippingRelatedData)
            : base(repo, invCaseProcess, shippingRelatedData)
        {
        }

        public void Init(string shippingOrderId, string skuId, SCM.WMS7.DTO.Query.LotAttributeEditDTO lot, string loc, string lpnId, UDFSettingDTO udf)
        {
            base.Init(shippingOrderId, skuId, lot, loc, innerCaseId, udf);
            // LPN whose stock is picked as a whole.
            this.lpnId = lpnId;
        }

        protected override IQueryable<SCM.WMS7.Model.Models.shipping_stockup_detail> AppendStockupSearch(IQueryable<shipping_stockup_detail> search)
        {
            // Keeps only stockup lines tied to this LPN, so the total compared in
            // CheckInvQtyAllStockup belongs to the LPN.
            return search.Where(n => n.LPN_ID == lpnId);
        }

        protected override List<SCM.WMS7.Model.Models.vinventory> GetVinventories(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotQuery)
        {
            // No SKU or lot filter is applied, so foreign SKUs or lots stay in the list and are
            // rejected by Validate rather than ignored; the list is also kept for PickInvCase.
            invs = repo.GetByQuery<SCM.WMS7.Model.Models.vinventory>(n => n.LPN_ID == lpnId && n.LOC == loc, true, false);
            return invs;
        }

        protected override void Validate(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotQuery, List<SCM.WMS7.Model.Models.vinventory> invs, List<shipping_stockup_detail> stockups)
        {
            CheckHasInvs(invs);
            CheckSkuUnique(invs);
            CheckInvQtyUnused(invs);
            CheckInvQtyAllStockup(invs, stockups);
            CheckMatchLot(invs, lotQuery);
            // CheckHasInvs has ensured a first row exists; its pack decides whether whole-case
            // checks apply.
            string packId = invs.First().PACK_ID;
            if (invCaseProcess.HasInnerCaseByPackId(packId))
            {
                // Each case on the LPN must hold a whole case, summed over all of its rows.
                foreach (var group in invs.GroupBy(n => n.CASE_ID))
                {
                    CheckWholeCase(group.Key, packId, group.Sum(n => n.INV_QTY));
                }
            }
        }

        /// <summary>
        /// 计算备货单拣货量
        /// </summary>
        /// <param name="stockups"></param>
        /// <returns></returns>
        protected override List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> CalcStockupQty(List<shipping_stockup_detail> stockups)
        {
            // No splitting is needed: CheckInvQtyAllStockup has tied the LPN inventory to the
            // outstanding stockup, so each line takes its full pickable quantity.
            return stockups.Select(n => new RepeatKeyValuePair<shipping_stockup_detail, decimal>(n, n.GetCanPickQty())).ToList();
        }

        protected override void PickInvCase()
        {
            var cases = invs.Select(n => n.CASE_ID).Distinct().ToList();
            // Inner cases of all the cases are registered before the per-case picks run.
            invCaseProcess.RegisterInnersByCaseIds(cases);
            foreach (var caseId in cases)
            {
                // No quantity is passed, so the base class picks whole cases and skips cases
                // without inner cases.
                PickInvCase(caseId, null);
            }
        }

        private void CheckHasInvs(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]没有库存"), lpnId));
            }
        }

        private void CheckInvQtyUnused(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            // A single row with part of its quantity unavailable fails the whole LPN.
            if (invs.Any(n => n.INV_QTY != n.AVAILABLE_QTY))
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]库存被占用"), lpnId));
            }
        }

        private void CheckInvQtyAllStockup(List<SCM.WMS7.Model.Models.vinventory> invs, List<shipping_stockup_detail> stockups)
        {
            decimal invQty = invs.Sum(n => n.INV_QTY);
            // Outstanding stockup is STOCKUP_QTY minus PICKED_QTY; rows where either is null add
            // nothing. For example an LPN holding 50 against lines still needing 30 and 15 (total
            // 45) is rejected.
            decimal stockupPickQty = stockups.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY).GetValueOrDefault();
            if (invQty != stockupPickQty)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]库存量[{1}]不等于备货量[{2}]"), lpnId, invQty, stockupPickQty));
            }
        }

        private void CheckSkuUnique(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            // The message names the first SKU found that differs from the requested one.
            if (invs.Any(n => n.SKU_ID != skuId))
            {
                string difSkuId = invs.First(n => n.SKU_ID != skuId).SKU_ID;
                throw new BusinessException(string.Format(C.R("LPN[{0}]库存货品包含其它货品[{1}]"), lpnId, difSkuId));
            }
        }

        private void CheckMatchLot(List<SCM.WMS7.Model.Models.vinventory> invs, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotQuery)
        {
            // Applies the lot conditions in memory; if any row drops out, the LPN holds a lot the
            // stockup does not accept.
            if (invs.AsQueryable().Where(lotQuery).Count() != invs.Count)
            {
                throw new BusinessException(string.Format(C.R("LPN[{0}]备货批次不满足库存批次"), lpnId));
            }
        }

        private void CheckWholeCase(string caseId, string packId, decimal caseInvQty)
        {
            // Whether the quantity makes a whole case for the pack is decided by the case process.
            if (!invCaseProcess.IsWholeCase(packId, caseInvQty))
            {
                throw new BusinessException(string.Format(C.R("箱号[{0}]库存[{1}]不足一箱"), caseId, caseInvQty));
            }
        }
    }
}
