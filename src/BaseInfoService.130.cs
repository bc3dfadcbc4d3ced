/*
 * Adds two outbound query methods to BaseInfoService. One merges shipping order detail lines into
 * one row per SKU. The other reads a page of the pick-list view and first rewrites any area filter
 * into a zone filter. It then adds LPN data, a pack-level quantity and area IDs to each row. The
 * area detail list is shared between the filter step and the per-row step, so it is loaded only
 * once.
 */
using AutoMapper;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Transaction;
using Quantum.FrameWorkCore.Transaction.Models;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.ExceptionEx;
using Quantum.FrameWorkCore.Utility.ExceptionEx.Enumeration;
using Quantum.FrameWorkCore.Utility.Extension;
using SCM.Contract.ConvertValue;
using SCM.Contract.FunctionExecute.Atomic;
using SCM.Contract.FunctionExecute.Model;
using SCM.Contract.Message.Interface;
using SCM.Contract.Utils;
using SCM.RoleManage;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Msg;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryParam;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.OutBoundEx;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OutBoundEx;
using SCM.WMS7.Service.Rfid;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebApi.PrintLabel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据模块服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 根据出库单的ID集合查询按产品汇总的出库明细信息
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="skuId"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<ShippingOrderDetailQueryDTO> GetShippingOrderDetailsGroupSku(List<string> ids, string skuId, RoleManage.DTO.WHConfigQueryDTO wh)
        {
            // Rows are grouped by SKU_ID, and non-summed fields come from the first row of each
            // group. For example, two SKU A rows with ORDER_QTY 5 and 3 become one SKU A row with
            // ORDER_QTY 8. The same summing applies to the allocated, picked, shipped and stock-up
            // quantities.
            return GetShippingOrderDetails(ids, wh, skuId).GroupBy(n => n.SKU_ID).Select(n =>
            {
                var st = n.First();
                ShippingOrderDetailQueryDTO result = WmsAutoMapper.Mapper.Map<ShippingOrderDetailQueryDTO, ShippingOrderDetailQueryDTO>(st);
                result.ORDER_QTY = n.Sum(m => m.ORDER_QTY);
                result.ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY);
                result.PICKED_QTY = n.Sum(m => m.PICKED_QTY);
                result.SHIPPED_QTY = n.Sum(m => m.SHIPPED_QTY);
                result.STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY);
                return result;
            }).ToList();
        }

        /// <summary>
        /// Returns an empty list when the page has no rows. An empty packLevel skips the
        /// pack-quantity lookup, so PACK_LEVEL_QTY is left as mapped.
        /// </summary>
        public List<ShippingPickDetailQueryDTO> GetShippingPickDetailListByQuery(DynamicSearch.SearchParameters queryparameters, RoleManage.DTO.WHConfigQueryDTO wh, string packLevel = "")
        {

            string strWave = string.Empty;
            var container = Tools.UnityTool.GetUnityContainer(ref wh);
            var shippingPickDetailListRepository = container.Resolve<CrudRepository<v_shipping_pick_list>>();
            var lpnRepository = container.Resolve<CrudRepository<lpn>>();
            var locationRepositroy = container.Resolve<CrudRepository<location>>();
            var areaDetailRepositroy = container.Resolve<CrudRepository<area_detail>>();
            // The SYS-10051 setting gives the sort field only when the caller supplied none and
            // the setting has a non-empty value.
            if (string.IsNullOrEmpty(queryparameters.PageInfo.SortField))
            {
                var owner_work_setting_df = CacheMethod.GetSetting("SYS-10051", null, container);
                if (owner_work_setting_df != null && !string.IsNullOrEmpty(owner_work_setting_df.VALUE))
                {
                    queryparameters.PageInfo.SortField = owner_work_setting_df.VALUE;
                }
            }
            AddLoggerUserSearchParameter(queryparameters, container);

            List<area_detail> areadetaillist = new List<area_detail>();
            // Only the first AREA_ID item is read, and only Equal and In filters are rewritten.
            // Any other method falls through to the permission filtering below.
            var areaIdItem = queryparameters.QueryModel.Items.FirstOrDefault(f => f.Field == "AREA_ID");
            if (areaIdItem != null && (areaIdItem.Method == QueryMethod.Equal || areaIdItem.Method == QueryMethod.In))
            {
                var areaidlist = new List<string>();
                if(areaIdItem.Method == QueryMethod.Equal)
                {
                    areaidlist.Add(areaIdItem.Value.ToString());
                }
                else if(areaIdItem.Method== QueryMethod.In)
                {
                    areaidlist.AddRange(areaIdItem.Value as string[]);
                }
                // The item is rewritten in place into a ZONE_ID In filter over the zones of those
                // areas. For example, area A1 with zones Z1 and Z2 becomes ZONE_ID In [Z1, Z2].
                // The fetched area details are kept for the per-row step.
                areadetaillist = areaDetailRepositroy.GetByQuery(q => areaidlist.Contains(q.AREA_ID), true).ToList();
                areaIdItem.Field = "ZONE_ID";
                areaIdItem.Method = QueryMethod.In;
                areaIdItem.Value = areadetaillist
                    .Select(s => s.ZONE_ID).Distinct().ToList();
            }
            else
            {
                // Area and location permission filters and the license filter are added only when
                // no area filter was rewritten, and only when userLisenseOption is null or not
                // disabled.
                if(userLisenseOption == null || !userLisenseOption.Disabled)
                {
                    //除系统账户和业务管理员账户以外的用户，根据储区、库位权限过滤
                    CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_pick_list>(queryparameters, wh);
                    UserLisenceMethod.UserLisenceSearch<v_shipping_pick_list>("PK", queryparameters, wh);
                }
            }
            
            // The filter built from the user's identity is passed to GetByPage as a string,
            // together with the already modified query parameters.
            var query = CommonMethod.FilterDataByUserIdentity<v_shipping_pick_list, v_shipping_pick_list>(queryparameters, MercyType.ShippingExec, "RF", false);
            var resultTemp = shippingPickDetailListRepository.GetByPage(queryparameters, query.ToString(), false).ToList();
            if (resultTemp != null && resultTemp.Count > 0)
            {
                // LPN records are loaded in one query for the distinct LPN IDs on this page,
                // rather than once per row.
                var lpnIdList = resultTemp.Select(s => s.LPN_ID).Distinct().ToList();

                var lpnDtoList = lpnRepository.GetByQuery(q => lpnIdList.Contains(q.LPN_ID)).ToList();
                var zoneIdList = resultTemp.Select(s => s.ZONE_ID).Distinct().ToList();
                // Area details that were already loaded by the area filter are reused. Otherwise
                // they are loaded for the zones that appear on this page.
                if (areadetaillist.Count == 0)
                {
                    areadetaillist = areaDetailRepositroy.GetByQuery(q => zoneIdList.Contains(q.ZONE_ID)).ToList();
                }
                var result = new List<ShippingPickDetailQueryDTO>();

                //计算拣货包装级别数量
                SkuPackService skuPackService = new SkuPackService(container);
                if (!string.IsNullOrEmpty(packLevel))
                {
                    var packList = resultTemp.Select(s => s.PACK_ID).Distinct().ToList();
                    // All distinct pack IDs are registered before the loop, and each row then
                    // calls Init with its own PACK_ID before asking for the level.
                    skuPackService.Register(packList);
                }
                foreach (var shippingPickItem in resultTemp)
                {
                    var tempItem = WmsAutoMapper.Mapper.Map<v_shipping_pick_list, ShippingPickDetailQueryDTO>(shippingPickItem);
                    tempItem = tempItem.ToConvertValue<ShippingPickDetailQueryDTO>();

                    if (!string.IsNullOrEmpty(packLevel))
                    {
                        skuPackService.Init(shippingPickItem.PACK_ID);
                        var rtqty = skuPackService.GetPack(packLevel, true).PACK_QTY.GetValueOrDefault();
                        // A missing or non-positive pack quantity becomes 1. For example, a null
                        // PACK_QTY gives 0, which is stored as 1.
                        tempItem.PACK_LEVEL_QTY = rtqty <= 0 ? 1 : rtqty;
                    }

                    // When a row has an LPN_ID but no matching lpn record, it gets a placeholder
                    // DTO with an empty LPN_ID. Rows without an LPN_ID keep whatever the mapper
                    // set.
                    if (!string.IsNullOrEmpty(tempItem.LPN_ID))
                    {
                        var lpndto = lpnDtoList.FirstOrDefault(f => f.LPN_ID == tempItem.LPN_ID);
                        if (lpndto != null)
                        {
                            tempItem.LPN_DTO = WmsAutoMapper.Mapper.Map<lpn, LpnEditDTO>(lpndto);
                        }
                        else
                        {
                            tempItem.LPN_DTO = new LpnEditDTO() { LPN_ID = "" };

                        }
                    }
                    // If the area filter loaded the details, they cover only the filtered areas,
                    // so AREA_ID lists only those. For example, zone Z1 in areas A1 and A2 gives
                    // "A1,A2" without a filter, but only "A1" when filtering on A1.
                    if (!string.IsNullOrEmpty(tempItem.ZONE_ID) && areadetaillist.Count > 0)
                    {
                        var arealist = areadetaillist.Where(f => f.ZONE_ID == tempItem.ZONE_ID).ToList();
                        if (arealist != null && arealist.Any())
                        {
                            // A zone can belong to several areas, so AREA_ID holds them comma-separated.
                            tempItem.AREA_ID = string.Join(",", arealist.Select(s => s.AREA_ID));
                        }
                    }
                    result.Add(tempItem);
                }
                return result;
            }
            return new List<ShippingPickDetailQueryDTO>();
        }
    }
}
