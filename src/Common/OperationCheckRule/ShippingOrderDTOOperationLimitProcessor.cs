/*
 * Turns shipping order ids into ShippingOrderEditDTO objects built from the shared shipping-order
 * cache, dropping ids whose order cannot be built. It does not override GetUnPassCalibrationIds.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Util;
using Quantum.Framework;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.OperationCheckRule
{
    public class ShippingOrderDTOOperationLimitProcessor: OperationLimitAbstratorProcessor<ShippingOrderEditDTO>
    {
        public ShippingOrderDTOOperationLimitProcessor(IWmsWorkContext unity, CrudRepositoryBase repo, CacheOwnerInfo cacheOwnerInfo, OpertaionLimitResult opertaionLimitResult) : base(unity, repo, cacheOwnerInfo, opertaionLimitResult)
        {
            this.shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        //出货指令会根据出货单来访问
        private CacheShippingOrderRelatedData shippingRelatedData;
        protected override string IdField => "SHIPPING_ORDER_ID";

        protected override List<ShippingOrderEditDTO> GetData(List<string> ids)
        {
            // The cache is filled once for all ids before the per-id Register calls read from it.
            shippingRelatedData.Fill(ids, new List<shipping_order>(), null, null, null, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>());
            // The filter keeps only ids for which BuildOrderDTO returns an order. Select registers
            // the id again before building, so it does not depend on state left by the filter, and
            // each kept id builds its DTO twice.
            return ids.Where(n =>
            {
                shippingRelatedData.Register(n);
                return shippingRelatedData.BuildOrderDTO() is not null;
            }).Select(n =>
           {

               shippingRelatedData.Register(n);
               return shippingRelatedData.BuildOrderDTO();
           }).ToList();
        }
    }
}
