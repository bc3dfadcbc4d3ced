/*
 * Builds the pick-list detail report. Three conditions are held back from the dynamic query, and
 * the rest go to the repository, with user licence and area filters when asked. The loaded rows
 * are then joined in memory with unit, SKU attribute, shipping order, customer and, optionally,
 * SKU and location data. The held-back conditions are applied to the mapped DTOs, the page is cut
 * there when needed, and the rows may be ordered by pick logical location. Each lookup is fetched
 * once for the distinct keys of the loaded rows, not once per row.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Bean;
using SCM.CommonService.MethodLog;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Emun;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using SCM.Contract.WebWork.IService;
using System.Linq.Expressions;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Model;
using Quantum.FrameWorkCore.Utility.Validation;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.DTOModel;
using SCM.WMS7.DTO.Configurator;

namespace SCM.WMS7.Service {
    /// <summary>
    /// 货主管理作业层
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService {
        #region IBaseInfoService 成员

        /// <summary>
        /// 拣货单统计报表
        /// </summary>
        /// <param name="stockupparameters"></param>
        /// <param name="useUserLisense"></param>
        /// <param name="setSkuName"></param>
        /// <param name="isSortByPKLogical"></param>
        /// <returns></returns>
        public List<RZShippingStockupDetailQueryDTO> SearchShippingStockupDetails(SearchParameters stockupparameters, bool useUserLisense = true, bool setSkuName = true, bool isSortByPKLogical = true) {
            // Each of these holds the first value of its query item. An empty string means no
            // condition, and a repeated field overwrites the earlier value.
            string CUSTOMER_ID = string.Empty;
            string SKU_UDF1 = string.Empty;
            string REQUEST_SHIP_DATE = string.Empty;
            List<ConditionItem> list = new List<ConditionItem>();
            // These three fields are matched in memory after the lookups below. Every other
            // condition stays in the query sent to the repository.
            foreach (var item in stockupparameters.QueryModel.Items) {
                if (item.Field == "CUSTOMER_ID") {
                    string[] vals = item.Value as string[];
                    if (vals.Length > 0) {
                        CUSTOMER_ID = vals[0];
                    }
                } else if (item.Field == "SKU_UDF1") {
                    string[] vals = item.Value as string[];
                    if (vals.Length > 0) {
                        SKU_UDF1 = vals[0];
                    }
                } else if (item.Field == "REQUEST_SHIP_DATE") {
                    string[] vals = item.Value as string[];
                    if (vals.Length > 0) {
                        REQUEST_SHIP_DATE = vals[0];
                    }
                } else {
                    list.Add(item);
                }
            }

            // The query must no longer carry the three fields when it reaches the licence, area
            // and repository calls below.
            stockupparameters.QueryModel.Items = list;
            // The repository and warehouse configuration are resolved from the container on each
            // call.
            var RepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var whConfig = unity.Resolve<WHConfigQueryDTO>();

            // Both filters take the warehouse configuration and work on the same search parameters
            // before any rows are loaded. Passing false skips both.
            if (useUserLisense) {
                #region 用户权限过滤
                UserLisenceMethod.UserLisenceSearch<shipping_stockup_detail>("PK", stockupparameters, whConfig);
                #endregion 用户权限过滤

                #region 用户评估区域权限
                CommonMethod.SearchAddAuthAreaOrLoc<shipping_stockup_detail>(stockupparameters, whConfig);
                #endregion 用户评估区域权限
            }
            List<shipping_stockup_detail> list2 = null;
            // With a customer, SKU attribute or ship date condition the page is cut after those
            // conditions are applied in memory below, so every matching row is loaded here.
            bool pageAfterFilter = stockupparameters.PageInfo != null && stockupparameters.PageInfo.IsPaging && !string.IsNullOrEmpty(CUSTOMER_ID + SKU_UDF1 + REQUEST_SHIP_DATE);
            // The full result is loaded only when PageInfo is present and IsPaging is false (or
            // the page is cut later). A null PageInfo takes the paged path.
            if (stockupparameters.PageInfo != null && (!stockupparameters.PageInfo.IsPaging || pageAfterFilter)) {
                list2 = RepositoryBase.GetQueryableByQuery<shipping_stockup_detail>().Where(stockupparameters.QueryModel).ToList();
            } else {
                list2 = RepositoryBase.GetByPage<shipping_stockup_detail>(stockupparameters).ToList();
            }
            //单位
            var uomids = list2.Select(x => x.UOM_ID).Distinct().ToList();
            // Each lookup is one query over the distinct keys of list2, so an empty list2 gives
            // empty lookups.
            var uoms = RepositoryBase.GetByQuery<uom>(x => uomids.Contains(x.UOM_ID), true, true);
            //sku
            var skuids = list2.Select(x => x.SKU_ID).Distinct().ToList();
            var skuudfs = RepositoryBase.GetByQuery<sku_udf>(x => skuids.Contains(x.SKU_ID));
            //订单
            var shippingOrederIds = list2.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            var shippingOrders = RepositoryBase.GetByQuery<shipping_order>(x => shippingOrederIds.Contains(x.SHIPPING_ORDER_ID));
            //客户
            var customer_Names = list2.Select(x => x.CUSTOMER_ID).Distinct().ToList();
            var customers = RepositoryBase.GetByQuery<customer>(x => customer_Names.Contains(x.CUSTOMER_ID));
            var result = WmsAutoMapper.Mapper.Map<List<shipping_stockup_detail>, List<RZShippingStockupDetailQueryDTO>>(list2);
            foreach (var item in result) {
                // The SKU attribute must match both SKU and owner, while the order and customer
                // lookups match on their id alone.
                item.SKU_UDF1 = skuudfs.Where(x => x.SKU_ID == item.SKU_ID && x.OWNER_ID == item.OWNER_ID).FirstOrDefault()?.SKU_UDF1;
                // A row whose shipping order is not found gets DateTime.MinValue, so it can only
                // match a ship date filter for that value.
                item.REQUEST_SHIP_DATE = shippingOrders.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).FirstOrDefault() != null ?
                    shippingOrders.Where(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).FirstOrDefault().REQUEST_SHIP_DATE.GetValueOrDefault() : default(DateTime);
                item.CUSTOMER_NAME = customers.Where(x => x.CUSTOMER_ID == item.CUSTOMER_ID).FirstOrDefault() == null ?
                    null : customers.Where(x => x.CUSTOMER_ID == item.CUSTOMER_ID).FirstOrDefault().CUSTOMER_NAME;
                item.UOM_NAME = uoms.FirstOrDefault(x => x.UOM_ID == item.UOM_ID)?.UOM_NAME;
            }
            // Names are set per owner and SKU pair, so every row in a group gets the same name.
            // Groups with no sku record keep whatever name the mapping gave them.
            if (setSkuName) {
                var ownerids = result.Select(s => s.OWNER_ID).Distinct().ToList();
                var skuIds = result.Select(s => s.SKU_ID).Distinct().ToList();//sku
                var skus = RepositoryBase.GetByQuery<sku>(q => ownerids.Contains(q.OWNER_ID) && skuIds.Contains(q.SKU_ID));
                //maping
                foreach (var group in result.GroupBy(g => new { g.OWNER_ID, g.SKU_ID })) {
                    var skuData = skus.FirstOrDefault(f => f.OWNER_ID == group.Key.OWNER_ID && f.SKU_ID == group.Key.SKU_ID);
                    if (skuData != null) {
                        group.ToList().ForEach(f => {
                            f.SKU_NAME = skuData.SKU_NAME;
                        });
                    }
                }
            }
            // The customer must match exactly. SKU_UDF1 must contain the filter text
            // case-sensitively, so a null attribute fails and filter AB keeps XABY but not xaby.
            // The ship date's yyyy-MM-dd text must equal the filter string, so a filter with a
            // time part or another format matches nothing.
            result = result.Where(x => {
                if (string.IsNullOrEmpty(CUSTOMER_ID) || (!string.IsNullOrEmpty(CUSTOMER_ID) && x.CUSTOMER_ID == CUSTOMER_ID)) {
                    if (string.IsNullOrEmpty(SKU_UDF1) || (!string.IsNullOrEmpty(SKU_UDF1) && x.SKU_UDF1 != null && x.SKU_UDF1.Contains(SKU_UDF1))) {
                        return string.IsNullOrEmpty(REQUEST_SHIP_DATE) || (!string.IsNullOrEmpty(REQUEST_SHIP_DATE) && x.REQUEST_SHIP_DATE.ToString("yyyy-MM-dd") == REQUEST_SHIP_DATE);
                    }
                }
                return false;
            }).ToList();
            if (pageAfterFilter) {
                // The page of the filtered rows, in the search's sort, with their count as its total.
                result = RepositoryBase.GetByPage(result.AsQueryable(), stockupparameters.PageInfo, out _).ToList();
            }

            // Sorting comes after any paging, so only the rows of the returned page are reordered.
            // OrderBy is stable, so rows sharing a logical location keep their earlier order.
            // Passing false keeps the order from the repository.
            if (isSortByPKLogical) {
                var locs = result.Select(s => s.LOC).ToList();
                // Locations are looked up once for all LOC values in the result. A row whose LOC
                // has no location record gets a null PK_LOGICAL_LOC.
                var locDatas = RepositoryBase.GetByQuery<location>(q => locs.Contains(q.LOC), true, true);
                result.ForEach(f => {
                    f.PK_LOGICAL_LOC = locDatas.FirstOrDefault(f1 => f1.LOC == f.LOC)?.PK_LOGICAL_LOC;//增加拣货区域排序
                });
                result = result.OrderBy(o => o.PK_LOGICAL_LOC).ToList();
            }
            return result.ToList();
        }
        #endregion
    }
}
