/*
 * Builds shipping pick detail queries scoped to the current warehouse and maps the results to
 * DTOs. Every search goes through SetAuthAreaCondition, which adds an area-or-location restriction
 * for the warehouse taken from unity. BuildDetailSearch narrows details to the orders matched by
 * an order filter. CheckIsPicked rejects any order id that GetOrders does not return.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CommonModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.CommandPlus;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Contract.WebApi.dto;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    public partial class WholeShippingProcessor
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        public List<ShippingPickDetailQueryDTO> GetPicks(QueryModel detailFilter)
        {
            var search = new SearchParameters
            {
                QueryModel = detailFilter
            };

            SetAuthAreaCondition(search);


            // The query is materialized with ToList before mapping, so the mapper works on loaded
            // entities.
            return Mapper.Map<List<ShippingPickDetailQueryDTO>>(repo.GetQueryableByQuery<shipping_pick_detail>(search).ToList());
        }


        private SearchParameters BuildDetailSearch(QueryModel orderFilter, QueryModel detailFilter)
        {
            var orderIds = repo.GetQueryableByQuery<v_shipping_list>().Where(orderFilter, "").Select(x => x.SHIPPING_ORDER_ID).ToList();
            if (!orderIds.Any())
            {
                // Returns null rather than an empty search when no order matches, so callers must
                // check for null before querying.
                return null;
            }


            var search = new SearchParameters();
           
            search.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Include, Value = orderIds });


     
            if (detailFilter != null)
            {
                // The detail conditions go into the same query model as the order-id condition
                // added above.
                search.QueryModel.Items.AddRange(detailFilter.Items);
            }

            SetAuthAreaCondition(search);

            return search;
        }

        private void SetAuthAreaCondition(SearchParameters search)
        {
            CommonMethod.SearchAddAuthAreaOrLoc<shipping_pick_detail>(search, CommonMethod.GetWh(unity), null, null);
        }

        private void CheckIsPicked(List<string> orderIds)
        {
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.Include, Value = orderIds });
            var orders = GetOrders(queryModel, null);
            foreach (var item in orderIds)
            {

                // Each requested id must appear among the returned orders, and the first missing
                // id throws; for example, ids A and B with only A returned fail on B.
                if (!orders.Any(x=>x.SHIPPING_ORDER_ID == item ))
                {
                    throw new BusinessException($"订单{item}存在备货量未执行拣货确认");
                }
            }
        }
    }
}
