/*
 * Builds lists of shipping orders that still have designated stockup work outstanding for the
 * logged-in user. Both methods first read shipping_stockup_detail rows designated to that user in
 * New or PartStockup status, then look up the matching orders in v_shipping_list by shipping order
 * id. SearchStockupOrderInfo filters the orders by its parameters, the optional conditions field
 * and a system setting, then attaches per location and SKU outstanding quantities and optionally
 * sorts. SearchStockupOrderInfos passes filtering and paging to the repository and returns order
 * header fields only. Both rely on the unity work context for the current user and on repo for all
 * reads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Configration;
using Quantum.Framework.Log;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommandArgsExtensions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Parallel;
using Quantum.FrameWorkCore.Tools;
using SCM.Contract.TMS7.Const;
using SCM.Contract.TMS7.Dto;
using SCM.Contract.TMS7.EtEnum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.ApiDto;
using SCM.WMS7.DTO.Bms;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Entity;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ES;
using SCM.WMS7.DTO.FTP;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Reconciliation;
using SCM.WMS7.DTO.Reports;
using SCM.WMS7.DTO.Reports.WaveTaskReport;
using SCM.WMS7.DTO.Reports.WorkAreaReport;
using SCM.WMS7.DTO.Reports.WorkmanProductivityReport;
using SCM.WMS7.DTO.TMS7.DTOModels;
using SCM.WMS7.DTO.Wms.H5;
using SCM.WMS7.DTO.MS;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.MSService;
using SCM.WMS7.Service.InventoryStrategyConfig;
using SCM.WMS7.Service.RuleConfig;
using SCM.WMS7.Service.RuleConfig.UserDefinedLog;
using SCM.WMS7.Service.WmsWaveMode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class SolnoRenService : BaseService
    {
        /// <summary>
        /// Work context that supplies the current user through LoginUser and resolves the settings
        /// cache read in SearchStockupOrderInfo.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Repository both methods read stockup rows, the order view, SKUs and units from.
        /// </summary>
        private CrudRepositoryBase repo;
        /// <summary>
        /// Optional dynamic filter that SearchStockupOrderInfo applies to the order view query when
        /// it is non-null; SearchStockupOrderInfos does not read it.
        /// </summary>
        private QueryModel conditions;
        /// <summary>
        /// Evaluated on every access, so each query resolves the current user from the work context
        /// again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser => unity.GetCommonWorkContext().GetCreativeUser();

        /// <summary>
        /// 查出缺货单
        /// </summary>
        /// <param name="externalOrderId">出库单号</param>
        /// <param name="shippingOrderTypes">订单类型</param>
        /// <param name="transportModeIds">出库方式</param>
        /// <param name="CustomerId">客户</param>
        /// <param name="Issort">是否排序 默认不排序</param>
        /// <param name="lpnId">LPN</param>
        /// <returns></returns>
        public List<ShippingOrderStockupDTO> SearchStockupOrderInfo(string externalOrderId, List<string> shippingOrderTypes, List<string> transportModeIds, string CustomerId, bool Issort = false, string lpnId = null)
        {
            // Stays empty when the user has no matching stockup rows, so the sort steps at the end
            // then have nothing to order.
            List<ShippingOrderStockupDTO> TempReturn = new List<ShippingOrderStockupDTO>();

            //查出缺货单未理货完成的单缺货明细(代发，状态为新建或者部分理货)
            int[] uncompletedStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // The query stays deferred so the optional LPN filter below becomes part of the same
            // database query before it runs.
            var shippingStockups = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.DESIGNATE_BY == LoginUser.UserID
                                                             && o.IS_DESIGNATE == "Y"
                                                             && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                                                             , false);
            if (!string.IsNullOrWhiteSpace(lpnId) )
            {
                shippingStockups = shippingStockups.Where(x => x.LPN_ID == lpnId);
            }

            // Materialized once; every later step filters and groups this list in memory.
            var shippingStockupsData = shippingStockups.ToList();
            if (shippingStockupsData.Any())
            {
                // The keys are the distinct shipping order ids that restrict the order view query
                // below.
                var dicResult = shippingStockupsData.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);

                var query = repo.GetQueryableByQuery<v_shipping_list>(o => dicResult.Keys.Contains(o.SHIPPING_ORDER_ID), false);
                if (!string.IsNullOrEmpty(externalOrderId))
                {
                    query = query.Where(n => n.EXTERNAL_ORDER_ID == externalOrderId);
                }

                if (shippingOrderTypes != null && shippingOrderTypes.Any())
                {
                    query = query.Where(o => shippingOrderTypes.Contains(o.ORDER_TYPE_SC));
                }

                if (transportModeIds != null && transportModeIds.Any())
                {
                    query = query.Where(o => transportModeIds.Contains(o.TRANSPORT_MODE_ID));
                }

                //加上客户条件
                if (!string.IsNullOrEmpty(CustomerId))
                {
                    query = query.Where(o => CustomerId == o.CUSTOMER_ID);
                }

                // Applied after the parameter filters, so it can only narrow the result further.
                if (conditions != null)
                {
                    query = query.Where(conditions);
                }
                var models = query.ToList();

                var cacheSysSetting = unity.Resolve<CacheSysSetting>();
                var SYSSetting = cacheSysSetting.GetSetting("SYS-Solnoren-10012");
                // The setting holds comma-separated order types that are kept only when SO_UDF8 is
                // filled; an empty or missing setting skips this step.
                if (!string.IsNullOrEmpty(SYSSetting?.VALUE))
                {
                    List<string> tempOrderTypes = SYSSetting.VALUE.Split(',').ToList();
                    // Example: setting "A,B" with orders X of type C, Y of type A with empty
                    // SO_UDF8 and Z of type B with SO_UDF8 "1" keeps X then Z, so orders of listed
                    // types move after the others.
                    var newModels = models.Where(n => !tempOrderTypes.Contains(n.ORDER_TYPE_SC)).ToList();
                    var newModels2 = models.Where(n => tempOrderTypes.Contains(n.ORDER_TYPE_SC) && !string.IsNullOrEmpty(n.SO_UDF8)).ToList();
                    newModels.AddRange(newModels2);
                    models = newModels;
                }

                // Returns before the sort switches are read, which makes no difference for an
                // empty list.
                if (models.Count == 0)
                {
                    return new List<ShippingOrderStockupDTO>();
                }

                var shippingOrderIds = models.Select(n => n.SHIPPING_ORDER_ID).ToList();

                // When every grouped order survived the filters the counts match and the rows are
                // used as they are; otherwise rows of dropped orders are removed so the SKU lookup
                // and grouping see only remaining orders.
                if (dicResult.Keys.Count != shippingOrderIds.Count)
                {
                    shippingStockupsData = shippingStockupsData.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }

                var skuIds = shippingStockupsData.Select(o => o.SKU_ID).Distinct().ToList();
                // If none of the SKUs is active the check below yields an empty result; a single
                // missing SKU only leaves its SKU_NAME null.
                var skuList = repo.GetQueryableByQuery<sku>(o => o.IS_ACTIVE == "Y" && skuIds.Contains(o.SKU_ID), false).ToList();
                // All active units are loaded once and matched by id for each detail line.
                var uomList = repo.GetQueryableByQuery<uom>(o => o.IS_ACTIVE == "Y", false).ToList();
                if (models.Any() && skuList.Any())
                {
                    foreach (var item in models)
                    {
                        ShippingOrderStockupDTO temp = new ShippingOrderStockupDTO();

                        List<ShippingStockupDetailDTO> ssdList = new List<ShippingStockupDetailDTO>();

                        // 收件人
                        temp.CUSTOMER_ID = item.CUSTOMER_ID;
                        temp.CUSTOMER_NAME = item.CUSTOMER_NAME;
                        temp.CUSTOMER_COUNTY = item.CUSTOMER_COUNTY;
                        temp.CUSTOMER_STATE = item.CUSTOMER_STATE;
                        temp.CUSTOMER_ADDRESS = item.CUSTOMER_ADDRESS;
                        temp.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        temp.EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID;
                        temp.ORDER_STATUS_SC = item.ORDER_STATUS_SC;
                        temp.ORDER_TYPE_SC = item.ORDER_TYPE_SC;
                        temp.TRANSPORT_MODE_ID = item.TRANSPORT_MODE_ID;
                        temp.CARRIER_NAME = item.CARRIER_NAME;
                        temp.CREATED_DATE = item.CREATED_DATE;
                        temp.IS_CANCEL = item.IS_CANCEL;
                        temp.REQUEST_SHIP_DATE = item.REQUEST_SHIP_DATE;
                        temp.RETURN_VENDOR_ID = item.RETURN_VENDOR_ID;
                        temp.Extend(item, "SO_UDF", false, "SO_UDF");
                        temp.SO_REMARK = item.SO_REMARK;
                        // Rows of this order are grouped by location and SKU and ordered by
                        // location, so each detail line is one location and SKU pair.
                        var dist = shippingStockupsData.Where(o => o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID)
                            .GroupBy(o => new { o.LOC, o.SKU_ID }).ToDictionary(g => g.Key, g => g)
                            .OrderBy(o => o.Value.Key.LOC);
                        // Only orders with at least one remaining stockup row are added to the
                        // result.
                        if (dist.Count() != 0)
                        {
                            foreach (var stockup in dist)
                            {
                                ShippingStockupDetailDTO shippingStockupDTO = new ShippingStockupDetailDTO();
                                shippingStockupDTO.LOC = stockup.Key.LOC;
                                shippingStockupDTO.SKU_ID = stockup.Key.SKU_ID;
                                // Each row adds the part not yet picked, with a null PICKED_QTY
                                // read as 0 and overpicks counted as 0; rows with stockup 5 picked
                                // 2, stockup 3 picked null and stockup 2 picked 4 give 3 + 3 + 0 =
                                // 6.
                                shippingStockupDTO.TOTAL_PICK_QTY = stockup.Value.Sum(o => o.STOCKUP_QTY > (o.PICKED_QTY ?? 0)
                                        ? o.STOCKUP_QTY - (o.PICKED_QTY ?? 0)
                                        : 0);

                                shippingStockupDTO.SKU_NAME = skuList.Where(o => o.SKU_ID == stockup.Key.SKU_ID).FirstOrDefault()?.SKU_NAME;
                                // The unit comes from the first row of the group, so if rows of
                                // one location and SKU carry different units only that first one
                                // is shown.
                                shippingStockupDTO.UOM_ID = shippingStockupsData.Where(o => o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && o.LOC == stockup.Key.LOC && o.SKU_ID == stockup.Key.SKU_ID).FirstOrDefault()?.UOM_ID;
                                shippingStockupDTO.UOM_NAME = uomList.Where(o => o.UOM_ID == shippingStockupDTO.UOM_ID).FirstOrDefault()?.UOM_NAME;
                                ssdList.Add(shippingStockupDTO);
                            }
                            temp.Details = ssdList;
                            TempReturn.Add(temp);
                        }
                    }
                }
            }
            //配置开关开启加排序
            bool isSwitchOn = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Solnoren-10026");
            // When this switch is on it takes precedence over Issort: orders are sorted descending
            // by SO_UDF7, then descending by SO_UDF1.
            if (isSwitchOn && TempReturn.Any())
            {
                //注意查询的时候是哪种查询方式返回对应的值即可
                return TempReturn.OrderByDescending(x => x.SO_UDF7).ThenByDescending(y => y.SO_UDF1).ToList();
            }

            if (Issort && TempReturn.Any())
            {
                // Ascending by requested ship date, then by creation date.
                return TempReturn.OrderBy(l => l?.REQUEST_SHIP_DATE).ThenBy(t => t?.CREATED_DATE).ToList();
            }

            return TempReturn;
        }

        /// <summary>
        /// 缺货单分页查询
        /// </summary>
        /// <param name="parneters"></param>
        /// <returns></returns>
        public List<ShippingOrderStockupDTO> SearchStockupOrderInfos(SearchParameters parneters)
        {
            List<ShippingOrderStockupDTO> TempReturn = new List<ShippingOrderStockupDTO>();
            SearchParameters parameters = new SearchParameters();
            // Only designated rows assigned to the current user and still New or PartStockup are
            // read; the caller's filters and paging apply to the order query below.
            int[] uncompletedStatus = { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Unlike SearchStockupOrderInfo there is no LPN filter and the rows are materialized
            // at once.
            var shippingStockupsData = repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.DESIGNATE_BY == LoginUser.UserID
                                                             && o.IS_DESIGNATE == "Y"
                                                             && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                                                             , false).ToList();

            if (shippingStockupsData.Any())
            {
                var dicResult = shippingStockupsData.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);
                // The id condition is appended to the caller's own QueryModel, so the passed
                // object still holds it after the call; it is added only when stockup rows exist,
                // otherwise the method returns an empty list without querying orders.
                parneters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.IsIn,
                    Value = dicResult.Keys.ToList(),
                });

                // Returns only the requested page, with the caller's conditions and the id
                // condition combined in the query.
                var models = repo.GetByPage<v_shipping_list>(parneters, "").ToList();
                var shippingOrderIds = models.Select(n => n.SHIPPING_ORDER_ID).ToList();

                // Trims the stockup rows to orders on this page when the page holds fewer orders
                // than there are grouped ids.
                if (dicResult.Keys.Count != models.Count)
                {
                    shippingStockupsData = shippingStockupsData.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }

                if (models.Any())
                {
                    foreach (var item in models)
                    {
                        // Only header fields and four SO_UDF values are copied; no Details are
                        // attached in this method.
                        ShippingOrderStockupDTO info = new ShippingOrderStockupDTO();
                        info.CUSTOMER_NAME = item.CUSTOMER_NAME;
                        info.CUSTOMER_COUNTY = item.CUSTOMER_COUNTY;
                        info.CUSTOMER_STATE = item.CUSTOMER_STATE;
                        info.CUSTOMER_ADDRESS = item.CUSTOMER_ADDRESS;
                        info.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                        info.EXTERNAL_ORDER_ID = item.EXTERNAL_ORDER_ID;
                        info.ORDER_STATUS_SC = item.ORDER_STATUS_SC;
                        info.ORDER_TYPE_SC = item.ORDER_TYPE_SC;
                        info.TRANSPORT_MODE_ID = item.TRANSPORT_MODE_ID;
                        info.CARRIER_NAME = item.CARRIER_NAME;
                        info.CREATED_DATE = item.CREATED_DATE;
                        info.SO_UDF2 = item.SO_UDF2;
                        info.SO_UDF11 = item.SO_UDF11;
                        info.SO_UDF15 = item.SO_UDF15;
                        info.SO_UDF16 = item.SO_UDF16;
                        TempReturn.Add(info);
                    }
                }
            }
            // Holds one entry per order row of the page, in the order the repository returned
            // them.
            return TempReturn;
        }
    }
}
