/*
 * Template for turning one pick request into quantities per stockup line of a shipping order.
 * GetProcessData finds the order's unfinished stockup lines for the SKU, location and lot,
 * narrowed further by AppendStockupSearch, and returns an empty list when there are none or the
 * order is not found. Otherwise it runs the subclass steps in a fixed order: load inventory,
 * derive the picked quantity, validate, split the quantity over stockup lines, set the pick UDF
 * and record the case pick. Later stages use the interface members, which hand out the same UDF
 * object for every line and an inventory assigner built from the loaded rows. Init must run before
 * GetProcessData, since it registers the order whose id the stockup query uses.
 */
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    public abstract class StockupPickGenerateDataProcessBase:IGenerateShippingStockupDetail, IShippingStockupDetailExtra
    {
        protected Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        protected SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData shippingRelatedData;
        protected InvCaseProcess invCaseProcess;
        protected string skuId;
        /// <summary>
        /// Optional; when set, picks apply to this inner case and its id is written into the pick
        /// UDF.
        /// </summary>
        protected string innerCaseId;
        private LotAttributeEditDTO lot;
        protected string loc;
        /// <summary>
        /// Handed out for every stockup line by GetExtraUdf; SetPickUdf writes into this same
        /// object.
        /// </summary>
        public SCM.WMS7.DTO.Api.UDFSettingDTO pickUdf;
        /// <summary>
        /// Rebuilt on each GetProcessData call from the loaded inventory; null until a call gets
        /// past the empty-stockup check.
        /// </summary>
        private SCM.WMS7.Service.Inv.AssignInvDefault assignInv;
        
        public StockupPickGenerateDataProcessBase(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
            InvCaseProcess invCaseProcess,
            SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData shippingRelatedData)
        {
            this.repo = repo;
            this.shippingRelatedData = shippingRelatedData;
            this.invCaseProcess = invCaseProcess;
        }

        protected void Init(string shippingOrderId, string skuId, LotAttributeEditDTO lot, string loc, string innerCaseId, UDFSettingDTO udf)
        {
            this.skuId = skuId;
            this.lot = lot;
            this.loc = loc;
            this.innerCaseId = innerCaseId;
            this.pickUdf = udf;
            // Registers the order in the shared cache, from which GetProcessData reads OrderId and
            // GetOrder.
            shippingRelatedData.Register(shippingOrderId, null);
        }

        public List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> GetProcessData()
        {
            // Lot attributes become query conditions, applied to stockup lines here and passed to
            // subclasses for inventory.
            var lotQuery = CommonMethod.BuildConditionItems(lot, null, true);
            // Only lines not yet fully stocked up, New or PartStockup, can receive picks.
            List<int> uncompletedStockupStatus = new List<int>()
            {
                OrderStockupStatus.New, OrderStockupStatus.PartStockup
            };
            var stockups = AppendStockupSearch(repo.GetQueryableByQuery<shipping_stockup_detail>(n => n.SHIPPING_ORDER_ID == shippingRelatedData.OrderId && uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC) && n.SKU_ID == skuId && n.LOC == loc, false).Where(lotQuery)).ToList();
            // Nothing to pick is not an error: no inventory is loaded, no check runs and no case
            // is picked.
            if (stockups.Count == 0 || shippingRelatedData.GetOrder() == null)
            {
                return new List<RepeatKeyValuePair<shipping_stockup_detail, decimal>>();
            }
            var invs = GetVinventories(lotQuery);
            // SetPickedQty precedes Validate so the checks see the final quantity; Validate
            // precedes the UDF and case-pick steps, so a failed check throws before either changes
            // anything.
            SetAssignInv(invs);
            SetPickedQty();
            Validate(lotQuery, invs, stockups);
            var stockupQtyDatas = CalcStockupQty(stockups);
            SetPickUdf();
            PickInvCase();
            return stockupQtyDatas;
        }

        private void SetAssignInv(List<vinventory> invs)
        {
            // A new assigner on each call, so inventory from an earlier call is not reused.
            assignInv = new AssignInvDefault();
            assignInv.SetVinventories(invs);
        }

        /// <summary>
        /// 设置拣货量
        /// </summary>
        protected virtual void SetPickedQty()
        {
            
        }

        protected abstract List<vinventory> GetVinventories(QueryModel lotQuery);

        /// <summary>
        /// Adds no condition by default; subclasses override this to narrow the stockup search.
        /// </summary>
        protected virtual IQueryable<shipping_stockup_detail> AppendStockupSearch(IQueryable<shipping_stockup_detail> search)
        {
            return search;
        }

        /// <summary>
        /// 设置拣货UDF
        /// </summary>
        private void SetPickUdf()
        {
            // Without an inner case id, UDF3 keeps the value the caller supplied.
            if (!string.IsNullOrEmpty(innerCaseId))
            {
                pickUdf.UDF3 = innerCaseId;
            }
        }

        protected abstract void Validate(QueryModel lotQuery, List<vinventory> invs, List<shipping_stockup_detail> stockups);

        /// <summary>
        /// 计算备货单拣货量
        /// </summary>
        /// <param name="stockups"></param>
        /// <returns></returns>
        protected abstract List<RepeatKeyValuePair<shipping_stockup_detail, decimal>> CalcStockupQty(List<shipping_stockup_detail> stockups);

        protected abstract void PickInvCase();

        /// <summary>
        /// Cases without inner cases need no case-register update; otherwise the whole case is
        /// picked, or the inner case by pickedQty, where null counts as zero.
        /// </summary>
        protected void PickInvCase(string caseId, decimal? pickedQty)
        {
            if (!invCaseProcess.HasInnerCase(caseId))
            {
                return;
            }
            if (string.IsNullOrEmpty(innerCaseId))
            {
                invCaseProcess.PickByCase(caseId);
            }
            else
            {
                invCaseProcess.Pick(innerCaseId, pickedQty.GetValueOrDefault());
            }
        }

        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<SCM.WMS7.Model.Models.shipping_stockup_detail, decimal> stockup)
        {
            // Adds no extra inventory condition per stockup line.
            return null;
        }

        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Returns the same object for every line, carrying the inner case id in UDF3 when one
            // was given.
            return pickUdf;
        }

        /// <summary>
        /// Assigner built from the rows GetVinventories returned in the last GetProcessData call.
        /// </summary>
        public IAssignInv AssignInv
        {
            get
            {
                return assignInv;
            }
        }

        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
        }

        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            // Supplies no pack detail.
            return null;
        }
    }
}
