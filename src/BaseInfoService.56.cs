/*
 * Reports available quantity per SKU for a case or LPN, and sends a shipping partner's destination
 * details on to an external order endpoint. GetSkuInvByLpnDataByLevel picks the case or LPN lookup
 * from the level. For a case, status-10 serial records choose the path: with serials, each SKU's
 * serial count is capped by the free quantity on its location rows; without them, free quantity is
 * summed per SKU. TMSUpdataOrder builds an OrderDTO that UpdateOrderDestLocation pushes, turning a
 * null or failed reply into a BusinessException.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<LFInvQuery> GetSkuInvByCaseData(string caseid)
        {
            var uod = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Whether any serial of this case has SERIAL_STATUS 10 decides between the serial
            // branch and the plain location sum below.
            var sidata = uod.DataContext.inv_serial.AsNoTracking().Where(w => w.CASE_ID == caseid && w.SERIAL_STATUS == 10).ToList();
            if (sidata.Any())
            {
                // Only rows with free quantity above zero are loaded. Free quantity is INV_QTY
                // less allocated, picked, putaway, hold and takeup, so INV 10, allocated 3 and
                // picked 2 leave 5.
                var locdata = uod.DataContext.inv_lot_loc_lpn_case.AsNoTracking().Where(w => w.CASE_ID == caseid && (w.INV_QTY - w.ALLOCATED_QTY - w.PICKED_QTY - w.PUTAWAY_QTY - w.HOLD_QTY - w.TAKEUP_QTY) > 0).ToList();
                // Each group's Count() is the number of status-10 serials for that SKU.
                var sddatalist = sidata.GroupBy(s => s.SKU_ID);
                var items = new List<LFInvQuery>();
                foreach (var item in sddatalist)
                {
                    var li = locdata.Where(w => w.SKU_ID == item.Key).ToList();
                    if (li.Any())
                    {
                        // Adds up the free quantity over every matching location row of this SKU.
                        var ssq = li.Sum(s => (s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY - s.HOLD_QTY - s.TAKEUP_QTY)).Value;
                        // Reports the smaller of serial count and free quantity: 4 serials against
                        // 3 free gives 3, while 2 serials against 3 free gives 2.
                        if (ssq >= item.Count())
                        {
                            items.Add(new LFInvQuery
                            { SKU_ID = item.Key, INV_QTY = item.Count(), IS_SERIAL = "Y" });
                        }
                        else
                        {
                            items.Add(new LFInvQuery
                            { SKU_ID = item.Key, INV_QTY = ssq, IS_SERIAL = "Y" });
                        }
                    }
                    else
                    {
                        // With no free location row for this SKU, the cap is zero, so zero is
                        // reported.
                        items.Add(new LFInvQuery
                        { SKU_ID = item.Key, INV_QTY = 0, IS_SERIAL = "Y" });
                    }
                }

                return items;
            }

            // Reached only when the case has no status-10 serials; the same free-quantity filter
            // is used, and rows are flagged IS_SERIAL "N".
            var locdata1 = uod.DataContext.inv_lot_loc_lpn_case.AsNoTracking().Where(w => w.CASE_ID == caseid && (w.INV_QTY - w.ALLOCATED_QTY - w.PICKED_QTY - w.PUTAWAY_QTY - w.HOLD_QTY - w.TAKEUP_QTY) > 0).ToList();
            if (locdata1.Any())
            {
                var data1 = locdata1.GroupBy(s => s.SKU_ID);
                var items = new List<LFInvQuery>();
                foreach (var item1 in data1)
                {
                    // One result per SKU, holding the summed free quantity of its rows.
                    items.Add(new LFInvQuery
                    { SKU_ID = item1.Key, INV_QTY = item1.Sum(s => (s.INV_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.PUTAWAY_QTY - s.HOLD_QTY - s.TAKEUP_QTY)).Value, IS_SERIAL = "N" });
                }

                return items;
            }

            // Neither serials nor free location rows exist for the case, so nothing is reported.
            return new List<LFInvQuery>();
        }

        public List<LFInvQuery> GetSkuInvByLpnDataByLevel(string id, string level)
        {
            // Level matching is exact and case-sensitive; any other value yields an empty list
            // rather than an error.
            switch (level)
            {
                case "LPN":
                    {
                        return GetSkuInvByLpnData(id);
                    };
                case "CASE":
                    {
                        return GetSkuInvByCaseData(id);
                    };
                default:
                    {
                        return new List<LFInvQuery>();
                    }
            }
        }

        /*
         *同步物流商信息到系统订单中去
         */
        public void TMSUpdataOrder(ShippingTradePartnerDto partnerDto)
        {
            var orderDto = new OrderDTO();
            // The request carries the current session's cookie id as its token.
            orderDto.token = UserContext.GetUserCookieSsid();
            var tMSDeliverGoodsOrderReqeustDTO = new TMSDeliverGoodsOrderReqeustDTO();
            // Partner fields map one to one onto the request: external order id becomes C_ORDER_NO
            // and the customer fields become destination contact and address.
            tMSDeliverGoodsOrderReqeustDTO.DOMAIN_NAME = partnerDto.DOMAIN_NAME;
            tMSDeliverGoodsOrderReqeustDTO.C_ORDER_NO = partnerDto.EXTERNAL_ORDER_ID;
            tMSDeliverGoodsOrderReqeustDTO.ORDER_RELEASE_TYPE_PSC = partnerDto.ORDER_TYPE_PSC;
            tMSDeliverGoodsOrderReqeustDTO.DEST_CONTACT_NAME = partnerDto.CUSTOMER_CONTACT;
            tMSDeliverGoodsOrderReqeustDTO.DEST_CONTACT_PHONE = partnerDto.CUSTOMER_PHONE;
            tMSDeliverGoodsOrderReqeustDTO.DEST_PROVINCE = partnerDto.CUSTOMER_STATE;
            tMSDeliverGoodsOrderReqeustDTO.DEST_CITY = partnerDto.CUSTOMER_CITY;
            tMSDeliverGoodsOrderReqeustDTO.DEST_COUNTY_ID = partnerDto.CUSTOMER_COUNTY;
            tMSDeliverGoodsOrderReqeustDTO.DEST_ADDRESS = partnerDto.CUSTOMER_ADDRESS;
            orderDto.data = tMSDeliverGoodsOrderReqeustDTO;
            UpdateOrderDestLocation(orderDto);
        }

        /// <summary>
        /// 推送订单目的地信息至定制接口
        /// </summary>
        /// <param name="requestDTO"></param>
        private void UpdateOrderDestLocation(OrderDTO requestDTO)
        {
            // The target base URL comes from the configured "SCM.WMS7.Apis" URL with that segment
            // replaced by the customization site path.
            var client = new SCM.WMS7.Proxy.ServiceClient(QuantumFrameWorkCoreConfig.GetApiUrl("SCM.WMS7.Apis").Replace("SCM.WMS7.Apis", "SCM.Customization/DORVARO.WebUI"));
            var stepData = client.Push<ApiResult, OrderDTO>("DORVAROSaveOrderInfo/UpdateOrderDestLocation", requestDTO);

            // A null reply is treated as failure; the message is formatted with order number and
            // release type.
            if ((object)stepData == null)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000148"),requestDTO.data.C_ORDER_NO,requestDTO.data.ORDER_RELEASE_TYPE_PSC));
            }
            // A reply with flag false also fails, and its msg is appended to the error text.
            if (!stepData.flag)
            {
                throw new BusinessException(string.Format(C.R("CustomizationWebApiService_000149"),requestDTO.data.C_ORDER_NO,requestDTO.data.ORDER_RELEASE_TYPE_PSC, stepData.msg));
            }
        }
    }
}
