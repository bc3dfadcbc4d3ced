/*
 * Processes VAS shipping orders: it runs the common checks and strategy under the
 * PrepVasShippingOrder type and adds forced lot fields to the tracked fields taken from the
 * stock-up rule.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public class VasOrderStockupProcessor : OrderStockupProcessorBase
    {
        private List<string> forceLotFields;
        private List<string> trackFields;

        protected override ProductionType Type => ProductionType.PrepVasShippingOrder;

        public VasOrderStockupProcessor(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, CacheRuleInfo ruleInfo, CacheSysSetting sysSetting) : base(workContext, ownerInfo, ruleInfo, sysSetting)
        {
           
        }

        /// <summary>
        /// Cached on first read; SetForceLotFields must be called before that, which the factory's
        /// Create always does.
        /// </summary>
        protected override List<string> TrackFields
        {
            get
            {
                if (trackFields == null)
                {
                    trackFields = BuildTrackFields(base.TrackFields);
                }
                return trackFields;
            }
        }

        /// <summary>
        /// 构造追踪的字段
        /// </summary>
        /// <param name="trackFields">追踪字段</param>
        public List<string> BuildTrackFields(List<string> trackFields)
        {
            // Union drops duplicates: rule fields A and B with forced fields B and C give A, B and
            // C.
            return trackFields.Union(this.forceLotFields).ToList();
        }

        public void SetForceLotFields(List<string> forceLotFields)
        {
            this.forceLotFields = forceLotFields;
        }
    }
}
