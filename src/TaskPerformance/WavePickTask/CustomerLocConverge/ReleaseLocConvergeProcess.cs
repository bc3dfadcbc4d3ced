/*
 * Frees consolidation locations and closes the customer consolidation records of a shipping
 * order's wave. Init registers the order in the shared relateData cache. Excute must come after
 * Init, because Search, GetDimension and the shipping-order lookups all read the order and its
 * partner from that cache. Excute loads the wave's open records and narrows them to the order's
 * own records, or else the customer's, or else the whole wave. For customer or wave scope, it
 * releases nothing until every related shipping order is complete. It then runs two batch updates
 * and commits.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.TaskPerformance.WavePickTask.CustomerLocConverge
{
    //释放拆出库单后剔除波次，客户，出库单维度波次任务集合
    public partial class ReleaseLocConvergeProcess
	{
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;
        /// <summary>
        /// Holds the order registered by Init. GetOrder, GetParter and OrderId read from it.
        /// </summary>
        private CacheShippingOrderRelatedData relateData;
		public ReleaseLocConvergeProcess(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, 
				UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo, CacheShippingOrderRelatedData relateData)
        {
			this.unity = unity;
			this.unitOfWorkWrap = unitOfWorkWrap;
            this.repo = repo;
            this.relateData = relateData;
		}

        public void Init(string shippingOrderId) {
            relateData.Register(shippingOrderId);
        }

        public void Excute()
        {
            var locConvergeData = Search();
            // If the order has no wave or the wave has no open records, Excute returns without
            // committing.
            if (StringHelper.IsEmpty(locConvergeData))
                return;

            var processData = GetDimension(locConvergeData);
            locConvergeData = processData.locCgs;
            locConvergeData = FilterNotCompleted(locConvergeData, processData.dimension);
            ReleaseLocConverge(locConvergeData);
            ReleaseWavePickTaskCustomerLocCg(locConvergeData);
            // Commit is called once, after both batch updates have been issued.
            unitOfWorkWrap.Commit();
        }

        private List<wave_pick_task_customer_loc_cg> FilterNotCompleted(List<wave_pick_task_customer_loc_cg> data, Dimension dimension)
        {
            if(dimension == Dimension.Order)
            {
                return data;
            }
            List<string> shippingOrderIds = new List<string>(); 
            if (dimension == Dimension.Wave)
            {
                shippingOrderIds = GetWaveShippingOrderIds();
            }

            if (dimension == Dimension.Customer)
            {
                shippingOrderIds = GetCustomerShippingOrderIds();
            }

            // The release is all or nothing. If any order in scope is still open, the empty list
            // makes both release methods return early. An empty id list counts as all shipped.
            if (!IsAllShiped(shippingOrderIds))
            {
                return new List<wave_pick_task_customer_loc_cg>();
            }
            return data;
        }

        private List<string> GetWaveShippingOrderIds()
        {
            return repo.GetQueryableByQuery<wave_detail>(w=>w.WAVE_ID == relateData.GetOrder().WAVE_ID)
                .Select(s=>s.SHIPPING_ORDER_ID).ToList();
        }

        private List<string> GetCustomerShippingOrderIds()
        {
            // This query is not materialised with ToList, so the second query can use it inside
            // its Contains filter.
            var shippingOrderIds = repo.GetQueryableByQuery<wave_detail>(w => w.WAVE_ID == relateData.GetOrder().WAVE_ID)
                .Select(s => s.SHIPPING_ORDER_ID);
            return repo.GetQueryableByQuery<shipping_trade_partner>(w=>shippingOrderIds.Contains(w.SHIPPING_ORDER_ID) && w.CUSTOMER_ID == relateData.GetParter().CUSTOMER_ID)
                .Select(s => s.SHIPPING_ORDER_ID).ToList();
        }

        enum Dimension
        {
            Order,
            Customer,
            Wave
        }
        /// <summary>
        /// The scopes are tried in order: order, then customer, then wave. Say the wave has records
        /// only for customer C1's other orders, and the registered order also belongs to C1. Then
        /// C1's records are returned with Customer scope.
        /// </summary>
        private (List<wave_pick_task_customer_loc_cg> locCgs, Dimension dimension) GetDimension(List<wave_pick_task_customer_loc_cg> loccgs)
        {
            // 按订单
            var orderLocCgs = loccgs.Where(w=>w.SHIPPING_ORDER_ID == relateData.OrderId).ToList();
            if (!StringHelper.IsEmpty(orderLocCgs))
            {
                return (orderLocCgs, Dimension.Order);
            }
            //按客户
            var customerLocCgs = loccgs.Where(w => w.CUSTOMER_ID == relateData.GetParter().CUSTOMER_ID).ToList();
            if (!StringHelper.IsEmpty(customerLocCgs))
            {
                return (customerLocCgs, Dimension.Customer);
            }

            //按波次
            return (loccgs, Dimension.Wave);
        }

        /// <summary>
        /// Frees the consolidation locations held by the records being closed.
        /// </summary>
        private void ReleaseLocConverge(List<wave_pick_task_customer_loc_cg> locCgs)
        {
            if (StringHelper.IsEmpty(locCgs))
                return;

            // Distinct keeps each location once, even when several records share it.
            var query = new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem{Field=nameof(location_converge.LOC_CONVERGE),Method=QueryMethod.In, Value =locCgs.Select(s=>s.LOC_CONVERGE).Distinct()}
                }
            };

            unitOfWorkWrap.BatchUpdate<location_converge>(query, x => new location_converge { LOC_CONVERGE_STATUS = LocConvergeStatus.Free });
        }

        private void ReleaseWavePickTaskCustomerLocCg(List<wave_pick_task_customer_loc_cg> locCgs)
        {
            if (StringHelper.IsEmpty(locCgs))
                return;

            var query = new QueryModel
            {
                Items = new List<ConditionItem>
                {
                    new ConditionItem{Field="GUID",Method=QueryMethod.In, Value =locCgs.Select(s=>s.GUID)}
                }
            };

            // Search skips Closed records, so records closed here are not picked up by a later
            // Excute.
            unitOfWorkWrap.BatchUpdate<wave_pick_task_customer_loc_cg>(query, x => new wave_pick_task_customer_loc_cg { STATUS = CommonStatus.Closed });
        }


        private List<wave_pick_task_customer_loc_cg> Search()
        {
            // The null-conditional means an order missing from the cache yields an empty list, the
            // same as having no wave.
            var waveId = relateData.GetOrder()?.WAVE_ID;
            if (string.IsNullOrEmpty(waveId))
                return new List<wave_pick_task_customer_loc_cg>();

            // The records are read without tracking. Changes go through the BatchUpdate queries,
            // not through these entities.
            return repo.GetByQuery<wave_pick_task_customer_loc_cg>(a => a.WAVE_ID == waveId && a.STATUS != CommonStatus.Closed, withoutTracking: true);
        }

        public bool IsAllShiped(List<string> shippingOrderIds)
        {
            // Shipped, PartShipped and Closed all count as complete. Any order in another status
            // makes the result false.
            var completeStatus = new[] { OrderStatus.Shipped, OrderStatus.PartShipped, OrderStatus.Closed };
            return !repo.GetQueryableByQuery<shipping_order>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && !completeStatus.Contains(s.ORDER_STATUS_SC)).Any();
        }
    }
}
