/*
 * Generates pick allocations for one case during stockup picking. The caller sets it up through
 * the public Init. The base GetProcessData then drives the overrides in a fixed order: inventory
 * for this case, SKU and location; SetPickedQty, which derives the quantity from the case packing
 * when none was supplied; Validate, which checks that quantity against inventory, outstanding
 * stockup and inner-packing rules; CalcStockupQty, which spreads it over stockup lines in list
 * order; and PickInvCase. Exceute, from IDataProcessor, copies the target LPN onto the lpn_detail
 * of the case. State moves between steps through the fields Init sets.
 */
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public class StockupPickByCaseGenerateDataProcess:StockupPickGenerateDataProcessBase, IDataProcessor<shipping_pick_detail>
    {
        /// <summary>
        /// Case whose inventory is picked; also the key for the inner-case lookups, the
        /// pack-quantity lookup and the lpn_detail changed by Exceute.
        /// </summary>
        private string caseId;
        /// <summary>
        /// Null means the caller left the quantity to be derived from the case packing.
        /// </summary>
        private decimal? pickedQty;
        /// <summary>
        /// Captured in Init before SetPickedQty fills pickedQty, so CheckCaseQty can still tell a
        /// derived quantity from a supplied one.
        /// </summary>
        private bool isCalcQty;
        /// <summary>
        /// Only its LPN_ID is read, by Exceute.
        /// </summary>
        private InvKeyDTO toInv;

        public StockupPickByCaseGenerateDataProcess(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, 
            InvCaseProcess invCaseProcess,
            SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData shippingRelatedData)
            : base(repo, invCaseProcess, shippingRelatedData)
        {
        }

        public void Init(string shippingOrderId, string skuId, SCM.WMS7.DTO.Query.LotAttributeEditDTO lot, string loc, string caseId, string innerCaseId, decimal? pickedQty, UDFSettingDTO udf, InvKeyDTO toInv)
        {
            // The base Init stores SKU, lot, location, inner case and UDF and registers the
            // shipping order that GetProcessData later reads.
            Init(shippingOrderId, skuId, lot, loc, innerCaseId, udf);
            this.caseId = caseId;
            this.pickedQty = pickedQty;
            this.isCalcQty = !pickedQty.HasValue;
            this.toInv = toInv;
        }

        protected override List<SCM.WMS7.Model.Models.vinventory> GetVinventories(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotQuery)
        {
            // Inventory is limited to this case, SKU and location, then to the lot conditions
            // built by the base class; an empty result fails CheckHasInvs.
            return repo.GetQueryableByQuery<SCM.WMS7.Model.Models.vinventory>(n => n.CASE_ID == this.caseId && n.SKU_ID == this.skuId && n.LOC == this.loc, false).Where(lotQuery).ToList();
        }

        protected override void Validate(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel lotQuery, List<SCM.WMS7.Model.Models.vinventory> invs, List<shipping_stockup_detail> stockups)
        {
            // Runs after SetPickedQty, so pickedQty is set whether it was supplied or derived;
            // invs.First() below is only reached after CheckHasInvs has ensured at least one row.
            CheckPickedQty();
            CheckHasInvs(invs);
            CheckInvQtyEnough(invs);
            CheckStockupQtyEnough(stockups);
            string packId = invs.First().PACK_ID;
            // Case and inner-case packing rules apply only when the pack of the first inventory
            // row has inner packaging.
            if (invCaseProcess.HasInnerCaseByPackId(packId))
            {
                CheckCaseExists();
                CheckInnerCaseExists();
                CheckInnerMatchCase();
                CheckCasePickQtyMustWholePackage(invs);
                CheckCaseQty();
            }
        }

        protected override void PickInvCase()
        {
            // Passes this case and its quantity, so an inner-case pick consumes exactly pickedQty
            // while a pick without an inner case id takes the whole case.
            PickInvCase(caseId, pickedQty);
        }

        protected override void SetPickedQty()
        {
            if (!isCalcQty)
            {
                return;
            }
            // A whole-case pick takes the case pack quantity, an inner-case pick the inner-case
            // pack quantity; for example a case packed as 24 with no inner case id gets pickedQty
            // 24.
            if (string.IsNullOrEmpty(innerCaseId))
            {
                pickedQty = invCaseProcess.GetCasePackQtyByCase(caseId);
            }
            else
            {
                pickedQty = invCaseProcess.GetInnerCasePackQtyByCase(caseId);
            }
            // A zero pack quantity would give an empty pick, so it is rejected as a packing setup
            // error.
            if (pickedQty == 0)
            {
                throw new BusinessException("包装[" + invCaseProcess.GetPackId(caseId) + "]数量设置有误");
            }
        }

        /// <summary>
        /// 拣货量校验
        /// </summary>
        private void CheckPickedQty()
        {
            // Rejects supplied quantities of zero or below.
            if (pickedQty <= 0)
            {
                throw new BusinessException("拣货量必须大于0");
            }
        }

        /// <summary>
        /// 库存量校验
        /// </summary>
        /// <param name="invs"></param>
        private void CheckInvQtyEnough(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            // Sums every inventory row of the case, so a case split over several rows is compared
            // as one total.
            var hasInvQty = invs.Sum(n => n.INV_QTY);
            if (hasInvQty < pickedQty.Value)
            {
                throw new BusinessException(string.Format(C.R("库存量[{0}]小于拣货量[{1}]"), hasInvQty, pickedQty));
            }
        }

        /// <summary>
        /// 备货量校验
        /// </summary>
        /// <param name="stockups"></param>
        private void CheckStockupQtyEnough(List<SCM.WMS7.Model.Models.shipping_stockup_detail> stockups)
        {
            // Outstanding pickable quantity over all matching stockup lines; passing this lets
            // CalcStockupQty place the whole picked quantity.
            var stockupQty = stockups.Sum(n => n.GetCanPickQty());
            if (stockupQty < pickedQty.Value)
            {
                throw new BusinessException(string.Format(C.R("备货量[{0}]小于拣货量[{1}]"), stockupQty, pickedQty));
            }
        }

        /// <summary>
        /// Greedy split in list order: each line takes the smaller of its pickable quantity and
        /// what is left. With pickedQty 10 and lines able to take 4, 3 and 8, the result is 4, 3
        /// and 3.
        /// </summary>
        protected override List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> CalcStockupQty(List<shipping_stockup_detail> stockups)
        {
            var hasPickQty = pickedQty.Value;
            List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> stockupQtyDatas = new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();
            foreach (var data in stockups)
            {
                // Once the quantity is used up, later lines get no entry.
                if (hasPickQty == decimal.Zero)
                {
                    break;
                }
                decimal pickQty = Math.Min(data.GetCanPickQty(), hasPickQty);
                stockupQtyDatas.Add(new RepeatKeyValuePair<shipping_stockup_detail, decimal>(data, pickQty));
                hasPickQty -= pickQty;
            }
            return stockupQtyDatas;
        }

        private void CheckHasInvs(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            if (invs.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("箱号[{0}]没有库存"), caseId));
            }
        }

        private void CheckCaseExists()
        {
            // An empty case id, or one unknown to case management, fails.
            if (string.IsNullOrEmpty(caseId))
            {
                throw new BusinessException(string.Format(C.R("箱号不能为空")));
            }
            var caseData = invCaseProcess.Get(caseId);
            if (caseData == null)
            {
                throw new BusinessException(string.Format(C.R("箱码管理中不存箱号[{0}]"), caseId));
            }
        }

        private void CheckInnerCaseExists()
        {
            // Inner-case checks are skipped when no inner case id is given.
            if (string.IsNullOrEmpty(innerCaseId))
            {
                return;
            }
            var innerCase = invCaseProcess.GetInner(innerCaseId);
            if (innerCase == null)
            {
                throw new BusinessException(string.Format(C.R("箱码管理中不存内包装箱号[{0}]"), innerCaseId));
            }
        }

        private void CheckInnerMatchCase()
        {
            if (string.IsNullOrEmpty(innerCaseId))
            {
                return;
            }
            // The inner case must belong to this case, found through the parent case id of the
            // inner case.
            if (invCaseProcess.GetCaseId(invCaseProcess.GetInner(innerCaseId)) != caseId)
            {
                throw new BusinessException(string.Format(C.R("箱码管理中内包装箱号[{0}]和箱号不匹配[{1}]"), innerCaseId, caseId));
            }
        }

        private void CheckCasePickQtyMustWholePackage(List<SCM.WMS7.Model.Models.vinventory> invs)
        {
            // Only a whole-case pick must equal the inventory exactly; a case holding 24 with
            // pickedQty 20 is rejected.
            if (!string.IsNullOrEmpty(innerCaseId))
            {
                return;
            }
            var hasInvQty = invs.Sum(n => n.INV_QTY);
            if (hasInvQty != pickedQty)
            {
                throw new BusinessException(string.Format(C.R("箱号[{0}]库存量[{1}]不等于拣货量[{2}]"), caseId, hasInvQty, pickedQty));
            }
        }

        private void CheckCaseQty()
        {
            // A derived quantity already comes from the pack setup, so only supplied quantities
            // are checked, and only for cases that have inner cases.
            if (isCalcQty)
            {
                return;
            }
            if (!invCaseProcess.HasInnerCase(caseId))
            {
                return;
            }
            if (string.IsNullOrEmpty(innerCaseId))
            {
                // A whole-case pick must equal the case pack quantity.
                decimal expectedQty = invCaseProcess.GetCasePackQtyByCase(caseId);
                if (pickedQty != expectedQty)
                {
                    throw new BusinessException(string.Format(C.R("拣货量[{0}]必须等于箱包装数量[{1}]"), pickedQty, expectedQty));
                }
            }
            else
            {
                // An inner-case pick may be partial but cannot exceed what the inner case still
                // holds.
                var innerCaseQty = invCaseProcess.GetSurplusInnerCaseQty(innerCaseId);
                if (pickedQty > innerCaseQty)
                {
                    throw new BusinessException(string.Format(C.R("拣货量[{0}]不能大于内包装库存数量[{1}]"), pickedQty, innerCaseQty));
                }
            }
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            // Changes nothing when the case has no lpn_detail or no target LPN id is given.
            var lpnDetail = GetByCaseId(caseId);
            if (lpnDetail != null)
            {
                if (!string.IsNullOrEmpty(toInv?.LPN_ID))
                {
                    lpnDetail.TO_LPN_ID = toInv?.LPN_ID;
                }
            }
        }
        /// <summary>
        /// Fetches the lpn_detail whose CASE_ID matches, through the repository.
        /// </summary>
        private lpn_detail GetByCaseId(string caseId)
        {
            return repo.Get<lpn_detail>(n => n.CASE_ID == caseId, false);
        }
    }
}
