/*
 * Reports the actually shipped quantities and weights of a shipping order to the transport open
 * API, grouped by SKU. CheckIsSync allows this only when SO_UDF9 is "T", the mark left by
 * SyncOrderDetailProcess. After a sync, UpdateOrderInfo sets SO_UDF9 to "Y", so the same check
 * then rejects a repeat.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.ThirdParty;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData
{
    public class SyncOrderHistoryProcess : SyncDataBaseProcess
    {
        private TMSOpenApiServiceClient _apiClient;

        public SyncOrderHistoryProcess(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            _apiClient = new TMSOpenApiServiceClient();
        }
        protected List<shipping_detail_history> DetailHistorys
        {
            get { return _relatedData.GetShippingHistoryDetails(); }
        }

      
        public override bool Process()
        {  
            // Order.SO_UDF10 is the request's first argument. Each SKU becomes one item with a
            // single bin keyed by that SKU, and the computed weight is passed for both weight
            // arguments.
            var request = new DcsShipmentAPI(Order.SO_UDF10,
                new ShipmentAPI[]
                {
                    new ShipmentAPI(Order.SHIPPING_ORDER_ID,DetailHistorys.GroupBy(x=>x.SKU_ID).Select(x=>
                    {
                        var shipQty  = x.Sum(y => y.SHIPPED_QTY).Value;
                        var weight = GetWeight(x.ToList());
                        return new ItemAPI(shipQty,x.FirstOrDefault().PACK_ID,weight,weight,new BinAPI[]{ new BinAPI(x.Key,shipQty,weight,weight)  });
                    }).ToArray())
                });
            // Any exception from the API call is logged at info level and reported as false
            // instead of being rethrown.
            try
            {
                _apiClient.UpdateShipmentActualLoading(request);
            }
            catch (Exception ex)
            {
                LogEx.LogInfo(ex.Message);
                return false;
            }

            return true;
        }

        public override void UpdateOrderInfo()
        {
            ShippingUdf.SO_UDF9 = "Y";
        }

        protected override void CheckIsSync()
        {
            var udf = _relatedData.GetUdf();
            if (udf.SO_UDF9 != "T")
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("出库单不满足同步发货明细的条件"));
            }
        }

        /// <summary>
        /// For each history row, LOT_ATTR03 and LOT_ATTR04 are parsed from strings and combined
        /// with SHIPPED_QTY by GetDecMultiply, and the per-row results are summed.
        /// </summary>
        private decimal GetWeight(List<shipping_detail_history> detailHistorys)
        {
            return detailHistorys.Sum(x => Common.CommonMethod.GetDecMultiply(new decimal?[]{Common.CommonMethod.ConvertString2Decimal(x.LOT_ATTR03),Common.CommonMethod.ConvertString2Decimal(x.LOT_ATTR04),x.SHIPPED_QTY}));
        }
    }
}
