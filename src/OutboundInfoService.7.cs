/*
 * Cancels picking for shipping equipment records and splits shipping order detail lines, returning
 * one or more SyncResult entries that report each item as "Y" or "N". CancelEquipmentPicked loads
 * the requested equipment details and their orders in one pass each. For each GUID it checks the
 * detail, cancels the picked rows per order line inside a database transaction, sets the equipment
 * status to Review and releases the order. A failure for one GUID becomes an "N" result and the
 * loop moves on to the next. SplitShippingOrderDetail hands each order to an overload, then
 * releases the first order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Message.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CommonMessage;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Transactions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IService.IOutboundInfoService
    {
        public List<SyncResult> CancelEquipmentPicked(List<string> equGuids, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            var result = new List<SyncResult>();
            // With no context passed in, one is built by UnityTool, which receives wh by ref.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var pickProcessor = new PickProcessor(unity);
            var crudService = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Every requested detail is fetched at once so the loop below can look each GUID up in
            // memory.
            var equDetails = crudService.GetByQuery<shipping_equipment_detail>(w => equGuids.Contains(w.GUID), true);
            var orderIds = equDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray();
            var orders = crudService.GetByQuery<shipping_order>(s => orderIds.Contains(s.SHIPPING_ORDER_ID), true);
            foreach (var guid in equGuids)
            {
                try
                {
                    // Any exception raised while handling this GUID, including one caused by a
                    // GUID missing from equDetails, is caught below and reported as "N".
                    var shippingEquDetail = equDetails.FirstOrDefault(s => s.GUID == guid);
                    CheckCancelPicked(unity, orders, shippingEquDetail);
                    // Pick rows are tied to an equipment line through PICK_UDF3, which holds the
                    // line id as text, and PICK_UDF4, which holds the equipment number.
                    var pickUdf3 = shippingEquDetail.LINE_ID.ToString();
                    var pickUdf4 = shippingEquDetail.EQUIPMENT_NO;
                    var pickDetails = crudService.GetByQuery<shipping_pick_detail>(s => s.SHIPPING_ORDER_ID == shippingEquDetail.SHIPPING_ORDER_ID && s.PICK_UDF3 == pickUdf3 && s.PICK_UDF4 == pickUdf4 && s.PICKED_QTY > 0, true);
                    // If no rows have PICKED_QTY above zero, no transaction is opened, yet the
                    // GUID is still reported "Y" and the order is released.
                    if (pickDetails.Count > 0)
                    {
                        var groupPickDetails = pickDetails.GroupBy(s => s.ORDER_LINE_ID ?? 0);
                        using (var transaction = uow.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                foreach (var pickDetail in groupPickDetails)
                                {
                                    pickProcessor.SetProcessData(shippingEquDetail.SHIPPING_ORDER_ID, pickDetail.Key, true, true);
                                    pickProcessor.Cancel(pickDetail.ToList());
                                }

                                shippingEquDetail.EQIPMENT_STATUS = ShippingEquipmentStatus.Review;
                                // The unit of work saves the status change and the processor's
                                // changes before the transaction commits, so a rollback undoes
                                // both.
                                uow.Commit(true);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                throw ex;
                            }
                        }
                    }

                    result.Add(new SyncResult { WH_ID = "", DATA_ID = guid, DATA_LINE_ID = shippingEquDetail.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = C.R("VAS_000002") });

                    //釋放出貨訂單
                    ShippingOrderOperationNew(shippingEquDetail.SHIPPING_ORDER_ID, "OutboundInfoService_000285", string.Empty, "OutboundInfoService_000301", "SHIPPING_ORDER");
                }
                catch (Exception ex)
                {
                    // The line id is "0" here because the equipment detail may not have been
                    // found.
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = guid, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }


        public List<SyncResult> SplitShippingOrderDetail(OrderDetailActionRequest shippingOrder)
        {
            var result = new List<SyncResult>();
            // An empty Orders list returns an empty result and releases nothing.
            if (shippingOrder.Orders.Count > 0)
            {
                
                foreach (var item in shippingOrder.Orders)
                {
                    result.AddRange(SplitShippingOrderDetail(item.OrderId, item.LineIds));
                }

                //釋放出貨訂單
                ShippingOrderOperationNew(shippingOrder.Orders[0].OrderId, "OutboundInfoService_000032", string.Empty, "OutboundInfoService_000316", "SHIPPING_ORDER");
            }
            return result;
        }
    }
}
