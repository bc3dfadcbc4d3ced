/*
 * Runs a scheduled job that ships outbound orders automatically. Init stores the filter settings,
 * so it must run before Exceute. Exceute validates the batch size, reads the first page of
 * matching order IDs from v_shipping_list, optionally narrows them by country of origin, and
 * passes them to ShippingOrderAppService.ShippedExecute. BuildSearchParameters turns the stored
 * fields into query conditions. Results are only logged, and a failure on one order does not
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// 定时作业-出库单自动发货
    /// </summary>
    public partial class AutoShippingService
    {
        private Quantum.Framework.IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public AutoShippingService(Quantum.Framework.IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._repo = repo;
            // ShippedExecute on this service does the actual shipping of the selected orders in
            // Exceute.
            this._shippingService = unity.Resolve<ShippingOrderAppService>();
        }
        private ShippingOrderAppService _shippingService;

        private List<string> orderIds;
        //订单类型
        private string _orderType;
        //订单状态
        private string _orderStatus;
        //承运商
        private string _carrierId;
        //最近天数
        private string _fewDaysAgo;
        //处理条数
        private string _processCount;
        /// <summary>
        /// Only ValidateParameter sets this, parsing it from _processCount; it becomes the page
        /// size of the single query.
        /// </summary>
        private int batchCount;
        //原产地
        private string _countryOfOrigin;
        //条件语句
        private string _sqlWhere;

        /// <summary>
        /// Returns this so setup and Exceute can be chained. orderType, orderStatus and carrierId
        /// are comma-separated lists. A blank processCount becomes "500", the largest size
        /// ValidateParameter accepts.
        /// </summary>
        public AutoShippingService Init(string orderType, string orderStatus, string carrierId, string fewDaysAgo, string processCount, string countryOfOrigin,
            string sqlwhere)
        {
            _orderType = orderType;
            _orderStatus = orderStatus;
            _carrierId = carrierId;
            _fewDaysAgo = fewDaysAgo;
            _processCount = processCount;
            _countryOfOrigin = countryOfOrigin;
            _sqlWhere = sqlwhere;

            if (string.IsNullOrWhiteSpace(_processCount))
            {
                _processCount = "500";
            }

            return this;
        }

        private void ValidateParameter()
        {
            // Throws when _processCount is not an integer or is above 500, e.g. "abc" or "600";
            // otherwise the parsed value stays in batchCount for Exceute.
            if (!int.TryParse(_processCount, out batchCount) || batchCount > 500)
            {
                throw new BusinessException(C.R("订单条数只能是大于0小于等于500的正整数,请检查!"));
            }
        }

        public void Exceute()
        {
            ValidateParameter();
            // Only page 1 is read, so one run ships at most batchCount orders. For example, with
            // 1200 matches and a size of 500, the other 700 wait for later runs.
            var searchParameters = BuildSearchParameters(batchCount, 1);
            // The raw _sqlWhere text is passed to GetByPage together with the built conditions.
            var orderIds = _repo.GetByPage<v_shipping_list>(searchParameters, _sqlWhere)
                .Select(x => x.SHIPPING_ORDER_ID).ToList();
            //C移库原产地过滤
            if (!string.IsNullOrEmpty(_countryOfOrigin) && orderIds.Count > 0)
            {

                var orderDetails = _repo.GetQueryableByQuery<v_shipping_detail_list>()
                    .Select(x => new { x.SHIPPING_ORDER_ID, x.SKU_ID });

                var skus = _repo.GetQueryableByQuery<sku>()
                    .Select(x => new { x.SKU_ID, x.COUNTRY_OF_ORIGIN });

                // An order is kept when at least one of its detail lines has a SKU whose
                // COUNTRY_OF_ORIGIN equals the setting. Distinct collapses orders that have
                // several such lines, e.g. an order with lines of origins A, A and B and setting A
                // yields its ID once.
                var filterOrderDetails = (from orderDetail in orderDetails
                                          join skuinfo in skus on orderDetail.SKU_ID equals skuinfo.SKU_ID
                                          where (orderIds.Contains(orderDetail.SHIPPING_ORDER_ID) && skuinfo.COUNTRY_OF_ORIGIN == _countryOfOrigin)
                                          select orderDetail.SHIPPING_ORDER_ID).Distinct();

                // If no order passes the filter, the list is empty and the not-found error is
                // logged below.
                orderIds = filterOrderDetails.ToList();
            }

            if (orderIds != null && orderIds.Count > 0)
            {
                var dataResults = _shippingService.ShippedExecute(orderIds);

                // Each result carries IS_OK "Y" or "N", DATA_ID and ERROR_MSG. All successful IDs
                // are joined into one info entry, while each failure gets its own error entry.
                var ordersTO = dataResults.Where(n => n.IS_OK == "Y").Select(n => n.DATA_ID).ToList();

                if (ordersTO.Any())
                {
                    LogEx.LogInfo("出库单[" + string.Join(",", ordersTO) + "]执行发货成功");
                }

                foreach (var ele in dataResults.Where(n => n.IS_OK == "N").ToList())
                {
                    LogEx.LogError("出库单[" + ele.DATA_ID + "]执行发货失败:" + ele.ERROR_MSG);
                }
            }
            else
            {
                LogEx.LogError("未查找到符合条件的出库单");
            }
        }

        private SearchParameters BuildSearchParameters(int pageSize, int pageIndex)
        {
            SearchParameters searchParameters = new SearchParameters();
            searchParameters.PageInfo.PageSize = pageSize;
            // Two conditions always apply: status among 10, 60, 150 or 160, and TOTAL_PICKED_QTY
            // above 0.
            searchParameters.PageInfo.CurrentPage = pageIndex;

            //订单状态固定为已生成、已分配库存、波次中、捡货中
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.In,
                Value = new int[] { 10, 60, 150, 160 }
            });
            //实拣数量大于0
            searchParameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TOTAL_PICKED_QTY",
                Method = QueryMethod.GreaterThan,
                Value = 0
            });
            //订单类型SC
            if (!string.IsNullOrWhiteSpace(_orderType))
            {
                // Optional filters split a comma-separated string, e.g. "A,B" becomes ["A","B"]
                // for a Within match.
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORDER_TYPE_SC",
                    Method = QueryMethod.Within,
                    Value = _orderType.Split(',')
                });
            }

            //订单状态SC
            if (!string.IsNullOrWhiteSpace(_orderStatus))
            {
                // This is added next to the fixed ORDER_STATUS_SC In condition; it does not
                // replace it.
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORDER_STATUS_SC",
                    Method = QueryMethod.Within,
                    Value = _orderStatus.Split(',')
                });
            }
            //承运商
            if (!string.IsNullOrWhiteSpace(_carrierId))
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CARRIER_ID",
                    Method = QueryMethod.Within,
                    Value = _carrierId.Split(',')
                });
            }
            int num = 0;
            // The date window applies only when _fewDaysAgo is an integer. It ends at 23:59:59
            // today, local time.
            if (!string.IsNullOrWhiteSpace(_fewDaysAgo) && int.TryParse(_fewDaysAgo, out num))
            {
                DateTime now = DateTime.Now;
                DateTime startTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
                DateTime endTime = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
                // A value of 0 or below leaves the start at today's midnight, so only today's
                // orders match.
                if (num > 0)
                {
                    // E.g. num 3 on the 10th gives the 7th 00:00:00 through the 10th 23:59:59.
                    startTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0).AddDays(-num);
                }
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CREATED_DATE",
                    Method = QueryMethod.GreaterThanContainValue,
                    Value = startTime
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "CREATED_DATE",
                    Method = QueryMethod.LessThanContainValue,
                    Value = endTime
                });
            }

            return searchParameters;
        }
    }
}
