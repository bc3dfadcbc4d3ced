/*
 * Sends a shipping order's details to the transport system as an order with one line per SKU.
 * CheckIsSync requires an open order, SO_UDF8 set to "Y" and at least one detail. Process first
 * checks that the transport-side order is still open. It then builds an OrderAndUdfDTO from the
 * order header and the grouped details and saves it through _client. UpdateOrderInfo marks the
 * send in SO_UDF9, and the order, details, lots and UDF values all come from the shared
 * _relatedData.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.TMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData
{
    public class SyncOrderDetailProcess : SyncDataBaseProcess
    {
        /// <summary>
        /// Read through _relatedData on every access, so each use sees whatever that object returns
        /// at that moment.
        /// </summary>
        private List<shipping_order_detail> Details
        {
            get { return _relatedData.GetDetails(); }
        }

        protected List<shipping_detail_lot> DetailLots
        {
            get { return _relatedData.GetDetailLots(); }
        }

        protected List<shipping_detail_udf> DetailUdfs
        {
            get { return _relatedData.GetDetailUdfs(); }
        }

        public SyncOrderDetailProcess(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
        }


        public override bool Process()
        {
            // A closed transport order does not throw. SO_UDF11 is set to "N", the reason goes
            // into SO_UDF12, and false is returned before anything is sent.
            if (!TmsOrderIsOpen())
            {
                ShippingUdf.SO_UDF11 = "N";
                ShippingUdf.SO_UDF12 = string.Format("{0}{1}{2}", C.R("发货订单"), _relatedData.OrderId, C.R("非开放状态"));
                return false;
            }
            // The warehouse id fills source location, salesman department and source country, and
            // the customer id doubles as the destination location. Null request dates become empty
            // strings.
            var result = new OrderAndUdfDTO()
            {
                ORDER_ID = Order.SHIPPING_ORDER_ID,
                ORDER_RELEASE_TYPE_PSC = Order.ORDER_TYPE_SC,
                RELEASE_FROM_TYPE_PSC = "10",
                CUSTOMER_ID = Order.CUSTOMER_ID,
                SRC_LOCATION_ID = WhId,
                DEST_LOCATION_ID = Order.CUSTOMER_ID,
                SALESMAN_DEPT = WhId,
                SALESMAN_NAME=Order.CREATED_BY,
                LATE_PICKUP_DATE = Order.REQUEST_SHIP_DATE == null ? "" : Order.REQUEST_SHIP_DATE.ToString(),
                CREATED_BY = Order.CREATED_BY,
                PLAN_SP_ID = Order.CARRIER_ID,
                PLAN_TM_ID = Order.TRANSPORT_MODE_ID,
                LATE_DELIVERY_DATE = Order.REQUEST_ARRIVAL_DATE == null ? "" : Order.REQUEST_ARRIVAL_DATE.ToString(),
                SRC_COUNTRY_CODE_ID = WhId,
                DEST_ADDRESS = Order.CUSTOMER_ADDRESS,
                DEST_COUNTY_ID = Order.CUSTOMER_COUNTY,
                DEST_CITY = Order.CUSTOMER_CITY,
                DEST_PROVINCE = Order.CUSTOMER_STATE,
                DEST_POST_CODE = Order.CUSTOMER_ZIP,
                DEST_CONTACT_NAME = Order.CUSTOMER_CONTACT,
                DEST_CONTACT_PHONE = Order.CUSTOMER_PHONE,
                DEST_EMAIL = Order.CUSTOMER_EMAIL,
                PLAN_TM_GID=Order.TRANSPORT_MODE_GID,
                OrderLines = Details.GroupBy(x=>x.SKU_ID).Select(x => new OrderLineDTO()
                {
                    PACKAGE_COUNT = x.Sum(y => y.ORDER_QTY).Value,
                    PACKAGE_COUNT_UOM = x.FirstOrDefault().PACK_ID,
                    PACKAGE_REMARK = x.FirstOrDefault().SKU_ID,
                    OrderLineItems = new List<OrderLineItemDTO>()
                    {
                        new OrderLineItemDTO()
                        {
                            // Each SKU group becomes one order line holding a single item.
                            // Quantities, volume and weights are summed over the group, while
                            // pack, name, dimensions, price and buyer PO come from its first
                            // detail. For example, two details of one SKU with ORDER_QTY 3 and 5
                            // give ORL_COUNT 8.
                            ITEM_ID = x.Key,
                            ITEM_NAME =x.FirstOrDefault().SKU_NAME,
                            ORL_COUNT = x.Sum(y=>y.ORDER_QTY).Value,
                            LENGTH =Convert.ToDecimal(x.FirstOrDefault().LENGTH),
                            WIDTH = Convert.ToDecimal(x.FirstOrDefault().WIDTH),
                            HEIGHT = Convert.ToDecimal(x.FirstOrDefault().HEIGHT),
                            OLI_VOLUME = Convert.ToDecimal(x.Sum(y=>y.VOLUME)),
                            OLI_WEIGHT = Convert.ToDecimal(x.Sum(y=>y.GROSS_WGT)),
                            OLI_NET_WEIGHT = Convert.ToDecimal(x.Sum(y=>y.NET_WGT)),
                            PRICE = Convert.ToDecimal(x.FirstOrDefault().UNIT_PRICE),
                            OLI_UDF1 = x.FirstOrDefault().BUYER_PO,
                            OLI_UDF2 = GetLot(x.Select(y=>y.LINE_ID).ToList()),
                            WEIGHT = x.Sum(y => y.ORIGINAL_QTY).Value
                        }
                    }
                }).ToList()
            };
            // An empty or null order number from the save counts as failure, which is logged and
            // returned as false.
            if (string.IsNullOrEmpty(_client.SaveOrderDetailInfo(result)))
            {
                Quantum.FrameWorkCore.Log.LogEx.LogError("同步失败,未返回订单号");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the lots whose LINE_ID is among the group's detail line ids and passes their
        /// distinct LOT_ATTR02 values to Plain with a comma separator.
        /// </summary>
        private string GetLot(List<decimal> lineIds)
        {
            return DetailLots.Where(x => lineIds.Contains(x.LINE_ID)).Select(x => x.LOT_ATTR02).Distinct().Plain(",");

        }
        /// <summary>
        /// The first run sets SO_UDF9 to "T", which SyncOrderHistoryProcess requires. A later run
        /// that finds "T" already there sets SO_UDF11 to "Y" and leaves SO_UDF9 unchanged.
        /// </summary>
        public override void UpdateOrderInfo()
        {
            if (ShippingUdf.SO_UDF9 =="T")
            {
                ShippingUdf.SO_UDF11 = "Y";
                return;
            }
            ShippingUdf.SO_UDF9 =  "T";
        }

        protected override void CheckIsSync()
        {
            CheckOrderStatusIsOpen();
          
            // With the null-conditional, a missing UDF record fails this check the same way as an
            // unconverted one.
            if (ShippingUdf?.SO_UDF8 != "Y")
            {
                throw new BusinessException(C.R("出库明细未转换"));
            }
            if (Details.IsEmpty())
            {
                throw new BusinessException(C.R("符合条件的出库明细为空"));
            }
        }

        /// <summary>
        /// Queries the transport side for the order with a matching ORDER_ID and uses the first
        /// result. A missing order throws a BusinessException, and only STATUS "10" counts as open.
        /// </summary>
        private bool TmsOrderIsOpen()
        {
            var searchParam = Common.CommonMethod.BuildSearchParameters(1, new[]
                {
                    new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
                {
                    Field = "ORDER_ID",
                    Method =  Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                    Value = _relatedData.OrderId
                } });
            var result = _client.GetOrderListByPage(searchParam).FirstOrDefault();
            if (result == null)
            {
                throw new BusinessException(C.R("发货订单" + _relatedData.OrderId + "不存在或已删除"));
            }     

            return result.STATUS == "10";
        }
    }
}
