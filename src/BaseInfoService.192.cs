/*
 * Reads warehouse shipping data for one warehouse. Each method resolves a per-warehouse container
 * from wh through UnityTool, queries through repositories or the EF data context, and maps the
 * entities to query DTOs with WmsAutoMapper. Pick details then get SOD_UDF11 and a status
 * description, and detail history gets external order ids from shipping_order. Packing and
 * packing-detail pages are mapped row by row and passed through ToConvertValue. The packing-detail
 * query rewrites a SKU_ID condition into a CARTON_NO IN condition before paging, and it does this
 * on the caller's SearchParameters object.
 */
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.CommonToQuantum.WMWebApi_Portable.GraphqlClient;
using SCM.CommonToQuantum.WMWebApi_Portable.GraphqlClient.Context;
using SCM.CommonToQuantum.WMWebApi_Portable.GraphqlClient.Repository;
using SCM.CommonToQuantum.WMWebApi_Portable.Setting;
using SCM.Contract.Common;
using SCM.Contract.MI;
using SCM.Contract.TMS7.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IRepository;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.LoadBalance.Proxy.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Behaviors;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.MessageQueue;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Pick ids take precedence: order ids are used only when pickids is null or empty. If both
        /// are null or empty, no query runs and an empty list is returned. For example, pickids
        /// empty and orderids ["SO1"] returns every pick row of order SO1.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GetShippingPickDetailIdInfos(List<string> pickids, List<string> orderids, WHConfigQueryDTO wh)
        {
            var Container = UnityTool.GetUnityContainer(ref wh);
            var uowBase = Container.Resolve<UnitOfWork<scmwmsContext>>();

            var dataModel = new List<v_shipping_pick_list>();

            if (pickids != null && pickids.Any())
            {
                dataModel = uowBase.DataContext.v_shipping_pick_list.AsNoTracking()
                    .Where(w => pickids.Contains(w.PICK_ID)).ToList();
            }
            else if (orderids != null && orderids.Any())
            {
                dataModel = uowBase.DataContext.v_shipping_pick_list.AsNoTracking()
                    .Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            }

            var queryDTO = WmsAutoMapper.Mapper.Map<List<v_shipping_pick_list>, List<ShippingPickDetailQueryDTO>>(dataModel);

            if (queryDTO.Any())
            {
                var orderStatusList =
                    new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, Container);

                var pickOrderIds = queryDTO.Select(n => n.SHIPPING_ORDER_ID).Distinct();

                var orderLineIds = queryDTO.Select(n => n.ORDER_LINE_ID).Distinct();

                var sodUdfModels = uowBase.DataContext.shipping_detail_udf.AsNoTracking().Where(w =>
                    pickOrderIds.Contains(w.SHIPPING_ORDER_ID) && orderLineIds.Contains(w.LINE_ID)).ToList();

                // Grouping by order and line means one lookup in the UDF rows per pair rather than
                // per pick row.
                foreach (var itemGroup in queryDTO.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }))
                {
                    var currentOrderDetail = sodUdfModels.FirstOrDefault(n =>
                        n.SHIPPING_ORDER_ID == itemGroup.Key.SHIPPING_ORDER_ID &&
                        n.LINE_ID == itemGroup.Key.ORDER_LINE_ID);

                    // When no UDF row matches the pair, SOD_UDF11 keeps whatever value the mapper
                    // gave it.
                    if (currentOrderDetail != null)
                    {
                        itemGroup.ForEach(n =>
                        {
                            n.SOD_UDF11 = currentOrderDetail.SOD_UDF11;
                        });
                    }

                    itemGroup.ForEach(n =>
                    {
                        // The numeric status code is turned into a string to look up its name in
                        // the shipping order status code set.
                        n.ORDER_STATUS_DESCR = orderStatusList.GetDetailName(n.ORDER_STATUS_SC.ToString());
                    });
                }
            }

            return queryDTO;
        }

        /// <summary>
        /// Pages shipping_detail_history with the caller's conditions and copies EXTERNAL_ORDER_ID
        /// and EXTERNAL_ORDER_ID2 from each row's shipping order. An empty page yields an empty
        /// list.
        /// </summary>
        public List<ShippingDetailHistoryQueryDTO> GetShippingDetailHistoryListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var redisKey = string.Empty;

            //获取容器
            var container = UnityTool.GetUnityContainer(ref wh);
            var wrapperSource = container.Resolve<CrudRepositoryBase>();

            // Both calls receive queryparameters and run before GetByPage, so any conditions they
            // add apply to the page that is read.
            AddLoggerUserSearchParameter(queryparameters, container, true);
            CommonMethod.SearchAddAuthAreaOrLoc<shipping_detail_history>(queryparameters, wh, null, null);

            var shippingDetailHistoryList = wrapperSource
                .GetByPage<shipping_detail_history>(queryparameters, "", false).ToList();

            var result = new List<ShippingDetailHistoryQueryDTO>();

            if (shippingDetailHistoryList != null && shippingDetailHistoryList.Count > 0)
            {
                result = WmsAutoMapper.Mapper.Map<List<shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>(shippingDetailHistoryList);
            }

            if(result.Any())
            {
                var orderIds = result.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                // All orders on the page are fetched in one query instead of one query per history
                // row.
                var orderModel = wrapperSource.GetByQuery<shipping_order>(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true, false);

                foreach (var item in result.GroupBy(g => g.SHIPPING_ORDER_ID))
                {
                    // Rows whose order is not found keep the external ids produced by the mapper.
                    var data = orderModel.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.Key);

                    if (data != null)
                    {
                        item.ToList().ForEach(f =>
                        {
                            f.EXTERNAL_ORDER_ID = data.EXTERNAL_ORDER_ID;
                            f.EXTERNAL_ORDER_ID2 = data.EXTERNAL_ORDER_ID2;
                        });
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Pages shipping_packing, maps each row and applies ToConvertValue. A null or empty page
        /// returns a new empty list.
        /// </summary>
        public List<ShippingPackingQueryDTO> GetShippingPackingByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var redisKey = string.Empty;
            //获取容器
            var container = UnityTool.GetUnityContainer(ref wh);
            var workSource = container.Resolve<CrudRepository<shipping_packing>>();
            var shippingPackingList = workSource.GetByPage(queryparameters, "", false).ToList();

            if (shippingPackingList != null && shippingPackingList.Count > 0)
            {
                var result = new List<ShippingPackingQueryDTO>();

                foreach (var item in shippingPackingList)
                {
                    var shippingDetailListDTO = WmsAutoMapper.Mapper.Map<shipping_packing, ShippingPackingQueryDTO>(item);
                    shippingDetailListDTO = shippingDetailListDTO.ToConvertValue<ShippingPackingQueryDTO>(true, 5);
                    result.Add(shippingDetailListDTO);
                }

                return result;
            }
            else
            {
                return new List<ShippingPackingQueryDTO>();
            }
        }


        /// <summary>
        /// Without a SKU_ID condition, queryparameters goes to the detail page query unchanged.
        /// With one, the SKU search is first resolved to carton numbers of a single packing.
        /// </summary>
        public List<ShippingPackingDetailQueryDTO> GetShippingPackDetailByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            var redisKey = string.Empty;

            //获取容器
            var container = UnityTool.GetUnityContainer(ref wh);
            var packingSource = container.Resolve<CrudRepository<shipping_packing>>();
            var packingDetailSource = container.Resolve<CrudRepository<shipping_packing_detail>>();
            var tempDetailSource = container.Resolve<CrudRepository<shipping_packing_detail_list>>();

            var skuidSearch = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SKU_ID");

            if (skuidSearch != null)
            {
                // A packing is needed to scope the SKU search. SHIPPING_PACKING_ID is tried first,
                // then the first packing of SHIPPING_ORDER_ID. If neither finds one, the method
                // throws with a localized message.
                shipping_packing packingModel = null;
                var searchpackid = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SHIPPING_PACKING_ID");
                if (searchpackid != null)
                {
                    var tempid = searchpackid.Value.ToString();
                    packingModel = packingSource.GetByID(tempid);
                }
                var searchorderid = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "SHIPPING_ORDER_ID");
                if (packingModel == null && searchorderid != null)
                {
                    var tempid = searchorderid.Value.ToString();
                    packingModel = packingSource.GetByQuery(q => q.SHIPPING_ORDER_ID == tempid, true, false).FirstOrDefault();
                }

                if (packingModel == null)
                {
                    throw new Exception(C.R("WebApiService_000101"));
                }

                var searchskuids = new List<string>();
                // The value can be a string array or a comma-separated string. Empty entries are
                // dropped, so "A,B,,C" becomes ["A","B","C"].
                if (skuidSearch.Value.GetType() == typeof(string[]))
                {
                    searchskuids = (skuidSearch.Value as string[]).ToList();
                }
                else
                {
                    searchskuids = skuidSearch.Value.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                

                var ownerId = packingModel.OWNER_ID;

                //尝试寻找skuBarCode的情况
                try
                {
                    // Each search value is tried as a barcode of the packing's owner. If any SKU
                    // ids come back, they replace the whole list, and values that resolved to
                    // nothing are dropped. If a lookup throws, the error is logged at debug level
                    // and the search values are kept as they were before the loop.
                    var cacheskuids = new List<string>();
                    searchskuids.ForEach((f) =>
                    {
                        cacheskuids.AddRange(CommonMethod.GetSkuIDBySkuBarcode(ownerId, f, wh));
                    });
                    if (cacheskuids.Count > 0)
                    {
                        searchskuids = cacheskuids;
                    }
                }
                catch (Exception ex)
                {
                    LogEx.LogDebug(ex.Message);
                }

                // Every detail-list row of the packing is fetched. The SKU filter below is applied
                // in memory.
                var templist = tempDetailSource.GetByQuery(q => q.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID, true, false);

                if (searchskuids.Count > 0)
                {
                    var cardno = new List<shipping_packing_detail_list>();
                    foreach (var item in searchskuids)
                    {
                        // Matching ignores case and accepts a substring in either direction. For
                        // example, search "ab" matches SKU "XAB1", and search "XAB12" also matches
                        // SKU "AB1". Matches from all search values are combined.
                        cardno = cardno.Union(
                            templist.Where(w => item.ToUpper().Contains(w.SKU_ID.ToUpper())
                                                || (w.SKU_ID.ToUpper()).Contains(item.ToUpper())
                        ).ToList()).ToList();
                    }
                    // If no SKU matches, the method returns an empty list without running the page
                    // query.
                    if (!cardno.Any())
                    {
                        return new List<ShippingPackingDetailQueryDTO>();
                    }
                    else
                    {
                        templist = cardno;
                    }
                }

                // The carton numbers of the remaining rows become the filter. If the search list
                // ended up empty, every carton of the packing is used.
                var cartonNoList = templist.Select(s => s.CARTON_NO).Distinct().ToArray();

                // If the packing has no detail-list rows, no CARTON_NO condition is added. SKU_ID
                // is still removed, so the page query runs on the other conditions alone.
                if (cartonNoList != null && cartonNoList.Length > 0)
                {
                    queryparameters.QueryModel.Items.Add(new ConditionItem(
                        "CARTON_NO",
                        Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.IN,
                        cartonNoList
                     ));
                }
                // SKU_ID is removed because the detail query is now filtered by carton. This
                // changes the caller's query model in place.
                queryparameters.QueryModel.Items.Remove(skuidSearch);
            }

            // The page query sees the rewritten conditions when a SKU search was given, otherwise
            // the original ones.
            var shippingPackingList = packingDetailSource.GetByPage(queryparameters, "", false).ToList();

            if (shippingPackingList != null && shippingPackingList.Count > 0)
            {
                var result = new List<ShippingPackingDetailQueryDTO>();

                foreach (var item in shippingPackingList)
                {
                    var shippingDetailListDTO = WmsAutoMapper.Mapper.Map<shipping_packing_detail, ShippingPackingDetailQueryDTO>(item);
                    // Same conversion as for packing rows, applied to each detail DTO.
                    shippingDetailListDTO = shippingDetailListDTO.ToConvertValue<ShippingPackingDetailQueryDTO>(true, 5);
                    result.Add(shippingDetailListDTO);
                }
                return result;
            }
            else
            {
                return new List<ShippingPackingDetailQueryDTO>();
            }
        }
    }
}
