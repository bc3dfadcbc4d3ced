/*
 * Ships picked shipping orders and provides the queries that find them. Shipping first uses
 * GetOrders to confirm that every requested order has picked quantity. It then ships through
 * ShippingAppService with an additional process attached, and afterwards passes the grid port ids
 * that process collected to SolviriaService for reassignment. GetOrders turns an order filter into
 * order ids, searches pick details for those ids under the warehouse area restriction, and keeps
 * the orders with picked quantity. GetPicks applies the same restriction to a detail filter
 * supplied by the caller.
 */
using System.Linq;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using AutoMapper;
using System;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class WholeShippingProcessor
    {
        IWmsWorkContext unity;

        CrudRepositoryBase repo;

        public WholeShippingProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        public void Shipping(List<string> orderIds)
        {
            CheckIsPicked(orderIds);

            ShippingAppService solviriaShippingProcessor = unity.Resolve<ShippingAppService>();
            ShippingAddtionalProcess shippingAddtionalProcess = unity.Resolve<ShippingAddtionalProcess>();
            // The additional process is attached before shipping, and the same instance is read
            // afterwards for its grid ports.
            solviriaShippingProcessor.SetAdditionalProcess(shippingAddtionalProcess);
            solviriaShippingProcessor.ShippingByOrderIds(orderIds, new ShippingOrderOptions { IsAuthArea = true });

            // Duplicate ids are removed, and reassignment runs only when at least one id was
            // gathered.
            var waveIds = shippingAddtionalProcess.GetAssignGridPorts().Select(x => x.GRID_PORT_ID).Distinct().ToList();
            if (waveIds.Any())
            {
                var solviriaService = unity.Resolve<SolviriaService>();
                solviriaService.ReAssignGirdPortToWavePickTask(waveIds);
            }
        }

        public List<ShippingOrderQueryDTO> GetOrders(QueryModel orderFilter, QueryModel detailFilter = null)
        {
            var detailSearch = BuildDetailSearch(orderFilter, detailFilter);
            
            if (detailSearch == null)
                return new List<ShippingOrderQueryDTO>();

            var detailQueryable = repo.GetQueryableByQuery<shipping_pick_detail>(detailSearch);

            // Example: if orders A and B match and only A has a pick detail with PICKED_QTY above
            // zero, only A is returned. Several details for the same order collapse to one id.
            var orderIds =
                detailQueryable.Where(x => x.PICKED_QTY > 0).Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            if (orderIds.Any())
                return Mapper.Map<List<ShippingOrderQueryDTO>>(repo.GetByQuery<v_shipping_list>(x=>orderIds.Contains(x.SHIPPING_ORDER_ID)));

            return new List<ShippingOrderQueryDTO>();
        }

        public List<ShippingPickDetailQueryDTO> GetPicks(QueryModel detailFilter)
        {
            SearchParameters search = new SearchParameters();
            // The caller's QueryModel becomes the search model itself, and the area condition is
            // then added to that search.
            search.QueryModel = detailFilter;
            SetAuthAreaCondition(search);
            return Mapper.Map<List<ShippingPickDetailQueryDTO>>(repo.GetQueryableByQuery<shipping_pick_detail>(search).ToList());
        }

        private SearchParameters BuildDetailSearch(QueryModel orderFilter, QueryModel detailFilter)
        {
            var orderIds = repo.GetQueryableByQuery<v_shipping_list>().Where(orderFilter).Select(x => x.SHIPPING_ORDER_ID).ToList(); 

            // Null signals that no order matched, and GetOrders returns an empty list for it
            // without querying details.
            if(!orderIds.Any())
                return null;

            SearchParameters detailSearch = new SearchParameters();
            detailSearch.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.EqualToList, Value = orderIds });
            // Detail conditions are appended to the order-id condition, so they narrow the details
            // further rather than replace it.
            if(detailFilter != null)
                detailSearch.QueryModel.Items.AddRange(detailFilter.Items);

            SetAuthAreaCondition(detailSearch);

            return detailSearch;
        }

        /// <summary>
        /// 设置区域条件
        /// </summary>
        /// <param name="search"></param>
        private void SetAuthAreaCondition(SearchParameters search)
        {
            // The restriction is typed on shipping_pick_detail, which matches both searches that
            // use it, and the warehouse comes from the work context.
            CommonMethod.SearchAddAuthAreaOrLoc<shipping_pick_detail>(search, CommonMethod.GetWh(this.unity));
        }

        private void CheckIsPicked(List<string> orderIds)
        {
            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.EqualToList, Value = orderIds });
            var orders = GetOrders(queryModel);

            // Each requested id must appear among the picked orders. The first missing id throws,
            // so one unpicked order blocks the whole batch.
            foreach (var item in orderIds)
            {
                if (!orders.Any(x => x.SHIPPING_ORDER_ID == item))
                    throw new BusinessException("订单" + item + "存在备货量未执行拣货确认");
            }
        }
    }
}
