/*
 * Builds shipping pick rows for manually confirmed stock-up of a VAS order by reusing the default
 * stock-up allocation process. It reports the PrepVasShippingOrder production type and widens the
 * base's tracked fields with the lot attributes that the VAS order's lines default. For each
 * stock-up line it finds the VAS order line the stock-up belongs to and lets the VAS allocation
 * data builder turn the chosen inventory into pick rows.
 */
using AutoMapper;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.Extention;
using SCM.Contract.WebApi;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Sys.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model;

namespace SCM.WMS7.Service.VAS.VasOrder.GenerateProcess
{
    /// <summary>
    /// 备货生成分配过程
    /// 此功能基本与生产单分配生成一致，使用生产单分配生成功能
    /// </summary>
    public class StockupManualGenerateShippingAllocateDetailProcess : DefaultStockupManualGenerateShippingAllocateDetailProcess
    {

        private VasOrderService vasOrderService;

        private IVasOrderRelatedData relatedData;

        private IWmsWorkContext wmsWorkContext;

        /// <summary>
        /// Cache for TrackFields; filled on first read and kept for the life of this instance.
        /// </summary>
        private List<string> trackFields;

        public StockupManualGenerateShippingAllocateDetailProcess(IVasOrderRelatedData relatedData,
            CacheRuleInfo cacheRuleInfo, CacheOwnerInfo cacheOwnerInfo,
            IWmsWorkContext wmsWorkContext,VasOrderService vasOrderService)
            : base(cacheRuleInfo,cacheOwnerInfo, wmsWorkContext)
        {
            this.relatedData = relatedData;
            this.wmsWorkContext = wmsWorkContext;
            this.vasOrderService = vasOrderService;
        }

        protected override ProductionType Type
        {
            get
            {
                return ProductionType.PrepVasShippingOrder;
            }
        }


        protected override List<string> TrackFields
        {
            get
            {
                // Built once: later reads return the same list even if the order's details change
                // afterwards.
                if (trackFields == null)
                {
                    trackFields = BuildTrackFields(base.TrackFields, GetForceLotField());
                }
                return trackFields;
            }
        }


        /// <summary>
        /// Lot-attribute defaults are taken from the first line of the order only, mapped to its
        /// edit DTO; the keys of those defaults are the forced lot fields.
        /// </summary>
        private List<string> GetForceLotField()
        {
            vas_order_detail detail=relatedData.GetDetails().FirstOrDefault();
            return vasOrderService.GetLotAttrDefault(Mapper.Map<vas_order_detail, VasOrderDetailEditDTO>(detail, new VasOrderDetailEditDTO())).Select(s => s.Key).ToList();
        }

        /// <summary>
        /// Pick rows of the VAS order line the stock-up line belongs to (its ORDER_LINE_ID).
        /// </summary>
        protected override List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> Builder(Dictionary<vinventory, decimal> vins, SCM.WMS7.DTO.Other.PackDetailKey packDetail, production_stockup_detail stock)
        {
            // Matches the stock-up row to its VAS line by LINE_ID; that line goes to the builder
            // along with the chosen inventory and the pack.
            vas_order_detail detail = relatedData.GetDetails().FirstOrDefault(d => d.LINE_ID == stock.ORDER_LINE_ID);
            return wmsWorkContext.Resolve<Common.Processor.AssemblyProcessor.DataBuilder.IVasOrderAllocateDataBuilder>().Builder(detail, vins, packDetail, stock);
        }

        public List<string> BuildTrackFields(List<string> trackFields, List<string> forceLotFields)
        {
            // LINQ Union keeps the base order and drops repeats: ["LOT01","LOT02"] with
            // ["LOT02","LOT03"] gives ["LOT01","LOT02","LOT03"].
            return trackFields.Union(forceLotFields).ToList();
        }
    }
}
