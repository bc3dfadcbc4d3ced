/*
 * Stock-up variant of the detail inventory provider, which always records allocation rows. Its
 * allocation options carry the detail's order and line, the rotation rule and the current
 * SurplusQty. Recalc hands the inventory, the other stock-up details and the track fields to the
 * outbound function's StockVinventoryNew and writes each computed quantity into AVAILABLE_QTY.
 * CustomizedProcess re-applies the allocation strategy with the now reduced surplus before running
 * the processor's customization. SetOutboundFunctionService must be called before enumeration,
 * because Recalc goes through that function object.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Dapper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Service.Const;
using Quantum.FrameWorkCore.WebUI;
using System.Net.Http;
using SCM.WMS7.Service.Log;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Configuration.Environment;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.Extensions;
using Quantum.Framework.JsonConvert;
using SCM.WMS7.Service.Mobile.Handlers.Receive;
using Autofac.Core;
using Quantum.FrameWorkCore.EFEx.Extensions;
using SCM.WMS7.Service.AnalysisOptimize.SkuPieceLocOptimizeAdj;
using SCM.WMS7.DTO.Log;

namespace SCM.WMS7.Service.Inv.InvProvide
{
    public class ShippingOrderDetailStockupInvProvide : ShippingOrderDetailInvProvideBase, IShippingOrderDetailStockupInvProvide
    {
        public ShippingOrderDetailStockupInvProvide(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitofWork, SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData relatedData, SCM.WMS7.Service.Setting.AllocateRule.AllocateInvProcessor allocateInvProcessor) : base(unity, unitofWork, relatedData, allocateInvProcessor)
        {
        }

        /// <summary>
        /// Public wrapper that exposes the base class's protected ratio setter to callers holding
        /// this type.
        /// </summary>
        public void SetSkuReplaceInfo(SkuReplaceRatioQty allocationInfo)
        {
            base.SetSkuReplaceInfo(allocationInfo);
        }

        /// <summary>
        /// 当需要重新分配库存时，参考使用trackFields的配置
        /// </summary>
        public string[] TrackFields => stockupfieldList;

        /// <summary>
        /// 其他指定先进先出
        /// </summary>
        public List<shipping_stockup_detail> otherStockupInfo;

        /// <summary>
        /// 是否需要分配库存
        /// </summary>
        public override bool IsNeedAllocateInv => true;

        /// <summary>
        /// 库存分配，初始化分配库存的参数
        /// </summary>
        protected override AllocateInvOptions InitAllocateInvOptions()
        {
            // The base class calls this for every rule, so Qty is the surplus left after the
            // earlier rules.
            return new AllocateInvOptions
            {
                OrderId = this.Detail.SHIPPING_ORDER_ID,
                LineId = this.Detail.LINE_ID,
                RotationRuleId = rotationRuleId,
                Qty = base.SurplusQty
            };
        }

        /// <summary>
        /// 特殊设置其他指定先进先出
        /// </summary>
        /// <param name="otherStockupInfo">其他先进先出的信息</param>
        public void SetOtherStockups(List<shipping_stockup_detail> otherStockupInfo)
        {
            this.otherStockupInfo = otherStockupInfo;
        }
        private string[] stockupfieldList;

        /// <summary>
        /// 特殊先进先出
        /// </summary>
        /// <param name="stockupfields">新先进先出设置</param>
        public void SetStockRuleTrackFields(List<string> stockupfields)
        {
            // The list must not be null, because LINQ's ToArray throws ArgumentNullException on
            // it; until this is called, TrackFields returns null.
            this.stockupfieldList = stockupfields.ToArray();
        }

        private string packId;

        /// <summary>
        /// 重新计算库存分配的数量
        /// </summary>
        /// <param name="vinvenroryList">库存</param>
        /// <param name="key">配货规则</param>
        /// <returns>库存列表</returns>
        protected override List<vinventory> Recalc(List<vinventory> vinvenroryList, allocate_rule_detail key)
        {
            // A null result is treated as an empty map, so Recalc returns an empty list and the
            // rule yields nothing.
            return ((function.StockVinventoryNew(vinvenroryList, this.otherStockupInfo, stockupfieldList, true)
                ?? new Dictionary<string, Dictionary<vinventory, decimal>>())
                .SelectMany(n => n.Value))
                .Select(n =>
                {
                    // AVAILABLE_QTY is overwritten in place, so any reuse cache holding these
                    // objects sees the recalculated quantity too.
                    n.Key.AVAILABLE_QTY = n.Value; return n.Key;
                }).ToList();
        }

        protected override List<vinventory> CustomizedProcess(List<vinventory> vinvenroryList, allocate_rule_detail rule)
        {
            // This runs after allocation for the rule, so SurplusQty is already reduced by what
            // was just allocated; a null rule passes a null strategy id.
            this.allocateInvProcessor.SetAllocateStrategy(rule?.ALLOCATE_STRATEGY_ID, SurplusQty);
            return allocateInvProcessor.CustomizedProcessInv(vinvenroryList);
        }

        public void SetAllocatePackId(string packId)
        {
            this.packId = packId;
        }
    }
}
