/*
 * Supports picking: it stamps who picked stock-up details, triggers replenishment of piece
 * locations, maps locations to areas, loads shipping orders and builds the stock-up details a
 * picker may see. Most methods start from a wave ID, turn it into shipping order IDs through the
 * wave service, then query or filter rows by SKU and location. Repositories and units of work are
 * resolved from the shared unity context, and ShippingStockupPickedBy depends on this: it edits
 * the rows a repository loaded and then commits a unit of work from the same context.
 * GetShippingStockupDetails applies authorization filters on locations and orders before its SKU,
 * location and system-setting filters.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using SCM.Contract.ConvertValue.StaticFunction;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Dapper;
using FluentFTP.Helpers;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Nest;
using Quantum.Applications.Util.Extensions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.Configration.ConfigrationService;
using SCM.Contract.Configration.Enum;
using SCM.Contract.Configration.IService.IConfigrationService;
using SCM.Contract.ConvertValue;
using SCM.Contract.ConvertValue.ConvertValueService;
using SCM.Contract.ConvertValue.IService.IConvertValueService;
using SCM.Contract.WMS7.Constant.Attributes;
using SCM.Contract.WMS7.IService.IDBService;
using SCM.Contract.WMS7.Service.DBService;
using SCM.Contract.WMS7.Service.IService;
using SCM.Contract.WMS7.Service.LocationService;
using SCM.Contract.WebApi.ApiService;
using SCM.Contract.WebWork.IService.IApiService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.Service;
using SCM.WMS7.Contract.Service.IService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.WebAPI.CommException;
using SCM.WMS7.Service.Wms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper.Configuration;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.MobileCommand;
using SCM.WMS7.Service.Wms.wmsbaseinfo;
using SCM.WMS7.Service.WebAPI.CommErp;
using SCM.WMS7.Service.Schedule;
using SCM.WMS7.Service.Product;
using SCM.WMS7.Service.WMSWave;
using SCM.WMS7.Service.Sample;
using SCM.Contract.TMS7;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.ApiFuncs;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.DB;
using Newtonsoft.Json.Linq;
using Panda.DynamicWebApi.Attributes;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息数据处理类,提供拣选相关的API接口
    /// </summary>
    public partial class BaseInfoService : BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {

        /// <summary>
        /// 记录备货明细的拣货人
        /// </summary>
        /// <param name="waveId">波次ID</param>
        /// <param name="skuId">产品ID</param>
        /// <param name="locs">库位</param>
        public void ShippingStockupPickedBy(string waveId, string skuId, List<string> locs)
        {
            CrudRepositoryBase shippingStockupDetailRepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> shippingStockupDetailUnitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            IShippingWaveService shippingWaveService = unity.Resolve<IShippingWaveService>();
            // The wave's detail rows give its shipping orders, and only stock-up details of those
            // orders are touched.
            List<string> shippingOrderIds = shippingWaveService.GetDetails(waveId).Select(n => n.SHIPPING_ORDER_ID).ToList();
            // Only details still New or PartStockup are stamped, so finished lines keep the picker
            // already recorded.
            int[] stockupStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // Rows must match an order, the SKU and one of the given locations; an empty locs list
            // matches nothing, yet the commit below still runs.
            var shippingStockupDetails = shippingStockupDetailRepository.GetByQuery<shipping_stockup_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId && locs.Contains(n.LOC) && stockupStatus.Contains(n.STOCKUP_STATUS_SC));
            DTO_LOGIN_USER_INFO user = SCM.WMS7.Service.Common.Utility.GetLoginUser();
            foreach (var stockupDetail in shippingStockupDetails)
            {
                // Every matching row gets the current user and local server time, overwriting any
                // earlier picker on a partly stocked line.
                stockupDetail.PICKED_BY = user.UserID;
                stockupDetail.PICKED_DATE = DateTime.Now;
            }
            //统一提交变更
            shippingStockupDetailUnitOfWork.Commit(true);
        }

        /// <summary>
        /// 执行补货
        /// </summary>
        /// <param name="waveId">波次ID</param>
        /// <param name="skuId">产品ID</param>
        /// <param name="locs">库位</param>
        public void ExcReplenishment(string waveId, string skuId, List<string> locs)
        {
            // Only piece locations can be replenished here, so other locations are dropped; if
            // none of the given locations is a piece location the call does nothing.
            List<string> picLocs = SearchPieceLoc(locs).Select(n => n.LOC).ToList();
            if (picLocs.Count == 0)
            {
                return;
            }
            CrudRepositoryBase shippingStockupDetailRepository = unity.Resolve<CrudRepositoryBase>();
            wave? wave = shippingStockupDetailRepository.GetByID<wave>(waveId);
            // Replenishment runs only for a wave that exists and names a template; otherwise the
            // call ends without error.
            if (wave != null && !string.IsNullOrEmpty(wave.WAVE_TEMPLATE_ID))
            {
                WaveStockupService wsdservice = unity.Resolve<WaveStockupService>();
                wave_template? wavetemplate = shippingStockupDetailRepository.GetByID<wave_template>(wave.WAVE_TEMPLATE_ID);
                // Replenishment rules are looked up under the owner returned by ConvertSkuOwner,
                // while the call below still receives the wave's own OWNER_ID.
                var skuOwnerId = CommonMethod.ConvertSkuOwner(wave.OWNER_ID, unity);
                // Rules are limited to this SKU and to the piece locations kept above, so a
                // location that is not a piece location never contributes a rule.
                List<sku_replenishment> skuReplenishments = shippingStockupDetailRepository.GetByQuery<sku_replenishment>(q => skuOwnerId == q.OWNER_ID && skuId == q.SKU_ID && picLocs.Contains(q.LOC));
                // A failed replenishment is logged and does not stop the pick or report that asked for it.
                try
                {
                    wsdservice.ExcReplenishment(wavetemplate, waveId, skuReplenishments, picLocs, new List<string>() { wave.OWNER_ID }, new List<string>() { skuId });
                }
                catch (Exception e)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogError(e);
                }
            }
        }

        /// <summary>
        /// Keeps the given locations whose usage is PieceLoc by asking the location service with an
        /// In condition on LOC and an equality condition on LOC_USAGE_SC, passing the number of
        /// requested locations to BuildSearchParameters.
        /// </summary>
        private List<SCM.WMS7.DTO.Query.LocationQueryDTO> SearchPieceLoc(List<string> locs)
        {
            var locService = unity.Resolve<ILocationService>();
            return locService.GetLocationDtoList(CommonMethod.BuildSearchParameters(locs.Count,
                    new ConditionItem { Field = "LOC", Method = QueryMethod.In, Value = locs },
                new ConditionItem { Field = "LOC_USAGE_SC", Value = "PieceLoc" }
                ));
        }



        /// <summary>
        /// 基于库位查询区域
        /// </summary>
        /// <param name="unity">工作上下文</param>
        /// <param name="locs">库位</param>
        /// <returns></returns>
        private List<string> GetAreaIDsByLocs(IWmsWorkContext unity, List<string> locs)
        {
            CrudRepositoryBase crudRepository = unity.Resolve<CrudRepositoryBase>();
            // Area IDs are found in two hops: locations give their zones, and area_detail rows
            // link zones to areas.
            List<location> locList = crudRepository.GetByQuery<location>(q => locs.Contains(q.LOC));

            // Locations that do not exist yield no zones, so an all-unknown list goes straight to
            // the empty result.
            if (locList.Count > 0)
            {
                // Distinct zones keep the area_detail query small when many locations share a
                // zone.
                List<string> zoneids = locList.Select((s) => s.ZONE_ID).Distinct().ToList();
                //区域关联明细
                List<area_detail> area_Details = crudRepository.GetByQuery<area_detail>(q => zoneids.Contains(q.ZONE_ID));

                if (area_Details.Count > 0)
                {
                    //关联区域
                    return area_Details.Select((s) => s.AREA_ID).Distinct().ToList();
                }
            }

            // An empty list rather than null comes back when no location or no area link is found,
            // so callers can iterate without a null check.
            return new List<string>();
        }

        /// <summary>
        /// 获取出库单信息
        /// </summary>
        /// <param name="shippingOrderIds">出库单列表</param>
        /// <returns></returns>
        private List<ShippingOrderQueryDTO> GetShippingOrders(params string[] shippingOrderIds)
        {
            // Maps shipping_order rows directly, without ToConvertValue, unlike the overload that
            // reads v_shipping_list; calling with no IDs gives an empty array and so an empty
            // list.
            var shippingOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            return WmsAutoMapper.Mapper.Map<List<shipping_order>, List<ShippingOrderQueryDTO>>(
                shippingOrderRepository.GetByQuery(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                );
        }

        /// <summary>
        /// Reads one page of the v_shipping_list view described by queryparameters and maps each
        /// row onto a new DTO, keeping the page order.
        /// </summary>
        private List<ShippingOrderQueryDTO> GetShippingOrders(SearchParameters queryparameters)
        {
            List<ShippingOrderQueryDTO> shippingOrderRepository = new List<ShippingOrderQueryDTO>();

            foreach (v_shipping_list item in unity.Resolve<CrudRepository<v_shipping_list>>().GetByPage(queryparameters, "").ToList()) {
                var dto = new ShippingOrderQueryDTO();
                WmsAutoMapper.Mapper.Map<v_shipping_list, ShippingOrderQueryDTO>(item, dto);
                // ToConvertValue returns the object that is stored, replacing the instance
                // AutoMapper filled.
                dto = dto.ToConvertValue<ShippingOrderQueryDTO>();
                shippingOrderRepository.Add(dto);
            }
            return shippingOrderRepository;
        }

        /// <summary>
        /// 获取备货详情
        /// </summary>
        /// <param name="waveId">波次ID</param>
        /// <param name="customerId">客户ID</param>
        /// <param name="locUsages">库位用途(0:Piece Loc,1:Case Loc,2:Reserve Loc,3:Out of Service Loc)</param>
        /// <returns></returns>
        private List<ShippingStockupDetailQueryDTO> GetShippingStockupDetails(string waveId, string areaId, string customerId, string skuId, bool? isWeighted
            , List<string> locUsages, string shippingContainerId, string picktype = "", string lpn = null, string stockupMode = null, List<string> AuthOrderids = null
            , List<string> AuthLocs = null, string zoneid = null, List<int> stockupStatus = null)
        {
            // Everything hangs on the wave's details; a wave with none returns an empty list at
            // once.
            List<WaveDetailQueryDTO> shippingWaveDetails = unity.Resolve<IShippingWaveService>().GetDetails(waveId);
            if (shippingWaveDetails.Count > 0)
            {
                // With a customer filter, rows whose CUSTOMER_ID is empty are dropped as well as
                // rows for other customers.
                if (!string.IsNullOrEmpty(customerId))
                {
                    //筛选指定客户ID的备货详情 
                    shippingWaveDetails = shippingWaveDetails.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID) && n.CUSTOMER_ID == customerId).ToList();
                }

                //出库单列表
                List<string> shippingOrderIds = shippingWaveDetails.Select(n => n.SHIPPING_ORDER_ID).ToList();
                // If the customer filter removed every order, the empty list at the end is
                // returned.
                if (shippingOrderIds.Count > 0)
                {
                    IWaveStockupService waveStockupService = unity.Resolve<IWaveStockupService>();
                    List<ConditionItem> conditionItems = new List<ConditionItem>();
                    // LPN and stock-up mode become extra equality conditions only when they are
                    // non-empty.
                    if (!string.IsNullOrEmpty(lpn))
                    {
                        conditionItems.Add(new ConditionItem { Field = "LPN_ID", Value = lpn });
                    }
                    if (!string.IsNullOrEmpty(stockupMode))
                    {
                        conditionItems.Add(new ConditionItem { Field = "STOCKUP_MODE", Value = stockupMode });
                    }

                    //获取出库备货详情
                    List<ShippingStockupDetailQueryDTO> shippingStockupDetails = waveStockupService.GetDetails(shippingOrderIds, shippingContainerId, conditionItems, stockupStatus);

                    //服务层控制账号组授权
                    WHConfigQueryDTO whconfig = unity.Resolve<WHConfigQueryDTO>();
                    DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
                    string userSessionId = UserContext.GetUserSessionID();
                    // Callers may pass AuthLocs already computed; null means derive them from the
                    // login user, session, warehouse config and the comma-separated areaId and
                    // zoneid, where "A1,,A2" yields A1 and A2.
                    if (AuthLocs == null)
                    {
                        AuthLocs = CommonMethod.GetValidAuthorizationLocs(loginUser, userSessionId, whconfig, false, unity, string.IsNullOrEmpty(areaId) ? null : areaId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(), string.IsNullOrEmpty(zoneid) ? null : zoneid.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());
                    }
                    // A null or empty AuthLocs applies no location filter, so empty means
                    // unrestricted here.
                    if (AuthLocs != null && AuthLocs.Count > 0)
                    {
                        shippingStockupDetails = shippingStockupDetails.Where(r => AuthLocs.Contains(r.LOC)).ToList();
                    }
                    // Order authorization is resolved the same way, with key "PK" against
                    // wave_detail rows, when the caller passed none.
                    if (AuthOrderids == null)
                    {
                        AuthOrderids = UserLisenceMethod.RenUserLisenceKeyID<wave_detail>("PK", unity.Resolve<WHConfigQueryDTO>(), string.IsNullOrEmpty(areaId) ? null : areaId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(), string.IsNullOrEmpty(zoneid) ? null : zoneid.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());
                    }
                    // A non-null order list filters even when empty, which removes every row; only
                    // a null list falls back to UserLisenceFilter applied to the detail DTOs
                    // themselves.
                    if (AuthOrderids != null)
                    {
                        shippingStockupDetails = shippingStockupDetails.Where(w => AuthOrderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                    }
                    else
                    {
                        shippingStockupDetails = UserLisenceMethod.UserLisenceFilter<ShippingStockupDetailQueryDTO>("PK", shippingStockupDetails, unity.Resolve<WHConfigQueryDTO>(), string.IsNullOrEmpty(areaId) ? null : areaId.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(), string.IsNullOrEmpty(zoneid) ? null : zoneid.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());
                    }
                    //过滤指定的SKU
                    shippingStockupDetails = waveStockupService.FilterBySku(shippingStockupDetails, skuId, isWeighted);

                    //过滤指定的库区、库位用途
                    shippingStockupDetails = waveStockupService.FilterByLoc(shippingStockupDetails, areaId, zoneid, locUsages);

                    //系统设置过滤
                    shippingStockupDetails = waveStockupService.FilteBySysetting(shippingStockupDetails, picktype);

                    // By now rows have passed authorization, then the SKU and weighting filter,
                    // then area, zone and location usage, then the system-setting filter for
                    // picktype, in that order.
                    return shippingStockupDetails;
                }
            }
            // Reached when the wave has no details or no order survives the customer filter.
            return new List<ShippingStockupDetailQueryDTO>();
        }
    }
}
