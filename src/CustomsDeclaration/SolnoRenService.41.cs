using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common.Queue;
using System.Linq;
using SCM.WMS.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
#if CANNOT_COMPILE // its other-WMS call (TmsRoute URL via BaseService.RequestMethod), FreeSql and the order-node MQ publisher are not in the tree
        private static void ShippingCancelPickSendMessage(IWmsWorkContext unity, List<string> shippingorderids, WHConfigQueryDTO wh, DTO_LOGIN_USER_INFO user, string userssid)
        {
            if (!StringHelper.IsEmpty(shippingorderids))
            {
                // Orders without an OUTBOUND_ID are never loaded.
                var models = unity.Resolve<CrudRepository<shipping_order>>().GetByQuery(q => shippingorderids.Contains(q.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(q.OUTBOUND_ID));
                foreach (var shippingmodel in models)
                {
                    // Only orders not yet partly picked are handled.
                    if (shippingmodel.ORDER_STATUS_SC < OrderStatus.PartPicked)
                    {
                        var shippingDto = new { shippingmodel.SHIPPING_ORDER_ID, shippingmodel.EXTERNAL_ORDER_ID, wh.WH_ID, Picked = OrderStatus.Picked, ReCheckedAC = 0 };
                        // Each order runs in its own background task, so this method returns
                        // before any fetch, update or publish finishes.
                        new ScopedTask(() =>
                        {
                            var iso = new { EXTERNAL_ORDER_ID = shippingmodel.EXTERNAL_ORDER_ID};
                            //获取大WMS返回数据
                            var xxdData = BaseService.RequestMethod.SyncPost<object, Dictionary<string, string>>(TmsRoute.getURL(TmsRoute.url_record_shipping_info), iso);
                            //获取大WMS里面的箱号字段
                            var trackNo = string.Empty;
                            // If the response has no TRACKING_NO entry, trackNo stays empty and
                            // the update is skipped.
                            foreach (var item in xxdData)
                            {
                                if (item.Key == "TRACKING_NO")
                                {
                                    trackNo = xxdData["TRACKING_NO"].ToString();
                                }
                            }

                            if (!string.IsNullOrEmpty(trackNo))
                            {
                                // Replenishment orders never get a seal number; the values are
                                // bound as parameters.
                                string updatesql = $"UPDATE taowms.shipping_order so SET so.SEALNO=?sealNo WHERE so.SHIPPING_ORDER_ID =?shippingOrderId AND so.ORDER_TYPE_VAS <> '{(int)ShippingOrderType.REPLENISHMENT}'";
                                unity.Repository.FreeSql.Ado.ExecuteNonQuery(updatesql, new { sealNo = trackNo, shippingOrderId = shippingmodel.SHIPPING_ORDER_ID });
                            }

                            // Published even when no tracking number came back, so the order is
                            // still marked picked without a seal number.
                            SCM.WMS7.Service.ShippingOrderService.OrderNodeStatusChangeMQPublisher(unity, shippingDto, userssid, user);
                        }).Start();
                    }

                }
            }
        }
#endif
    }
}
