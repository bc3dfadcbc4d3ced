/*
 * Works out the status code of an outbound order line or a pick line from its shipped, reviewed,
 * picked and allocated quantities. Each method tests the furthest stage first, shipped, then
 * loading, reviewed, picked and allocated, and returns on the first test that matches. A method's
 * own result is therefore decided by the order of its tests. Callers can pass rows they have
 * already loaded, and the class field _relatedData can supply the shipping_process and pick rows,
 * so fewer queries run. The order-loading codes can come only from the two entity-based methods,
 * and only when IsProcessLoadFlow is true for the owner and the order's shipping_process has
 * IS_ORDER_LOADING "Y".
 */
using Autofac;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Infrastructure;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.WebApi;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Params;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Update;
using Newtonsoft.Json;
using Quantum.Framework.IModule;
using SCM.WMS7.Service.Config;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 获取Order订单状态
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lineid"></param>
        /// <param name="unity"></param>
        /// <param name="shippingOrderDetail">订单明细，可选参数（尽量传递，已减少查库操作）</param>
        /// <returns>0-New;5-Allocated;10-PartAllocated;15-Picked;20-PartPicked;25-Reviewed;28-PartOrderLoading;29-OrderLoading;30-PartReviewed;35-Shipped;40-PartShipped</returns>
        public int GetShippingOrderDetailStatus(string shippingorderid, decimal lineid, IWmsWorkContext unity, shipping_order_detail shippingOrderDetail = null, WHConfigQueryDTO wh = null, List<load_order_detail> loadDetails = null)
        {
            var DetailRepository = unity.Resolve<CrudRepositoryBase>();
            shipping_order_detail DetailModel = null;
            if (shippingOrderDetail != null)
            {
                // A supplied row is used as given and is not reloaded, so its quantities must
                // already be current.
                DetailModel = shippingOrderDetail;
            }
            else
            {
                var shippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
                DetailModel = shippingOrderDetailRepository.GetByID(shippingorderid, lineid);
                // Reload refreshes the fetched row, so the quantity tests below see stored values
                // rather than copies already tracked by the context.
                shippingOrderDetailRepository.Reload(DetailModel);
            }

            // A missing line is reported as New instead of raising an error.
            if (DetailModel == null) return OrderStatus.New; //0-New	

            CommonMethod.CheckQty(DetailModel);

            // A line counts as part-shipped while shipped is under the ordered quantity, or while
            // GetDecPlus of shipped, allocated and picked is above shipped, meaning stock is still
            // allocated or picked but not yet shipped.
            if (DetailModel.SHIPPED_QTY > 0 && (DetailModel.SHIPPED_QTY < DetailModel.ORDER_QTY || DetailModel.SHIPPED_QTY < (CommonMethod.GetDecPlus(DetailModel.SHIPPED_QTY, DetailModel.ALLOCATED_QTY, DetailModel.PICKED_QTY))))
                return OrderStatus.PartShipped; //40-PartShipped	
            if (DetailModel.SHIPPED_QTY > 0 && DetailModel.SHIPPED_QTY >= DetailModel.ORDER_QTY)
                return OrderStatus.Shipped; //35-Shipped

            // Loading states are checked after the shipped tests and before review, so a loaded
            // line reports 28 or 29 even if it is also fully reviewed.
            if (IsProcessLoadFlow(unity, DetailModel.OWNER_ID) )
            {
                // With _relatedData present, its cached shipping_process is used and the
                // repository is not queried.
                var orderProcess = _relatedData == null ? DetailRepository.GetByID<shipping_process>(DetailModel.SHIPPING_ORDER_ID) : _relatedData.GetOrderProcess();
                if (orderProcess != null && "Y" == orderProcess.IS_ORDER_LOADING)
                {
                    //判断移库装车情况
                    var picks = DetailRepository.GetByQuery<shipping_pick_detail>(p => 
                        p.SHIPPING_ORDER_ID == DetailModel.SHIPPING_ORDER_ID 
                        && p.ORDER_LINE_ID == DetailModel.LINE_ID);
                    
                    List<load_order_detail> loadOrders = null;
                    // A caller-supplied list is filtered only by order and line, with no
                    // LOAD_STATUS test, so any status filtering is the caller's job; the
                    // repository query keeps only rows with LOAD_STATUS "30".
                    if(loadDetails != null)
                    {
                        loadOrders = loadDetails.Where(p => 
                            p.SHIPPING_ORDER_ID == DetailModel.SHIPPING_ORDER_ID 
                            && p.ORDER_LINE_ID == DetailModel.LINE_ID).ToList();
                    }
                    else
                    {
                        loadOrders = DetailRepository.GetByQuery<load_order_detail>(p => 
                            p.SHIPPING_ORDER_ID == DetailModel.SHIPPING_ORDER_ID 
                            && p.ORDER_LINE_ID == DetailModel.LINE_ID 
                            && p.LOAD_STATUS == "30");
                    }
                        
                    // With no matching load rows, the code falls through to the reviewed, picked
                    // and allocated tests.
                    if (loadOrders != null && loadOrders.Any())
                    {
                        var pickQty = picks.Sum(p => p.PICKED_QTY);
                        var loadQty = loadOrders.Sum(p => p.LOAD_QTY);
                        // The loaded total must equal the picked total across all picks of this
                        // line; for example, 10 picked with 6 loaded gives 28-PartOrderLoading.
                        if (pickQty == loadQty)
                            return OrderStatus.OrderLoading; //29-OrderLoading
                        return OrderStatus.PartOrderLoading; //28-PartOrderLoading
                    }
                }
            }
            

            // Part-reviewed is judged against the ordered quantity and against GetDecPlus of
            // allocated and picked. Shipped is left out because shipped lines have already
            // returned above.
            if (DetailModel.REVIEWED_QTY > 0 && (DetailModel.REVIEWED_QTY < DetailModel.ORDER_QTY || DetailModel.REVIEWED_QTY < (CommonMethod.GetDecPlus(DetailModel.ALLOCATED_QTY, DetailModel.PICKED_QTY))))
                return OrderStatus.PartReviewed; //30-PartReviewed	
            if (DetailModel.REVIEWED_QTY > 0 && DetailModel.REVIEWED_QTY >= DetailModel.ORDER_QTY)
                return OrderStatus.Reviewed; //25-Reviewed
            if (DetailModel.PICKED_QTY > 0 && (DetailModel.PICKED_QTY < DetailModel.ORDER_QTY || DetailModel.PICKED_QTY < (CommonMethod.GetDecPlus(DetailModel.ALLOCATED_QTY, DetailModel.PICKED_QTY))))
                return OrderStatus.PartPicked; //20-PartPicked
            if (DetailModel.PICKED_QTY > 0 && DetailModel.PICKED_QTY >= DetailModel.ORDER_QTY)
                return OrderStatus.Picked; //15-Picked
            // The allocated tests cover every positive allocation: with 10 ordered, 6 allocated
            // gives 10-PartAllocated and 10 allocated gives 5-Allocated. A line with nothing
            // allocated, picked, reviewed or shipped ends as New.
            if (DetailModel.ALLOCATED_QTY > 0 && DetailModel.ALLOCATED_QTY < DetailModel.ORDER_QTY)
                return OrderStatus.PartAllocated; //10-PartAllocated
            if (DetailModel.ALLOCATED_QTY > 0 && DetailModel.ALLOCATED_QTY >= DetailModel.ORDER_QTY)
                return OrderStatus.Allocated; //5-Allocated
            return OrderStatus.New; //0-New
        }

        /// <summary>
        /// 获取Pick状态
        /// </summary>
        /// <param name="pickid"></param>
        /// <param name="unity"></param>
        /// <param name="shippingPickDetail">订单明细，可选参数（尽量传递，已减少查库操作）</param>
        /// <returns>0-New;15-Picked;20-PartPicked;25-Reviewed;29-OrderLoading;30-PartReviewed;35-Shipped;40-PartShipped</returns>
        public int GetShippingPickdetailStatus(string pickid, IWmsWorkContext unity, shipping_pick_detail shippingPickDetail = null)
        {
            var DetailRepository = unity.Resolve<CrudRepositoryBase>();
            shipping_pick_detail DetailModel = null;
            if (shippingPickDetail != null)
            {
                DetailModel = shippingPickDetail;
            }
            else
            {
                var shippingPickDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();

                // If _relatedData is set, the pick is taken from its cached picks by PICK_ID and
                // the repository is not used.
                DetailModel = _relatedData == null ? shippingPickDetailRepository.GetByID(pickid) : _relatedData.GetPicks().FirstOrDefault(n => n.PICK_ID == pickid);
            }

            // Each quantity is passed through GetDecValue and written back onto the row before
            // CheckQty and the tests, so the caller's object is changed too.
            DetailModel.SHIPPED_QTY = CommonMethod.GetDecValue(DetailModel.SHIPPED_QTY);
            DetailModel.ALLOCATED_QTY = CommonMethod.GetDecValue(DetailModel.ALLOCATED_QTY);
            DetailModel.PICKED_QTY = CommonMethod.GetDecValue(DetailModel.PICKED_QTY);
            DetailModel.REVIEWED_QTY = CommonMethod.GetDecValue(DetailModel.REVIEWED_QTY);
            CommonMethod.CheckQty(DetailModel);

            // A pick is fully shipped only when nothing is left allocated or picked. Any remainder
            // alongside a shipped quantity gives 40-PartShipped on the next test.
            if (DetailModel.SHIPPED_QTY > 0 && DetailModel.ALLOCATED_QTY == 0 && DetailModel.PICKED_QTY == 0)
                return OrderStatus.Shipped; //35-Shipped	
            if (DetailModel.SHIPPED_QTY > 0 && (DetailModel.ALLOCATED_QTY + DetailModel.PICKED_QTY) > 0)
                return OrderStatus.PartShipped; //40-PartShipped
            if (IsProcessLoadFlow(unity, DetailModel.OWNER_ID))
            {
                var orderProcess = _relatedData == null ? DetailRepository.GetByID<shipping_process>(DetailModel.SHIPPING_ORDER_ID) : _relatedData.GetOrderProcess();
                if (orderProcess != null && "Y" == orderProcess.IS_ORDER_LOADING)
                {
                    // Any load_order_detail row for this PICK_ID is enough for OrderLoading.
                    // Unlike the order-line method, it does not compare quantities or check
                    // LOAD_STATUS.
                    var pick = DetailRepository.Get<load_order_detail>(p => p.PICK_ID == DetailModel.PICK_ID);
                    if (pick != null)
                        return OrderStatus.OrderLoading; //29-OrderLoading
                }
            }
            // Reviewed needs the reviewed quantity to equal exactly GetDecPlus of picked and
            // shipped. A smaller reviewed quantity is tested next against allocated, picked and
            // shipped together.
            if (DetailModel.REVIEWED_QTY > 0 && DetailModel.REVIEWED_QTY == CommonMethod.GetDecPlus(DetailModel.PICKED_QTY, DetailModel.SHIPPED_QTY))
                return OrderStatus.Reviewed; //25-Reviewed
            if (DetailModel.REVIEWED_QTY > 0 && DetailModel.REVIEWED_QTY < (CommonMethod.GetDecPlus(DetailModel.ALLOCATED_QTY, DetailModel.PICKED_QTY, DetailModel.SHIPPED_QTY)))
                return OrderStatus.PartReviewed; //30-PartReviewed	
            // Picked with nothing still allocated is complete; picked with some still allocated is
            // partial.
            if (DetailModel.PICKED_QTY > 0 && DetailModel.ALLOCATED_QTY == 0)
                return OrderStatus.Picked; //15-Picked
            if (DetailModel.PICKED_QTY > 0 && DetailModel.ALLOCATED_QTY > 0)
                return OrderStatus.PartPicked; //20-PartPicked
            // This test matches any pick with zero picked and a non-negative allocation. The final
            // return then catches whatever is left, such as a negative quantity.
            if (DetailModel.PICKED_QTY == 0 && (DetailModel.ALLOCATED_QTY == 0 || DetailModel.ALLOCATED_QTY > 0))
                return OrderStatus.New; //0-New

            return OrderStatus.New; //0-New

        }

        /// <summary>
        /// Runs the same quantity tests on a query DTO, with no repository access, no GetDecValue
        /// or CheckQty step and no load-flow test, so it never returns 28 or 29.
        /// </summary>
        public int GetShippingPickdetailStatus(ShippingPickDetailQueryDTO pick)
        {
            if (pick.SHIPPED_QTY > 0 && pick.ALLOCATED_QTY == 0 && pick.PICKED_QTY == 0)
                return OrderStatus.Shipped; //35-Shipped	
            if (pick.SHIPPED_QTY > 0 && (pick.ALLOCATED_QTY + pick.PICKED_QTY) > 0)
                return OrderStatus.PartShipped; //40-PartShipped
            // As in the entity version, Reviewed requires an exact match with GetDecPlus of picked
            // and shipped, and a smaller reviewed quantity falls to PartReviewed.
            if (pick.REVIEWED_QTY > 0 && pick.REVIEWED_QTY == CommonMethod.GetDecPlus(pick.PICKED_QTY, pick.SHIPPED_QTY))
                return OrderStatus.Reviewed; //25-Reviewed
            if (pick.REVIEWED_QTY > 0 && pick.REVIEWED_QTY < (CommonMethod.GetDecPlus(pick.ALLOCATED_QTY, pick.PICKED_QTY, pick.SHIPPED_QTY)))
                return OrderStatus.PartReviewed; //30-PartReviewed	
            if (pick.PICKED_QTY > 0 && pick.ALLOCATED_QTY == 0)
                return OrderStatus.Picked; //15-Picked
            if (pick.PICKED_QTY > 0 && pick.ALLOCATED_QTY > 0)
                return OrderStatus.PartPicked; //20-PartPicked
            // A DTO with zero picked and any non-negative allocation is New. The last return
            // handles values none of the tests cover.
            if (pick.PICKED_QTY == 0 && (pick.ALLOCATED_QTY == 0 || pick.ALLOCATED_QTY > 0))
                return OrderStatus.New; //0-New

            return OrderStatus.New; //0-New

        }
    }
}
