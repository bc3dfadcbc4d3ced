/*
 * Recomputes outbound statuses for one shipping order after its picks change: first its equipment
 * lines, then the loads carrying the order, their status-history rows and, for loads in mode "10",
 * their shipping containers. Pick statuses come from the cached relatedData, while load,
 * load-detail, status-history and container rows are queried through the repository and changed in
 * place. ShippingOrderOperationNew is called with the shared unit of work after the equipment pass
 * and again for every order found on each load. No explicit save is made in this method itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Filter;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Dto.InBound;
using SCM.WMS7.DTO.Dto.Locations;
using SCM.WMS7.DTO.Dto.Outbound;
using SCM.WMS7.DTO.Dto.Receiving;
using SCM.WMS7.DTO.Dto.Reporting;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFUnitOfWork;
using SCM.WMS7.Service.Hubs;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// Both passes use the same picklist from relatedData, so load details from other orders on
        /// the same load find no pick here and keep their stored status.
        /// </summary>
        public void CheckUpdateEquAndLoadStatus(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData)
        {
            //通用方法
            OutboundCommonMethod commonMethod = unity.Resolve<OutboundCommonMethod>();
            //--工作单元
            UnitOfWorkWrap<scmwmsContext> unitWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            //--数据管理
            CrudRepositoryBase rep = unity.Resolve<CrudRepositoryBase>();
            //--用户
            DTO_LOGIN_USER_INFO currnetUser = UserContext.GetLoginUser();
            //发运订单
            List<shipping_pick_detail> picklist = relatedData.GetPicks();

            //更新设备状态 and load订单状态
            List<shipping_equipment_detail> equtdels = relatedData.GetShippingEquDetails();
            // When the order has no equipment details, both the equipment pass and its
            // ShippingOrderOperationNew call are skipped, and only the load pass runs.
            if (equtdels.Count > 0)
            {
                foreach (var equitem in equtdels)
                {
                    // Picks are tied to an equipment line by string match: PICK_UDF3 must equal
                    // the line's LINE_ID as text, and PICK_UDF4 must equal its EQUIPMENT_NO.
                    var pickslist = picklist.Where(f => f.SHIPPING_ORDER_ID == relatedData.OrderId && f.PICK_UDF3 == equitem.LINE_ID.ToString() && f.PICK_UDF4 == equitem.EQUIPMENT_NO).ToList();
                    if (pickslist != null && pickslist.Count > 0)
                    {
                        //没有关闭的拣货订单
                        var pickstatuslist = pickslist.Where(w => w.ORDER_STATUS_SC != CommonStatus.Closed).Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
                        // Closed picks are ignored and the rest are reduced to distinct status
                        // values; if every matching pick is closed, the list is empty and the
                        // equipment keeps its current status.
                        if (pickstatuslist.Count > 0)
                        {
                            // The checks run from most to least advanced, stop at the first match
                            // and rely on the numeric order of the OrderStatus values. For
                            // example, statuses {Picked, Shipped} fail this all-shipped test but
                            // hit the next one and give PartShipped. {Allocated, Picked} fall
                            // through to PartPicked, and a list holding only Allocated leaves the
                            // status unchanged.
                            if (pickstatuslist.Count == pickstatuslist.Where(w => w >= OrderStatus.Shipped).Count())
                            {
                                equitem.EQIPMENT_STATUS = OrderStatus.Shipped.ToString();
                                continue;
                            }
                            if (pickstatuslist.Count > 0)
                            {
                                // FirstOrDefault yields 0 when nothing matches, so any non-zero
                                // result means at least one open pick is past Picked.
                                if (pickstatuslist.FirstOrDefault(w => w > OrderStatus.Picked) != 0)
                                {
                                    //存在发运或部分发运状态，设置整个Equment部分发运
                                    equitem.EQIPMENT_STATUS = OrderStatus.PartShipped.ToString();
                                    continue;
                                }
                            }
                            if (pickstatuslist.Count > 0)
                            {
                                // This check is reached only when no status is past Picked, so an
                                // all-Picked list means every open pick is picked.
                                if (pickstatuslist.Count == pickstatuslist.Where(w => w == OrderStatus.Picked).Count())
                                {
                                    equitem.EQIPMENT_STATUS = OrderStatus.Picked.ToString();
                                    continue;
                                }
                            }
                            if (pickstatuslist.Count > 0)
                            {
                                // Any status past Allocated marks the equipment PartPicked,
                                // provided none is past Picked and not all are Picked.
                                if (pickstatuslist.FirstOrDefault(w => w > OrderStatus.Allocated) != 0)
                                {
                                    //存在拣货或部分拣货状态，设置整个Equment部分拣货
                                    equitem.EQIPMENT_STATUS = OrderStatus.PartPicked.ToString();
                                    continue;
                                }
                            }
                        }
                    }
                }
                //非锁机方式保存状态
                commonMethod.ShippingOrderOperationNew(relatedData.OrderId, string.Empty, "Outbound_000304", string.Empty, "Outbound_000305", unity, unitWrap.UnitOfWork, null, null, "SHIPPING_ORDER", unitWrap);
            }

            //车次Load订单
            List<load_order_detail> loaddtels = rep.GetByQuery<load_order_detail>(q => q.SHIPPING_ORDER_ID == relatedData.OrderId);
            // loaddtels holds only this order's details, but everything below works on whole
            // loads, including details of other orders on them.
            if (loaddtels.Count > 0)
            {
                List<string> loadids = loaddtels.Select(s => s.LOAD_ID).Distinct().ToList();
                List<load_order> loadlist = rep.GetByQuery<load_order>(q => loadids.Contains(q.LOAD_ID));
                List<load_order_detail> detailsList = rep.GetByQuery<load_order_detail>(q => loadids.Contains(q.LOAD_ID));
                // Only history rows already recorded with the Shipped status are fetched; they are
                // updated below, not created.
                List<load_status> loadstatuslist = rep.GetByQuery<load_status>(q => loadids.Contains(q.ORDER_ID) && q.STATUS == LoadOrderStatus.Shipped);
                foreach (var item in loadlist)
                {
                    // loadDetails is a deferred filter over the in-memory detailsList and is
                    // re-run on each use. That way the counts after the loop see the LOAD_STATUS
                    // changes it makes.
                    var loadDetails = detailsList.Where(w => w.LOAD_ID == item.LOAD_ID);
                    foreach (var detailitem in loadDetails)
                    {
                        var pickstatusdata = picklist.FirstOrDefault(f => f.PICK_ID == detailitem.PICK_ID);
                        // Only an exact Shipped pick status promotes a detail, and no detail is
                        // set back from Shipped here.
                        if (pickstatusdata != null && pickstatusdata.ORDER_STATUS_SC == OrderStatus.Shipped)
                        {
                            detailitem.LOAD_STATUS = LoadOrderStatus.Shipped.ToString();
                        }
                    }
                    var applydescdetailslist = loadDetails.Where(w => w.LOAD_STATUS == LoadOrderStatus.Shipped.ToString()).ToList();
                    // All details shipped marks the whole load Shipped, some shipped marks it
                    // PartShipped, and none leaves LOAD_STATUS as it was. Both changes stamp the
                    // current time as the actual ship date. Every load here came from at least one
                    // detail, so the all-shipped test never compares against zero.
                    if (applydescdetailslist.Count== loadDetails.Count())
                    {
                        item.LOAD_STATUS = LoadOrderStatus.Shipped.ToString();
                        item.ACTUAL_SHIP_DATE = DateTime.Now;
                    }
                    else if(applydescdetailslist.Count > 0)
                    {
                        item.LOAD_STATUS = LoadOrderStatus.PartShipped.ToString();
                        item.ACTUAL_SHIP_DATE = DateTime.Now;
                    }

                    var updatestatus = loadstatuslist.FirstOrDefault(f => f.ORDER_ID == item.LOAD_ID);
                    if (updatestatus != null)
                    {
                        if (item.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
                        {
                            // An existing begin time is kept unless it is missing or equals
                            // DateTime.MaxValue. The end time is set only once the load is fully
                            // shipped.
                            updatestatus.EXECUTE_B_DATE = updatestatus.EXECUTE_B_DATE.HasValue && updatestatus.EXECUTE_B_DATE != DateTime.MaxValue ? updatestatus.EXECUTE_B_DATE : DateTime.Now;
                            updatestatus.EXECUTE_E_DATE = DateTime.Now;
                            updatestatus.EXECUTE_BY = currnetUser.UserID;
                        }
                        else if (item.LOAD_STATUS == LoadOrderStatus.PartShipped.ToString())
                        {
                            updatestatus.EXECUTE_B_DATE = updatestatus.EXECUTE_B_DATE.HasValue && updatestatus.EXECUTE_B_DATE != DateTime.MaxValue ? updatestatus.EXECUTE_B_DATE : DateTime.Now;
                            updatestatus.EXECUTE_BY = currnetUser.UserID;
                        }
                        //--创建人创建时间
                        AutoFillModelData(updatestatus);
                    }

                    // Each order on the load is passed to ShippingOrderOperationNew, including the
                    // current one. The current order was already passed once after the equipment
                    // pass if it had equipment details.
                    var orderlist = loadDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    foreach (var orderid in orderlist)
                    {
                        commonMethod.ShippingOrderOperationNew(orderid, string.Empty, "Outbound_000306", string.Empty, "Outbound_000307", unity, unitWrap.UnitOfWork, null, null, "SHIPPING_ORDER", unitWrap);
                    }

                    // Containers are updated only for loads whose LOAD_MODE is "10".
                    if (item.LOAD_MODE == "10")
                    {
                        List<string> shippingcontainerids = loadDetails.Select(s => s.SHIPPING_CONTAINER_ID).Distinct().ToList();
                        if (shippingcontainerids != null && shippingcontainerids.Count > 0)
                        {
                            for (int i = 0; i < shippingcontainerids.Count; i++)
                            {
                                var scontid = shippingcontainerids[i];
                                shipping_container container = rep.GetByID<shipping_container>(scontid);
                                if (container != null)
                                {
                                    // Every container on the load takes the load's overall status,
                                    // not one derived from its own details. A load that is neither
                                    // Shipped nor PartShipped sets its containers to Load.
                                    if (item.LOAD_STATUS == LoadOrderStatus.Shipped.ToString())
                                    {
                                        container.STATUS = ShippingContainerStatus.Shipped;
                                    }
                                    else if (item.LOAD_STATUS == LoadOrderStatus.PartShipped.ToString())
                                    {
                                        container.STATUS = ShippingContainerStatus.PartShipped;
                                    }
                                    else
                                    {
                                        container.STATUS = ShippingContainerStatus.Load;
                                    }
                                    // Looks up the container's Shipped history row by container
                                    // ID; if there is none, only the container status changes.
                                    shipping_container_status containerstatus = rep.Get<shipping_container_status>(s => s.ORDER_ID == scontid && s.STATUS == ShippingContainerStatus.Shipped, false);
                                    //容器状态
                                    if (containerstatus != null)
                                    {
                                        // A PartShipped container gets a begin time but its end
                                        // time cleared, while a container reset to Load has all
                                        // three execution fields cleared.
                                        if (container.STATUS != ShippingContainerStatus.Load)
                                        {
                                            containerstatus.EXECUTE_B_DATE = containerstatus.EXECUTE_B_DATE.HasValue && containerstatus.EXECUTE_B_DATE != DateTime.MaxValue ? containerstatus.EXECUTE_B_DATE : DateTime.Now;
                                            if (container.STATUS == ShippingContainerStatus.Shipped)
                                            {
                                                containerstatus.EXECUTE_E_DATE = DateTime.Now;
                                            }
                                            else
                                            {
                                                containerstatus.EXECUTE_E_DATE = null;
                                            }
                                            containerstatus.EXECUTE_BY = currnetUser.UserID;
                                        }
                                        else
                                        {
                                            containerstatus.EXECUTE_B_DATE = null;
                                            containerstatus.EXECUTE_E_DATE = null;
                                            containerstatus.EXECUTE_BY = null;
                                        }
                                        AutoFillModelData(containerstatus);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
