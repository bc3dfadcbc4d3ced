/*
 * Creates the transport-side order header for a shipping order, without order lines. CheckIsSync
 * requires the order to be open and SO_UDF6 not already "Y". Process builds an OrderAndUdfDTO from
 * the order header and saves it through _client. UpdateOrderInfo then sets SO_UDF6 to "Y", so a
 * second attempt for the same order is rejected.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.TMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData
{
    public class SyncOrderProcess : SyncDataBaseProcess
    {
        public SyncOrderProcess(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override bool Process()
        {
            // Unlike the detail sync, the release type is fixed at "10" and the customer name is
            // sent as the destination name. Null request dates become empty strings.
            var result = new OrderAndUdfDTO()
            {
                ORDER_ID = Order.SHIPPING_ORDER_ID,
                ORDER_RELEASE_TYPE_PSC = "10",
                RELEASE_FROM_TYPE_PSC = "10",
                CUSTOMER_ID = Order.CUSTOMER_ID,
                SRC_LOCATION_ID = WhId,
                DEST_LOCATION_ID = Order.CUSTOMER_ID,
                SALESMAN_DEPT = WhId,
                SALESMAN_NAME=Order.CREATED_BY,
                LATE_PICKUP_DATE = Order.REQUEST_SHIP_DATE == null ? "" : Order.REQUEST_SHIP_DATE.ToString(),
                LATE_DELIVERY_DATE =Order.REQUEST_ARRIVAL_DATE==null?"":Order.REQUEST_ARRIVAL_DATE.ToString(),
                CREATED_BY = Order.CREATED_BY,
                PLAN_SP_ID =Order.CARRIER_ID,
                PLAN_TM_ID = Order.TRANSPORT_MODE_ID,
                DEST_LOCATION_NAME = Order.CUSTOMER_NAME,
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
            };
            // A null or empty order number from the save is treated as failure, so the error is
            // logged and false is returned.
            if (string.IsNullOrEmpty(_client.SaveOrderInfo(result)))
            {
                LogEx.LogError("同步失败,未返回订单号");
                return false;
            }  
            return true;
        }

        public override void UpdateOrderInfo()
        {
            // This flag is what CheckIsSync tests to block a duplicate header sync.
            ShippingUdf.SO_UDF6 = "Y";
        }

        protected override void CheckIsSync()
        {
            CheckOrderStatusIsOpen();
            // A missing UDF record passes this check, because the null-conditional yields null
            // rather than "Y".
            if (ShippingUdf?.SO_UDF6 == "Y")
            {
                throw new BusinessException(C.R("出库单已经同步TMS"));
            }
        }
    }
}
