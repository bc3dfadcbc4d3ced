/*
 * Holds outbound operations: stamping a location-convergence strategy onto shipping orders, and
 * the AD wave helpers that query allocations, summarise a wave per customer, list codes, build
 * print and report inputs, and change carriers. Each method resolves its own repositories from the
 * container on every call and shares no state between calls. Reads go through CrudRepository or
 * CrudRepositoryBase queries. The methods that write mark rows with Update and then call the unit
 * of work's Commit once, after all changes are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Customization.AD;
using SCM.WMS7.DTO.DA;
using SCM.WMS7.DTO.DataMaintenance;
using SCM.WMS7.DTO.DataMaintenance.Product;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MobileShipOrderAssign;
using SCM.WMS7.DTO.NewShipBoardDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Receipt;
using SCM.WMS7.DTO.Report.PO;
using SCM.WMS7.DTO.Report.SO;
using SCM.WMS7.DTO.ShippingOrder;
using SCM.WMS7.DTO.ShipRelateds;
using SCM.WMS7.DTO.Landedor;
using SCM.WMS7.DTO.WaveMaintain;
using SCM.WMS7.DTO.WaveMaintain.AutoCreateWaveList;
using SCM.WMS7.DTO.WaveMaintain.ShippedDetail;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.SelectIdList;
using SCM.WMS7.Service.Tools;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework.Configration;
using Quantum.Framework.Configration.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework.Log;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.WMS7.Model.Models.DTO;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWork.File;
using SCM.WMS7.DTO.Constant;
using SCM.WMS7.Service.Customization;
using SCM.WMS7.Service.General;
using SCM.Contract.ConvertValue.Service;

using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Infrastructure;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx.DataMining;
using SCM.WMS7.Contract.WMS7.Interface;
using Quantum.Mapper.ModelMapper;
using Quantum.Framework;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库信息
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 定位汇总
        /// </summary>
        /// <param name="orderType"></param>
        /// <param name="orderStatus"></param>
        /// <returns></returns>
        public string ShippingOrderSetLocConverge(string orderType, string orderStatus)
        {
            string errorInfo = "";
            var _unitContainer = UnityTool.GetUnityContainer();
            var _unitOfWork = _unitContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var _v_shipping_list_Repository = _unitContainer.Resolve<CrudRepository<v_shipping_list>>();
            var _shipping_order_Repository = _unitContainer.Resolve<CrudRepository<shipping_order>>();
            var _location_converge_Repository = _unitContainer.Resolve<CrudRepository<location_converge>>();
            // Both filters are comma-separated lists, and empty entries are dropped, so "SO,,RT"
            // gives ["SO","RT"]; an empty string gives an empty list, and then no order matches.
            var orderTypeList = orderType.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var orderStatusList = orderStatus.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            // Only orders with no LOC_CONVERGE yet are picked, so an order already given a
            // strategy is never overwritten and running again only handles new orders.
            var shippingOrders = _v_shipping_list_Repository.GetByQuery(a => orderTypeList.Contains(a.ORDER_TYPE_SC) && orderStatusList.Contains(a.ORDER_STATUS_SC.ToString()) && string.IsNullOrEmpty(a.LOC_CONVERGE), true, false);
            List<string> ids = shippingOrders.Select(a => a.SHIPPING_ORDER_ID).ToList();
            // The view rows are used for rule matching, while these tracked shipping_order
            // entities are the ones that get updated.
            List<shipping_order> shipMentOrders = _shipping_order_Repository.GetByQuery(a => ids.Contains(a.SHIPPING_ORDER_ID), true, false);
            LocationConvergeService locationConvergeService = _unitContainer.Resolve<LocationConvergeService>();
            //获取出库的单据汇总策略
            var searchParameters = CommonMethod.BuildSearchParameters(false,
                new ConditionItem { Field = nameof(location_converge.IS_ACTIVE), Method = QueryMethod.EqualTo, Value = "Y" },
                new ConditionItem { Field = nameof(location_converge.LOC_CONVERGE_Mode), Method = QueryMethod.In, Value = new List<string>() { LocConvergeStyle.Customer, LocConvergeStyle.Order } });
            // The page size of 50000 caps how many active strategies are loaded, and the sort by
            // CARGO_ORDER then LOC_CONVERGE decides which strategy counts as first when several
            // still fit an order.
            searchParameters.PageInfo.IsPaging = true;
            searchParameters.PageInfo.PageSize = 50000;
            searchParameters.PageInfo.SortField = "CARGO_ORDER,LOC_CONVERGE";
            List<location_converge> locationConverges = locationConvergeService.Search(searchParameters);
            // One filter DTO is reused for every order, and only its Order property is replaced on
            // each pass.
            RuleSetOrderFilterDTO orderInfo = new RuleSetOrderFilterDTO();
            var vList = WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<Model.Models.v_shipping_list>>(shippingOrders);
            foreach (var vshipping in vList)
            {
                orderInfo.Order = vshipping;
                // RuleSetFilter works on the list it is given, and the Count check below relies on
                // that. A fresh copy per order keeps the full strategy list intact for the next
                // order.
                var converge = new List<location_converge>(locationConverges);
                locationConvergeService.RuleSetFilter(converge, orderInfo);
                if (converge.Count() > 0)
                {
                    // The first strategy left after filtering wins, following the sort set above.
                    var convergeResult = converge.FirstOrDefault();
                    var shippingOrder = shipMentOrders.Where(a => a.SHIPPING_ORDER_ID == vshipping.SHIPPING_ORDER_ID).FirstOrDefault();
                    shippingOrder.LOC_CONVERGE = convergeResult.LOC_CONVERGE;
                    _shipping_order_Repository.Update(shippingOrder);
                }
            }
            // All updates are saved in one commit after the loop. The returned errorInfo is always
            // the empty string it started as.
            _unitOfWork.Commit();
            return errorInfo;
        }

        #region 医药

        /// <summary>
        /// 波次维护分配查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<ADShippingPickDetailDTO> GetAdAllocateList(SearchParameters searchParameters)
        {
            List<ADShippingPickDetailDTO> adShippingPickDetailDTOs = new List<ADShippingPickDetailDTO>();
            var unitContainer = UnityTool.GetUnityContainer();
            // Adds the user's OWNER authority conditions straight into the caller's query model,
            // so the passed searchParameters object is changed.
            searchParameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unitContainer,new[] { "OWNER" }));
            List<ShippingPickDetailQueryDTO> shippingPickDetailQueryDTOs = unitContainer.Resolve<BaseDataServiceEx>().GetQueryModeList<v_shipping_pick_list, ShippingPickDetailQueryDTO>(searchParameters, "", null, "PC");
            return WmsAutoMapper.Mapper.Map<List<ShippingPickDetailQueryDTO>, List<ADShippingPickDetailDTO>>(shippingPickDetailQueryDTOs);
        }

        /// <summary>
        /// 波次分配
        /// </summary>
        /// <param name="waveid"></param>
        /// <param name="customerid"></param>
        /// <returns></returns>
        public List<string> GetADPickOrder(string waveid, string customerid)
        {
            var unitContainer = UnityTool.GetUnityContainer();
            var v_shipping_pick_list_Repository = unitContainer.Resolve<CrudRepository<v_shipping_pick_list>>();
            var shipping_trade_partner_Repository = unitContainer.Resolve<CrudRepository<shipping_trade_partner>>();
            var crudRepositoryBase = unitContainer.Resolve<CrudRepositoryBase>();
            List<v_shipping_pick_list> v_shipping_pick_lists = v_shipping_pick_list_Repository.GetByQuery(a => a.WAVE_ID == waveid && a.CUSTOMER_ID == customerid, true, false);
            var shipOrderIds = v_shipping_pick_lists.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Keeps only the orders that also appear in wave_detail for this wave; .Result waits
            // for the async query to finish.
            var wave_detail_list = crudRepositoryBase.GetByQueryAsync<wave_detail>(q => q.WAVE_ID == waveid && shipOrderIds.Contains(q.SHIPPING_ORDER_ID), true, true).Result;
            shipOrderIds = wave_detail_list.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            // Narrows the pick lines to those surviving orders so the total below counts only
            // them.
            v_shipping_pick_lists = v_shipping_pick_lists.Where(w => shipOrderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();
            //承运商信息
            shipping_trade_partner shippingTradePartner = shipping_trade_partner_Repository.GetByQuery(a => shipOrderIds.Contains(a.SHIPPING_ORDER_ID), true, false).FirstOrDefault();
            // Returns four strings in fixed positions: order count, carrier id, carrier name (null
            // when no trade partner row is found) and the total quantity. For example, lines with
            // allocated 2 plus picked 3 and allocated 1 plus picked 0 give "6", rounded to the
            // configured quantity decimals.
            return new List<string>() {
              shipOrderIds.Count().ToString(),//订单总数
              shippingTradePartner?.CARRIER_ID,//承运商编码
              shippingTradePartner?.CARRIER_NAME,//承运商名称
              Math.Round(v_shipping_pick_lists.Sum(s=>s.ALLOCATED_QTY+s.PICKED_QTY), Convert.ToInt32(CommonMethod.QtFormatSetting.Quantity)).ToString()//总数量
            };
        }

        /// <summary>
        /// 根据波次号获取出货人集合
        /// </summary>
        /// <param name="waveid"></param>
        /// <returns></returns>
        public List<string> GetAdWaveCoustomerList(string waveid)
        {
            List<string> customerIds = new List<string>();
            var unitContainer = UnityTool.GetUnityContainer();
            var shipping_trade_partner_Repository = unitContainer.Resolve<CrudRepository<shipping_trade_partner>>();
            var v_shipping_pick_list_Repository = unitContainer.Resolve<CrudRepository<v_shipping_pick_list>>();
            List<v_shipping_pick_list> v_shipping_pick_lists = v_shipping_pick_list_Repository.GetByQuery(a => a.WAVE_ID == waveid, true, false);
            var shipOrderIds = v_shipping_pick_lists.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var tradePartner = shipping_trade_partner_Repository.GetByQuery(a => shipOrderIds.Contains(a.SHIPPING_ORDER_ID), true, false);
            // Yields one customer id per trade-partner row with no Distinct, so a customer with
            // several orders in the wave appears several times.
            return tradePartner.Select(a => a.CUSTOMER_ID).ToList();
        }

        /// <summary>
        /// 根据编码类型获取系统编码
        /// </summary>
        /// <param name="sysCodeType"></param>
        /// <returns></returns>
        public List<SysCodeDetailQueryDTO> GetADSysCode(string sysCodeType)
        {
            var unitContainer = UnityTool.GetUnityContainer();
            List<SysCodeDetailQueryDTO> dtoList = new List<SysCodeDetailQueryDTO>();
            // Only active codes (IS_ACTIVE "Y") of the given type are returned.
            var sysCodeDetails = unitContainer.Resolve<CrudRepository<sys_code_detail>>().GetByQuery(a=>a.SYS_CODE_TYPE == sysCodeType && a.IS_ACTIVE =="Y", true, false);
            dtoList = WmsAutoMapper.Mapper.Map<List<sys_code_detail>, List<SysCodeDetailQueryDTO>>(sysCodeDetails, dtoList);
            return dtoList;
        }


        #endregion


        #region 出库报表
        /// <summary>
        /// 根据波次获取出库订单
        /// </summary>
        /// <param name="waveid"></param>
        /// <returns></returns>
        public string GetADOrderPrint(string waveid, string customerid)
        {
            var unitContainer = UnityTool.GetUnityContainer();
            // Distinct order ids of the wave and customer are joined with commas, for example
            // "S1,S2". With no matching lines the result is an empty string.
            var orderIds = unitContainer.Resolve<CrudRepository<v_shipping_pick_list>>().GetByQuery(a => a.WAVE_ID == waveid && a.CUSTOMER_ID == customerid, true, false).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            return string.Join(',', orderIds.ToArray());
        }

        /// <summary>
        /// Builds the list of RDH_UDF2 values for a wave and customer, with one entry per unit of
        /// quantity on each pick line of a buyout SKU.
        /// </summary>
        public List<string> GetADReportFiles(string waveid, string customerid)
        {
            var _BaseService = UnityTool.GetUnityContainer().Resolve<CrudRepositoryBase>();
            var v_shipping_pick_lists = _BaseService.GetByQuery<v_shipping_pick_list>(a => a.WAVE_ID == waveid && a.CUSTOMER_ID == customerid,true, true);
            if (!v_shipping_pick_lists.Any())
            {
                // No pick lines means nothing to print, so an empty list is returned before any
                // other query.
                return new List<string>();
            }
            #region
            var sIds = v_shipping_pick_lists.Select(n => n.SKU_ID).Distinct().ToList();
            var lots = v_shipping_pick_lists.Select(n => n.LOT).Distinct().ToList();
            var firstVshippickData = v_shipping_pick_lists.First();
            // The owner comes from the first pick line only, using SKU_OWNER_ID when set and
            // OWNER_ID otherwise; the SKU lookup below uses this single owner for all lines.
            var ownerId = string.IsNullOrEmpty(firstVshippickData.SKU_OWNER_ID) ? firstVshippickData.OWNER_ID : firstVshippickData.SKU_OWNER_ID;
            //可打印的商品
            var canPrintskuIds = _BaseService.GetQueryableByQuery<sku>(q => q.OWNER_ID == ownerId && sIds.Contains(q.SKU_ID) && q.IS_BUYOUT == "Y", false)
                .Select(s => s.SKU_ID).AsNoTracking().ToList();
            sIds = sIds.Where(w => canPrintskuIds.Contains(w)).ToList();
            v_shipping_pick_lists = v_shipping_pick_lists.Where(w => canPrintskuIds.Contains(w.SKU_ID)).ToList();
            // SKU ids and lots are filtered separately here, so rows may pair any listed SKU with
            // any listed lot. The exact SKU and lot pair is matched in the loop below.
            var receipt_detail_History = _BaseService.GetByQuery<receipt_detail_history>(a => sIds.Contains(a.SKU_ID) && lots.Contains(a.LOT) && !(string.IsNullOrEmpty(a.RDH_UDF2)), true, false);
            List<string> imgs = new List<string>();
            foreach (var item in v_shipping_pick_lists)
            {
                // When several history rows share a SKU and lot, the first one found supplies the
                // value.
                var historyData = receipt_detail_History.FirstOrDefault(f => f.SKU_ID == item.SKU_ID && f.LOT == item.LOT);
                if (historyData != null)
                {
                    // The repeat count is the combined allocated, picked and shipped quantity from
                    // GetDecPlus.
                    decimal sumNum = CommonMethod.GetDecPlus(item.ALLOCATED_QTY, item.PICKED_QTY, item.SHIPPED_QTY);
                    // The loop runs while i is below sumNum, so a fractional total rounds up: 2.5
                    // adds the value three times (i = 0, 1, 2), and zero adds nothing.
                    for (int i = 0; i < sumNum; i++)
                    {
                        imgs.Add(historyData.RDH_UDF2);
                    }
                }
            }
            return imgs;
            #endregion
        }



        /// <summary>
        /// 医药修改承运商
        /// </summary>
        /// <param name="shippingOrderIds">出货单集合</param>
        /// <param name="carrierId">承运商编码</param>
        /// <returns></returns>
        public bool ADChangeCarrierId(List<string> shippingOrderIds,string carrierId)
        {
            var _unitContainer = UnityTool.GetUnityContainer();
            var _unitOfWork = _unitContainer.Resolve<UnitOfWork<scmwmsContext>>();
            var _carrier_Repository = _unitContainer.Resolve<CrudRepository<carrier>>();
            var _shipping_trade_partner_Repository = _unitContainer.Resolve<CrudRepository<shipping_trade_partner>>();
            var carrier = _carrier_Repository.GetByID(carrierId);//承运商
            // Nothing is changed when the carrier id is not found or has an empty CARRIER_ID, yet
            // the method still returns true below.
            if (carrier!=null && !string.IsNullOrEmpty(carrier.CARRIER_ID))//存在承运商
            {
                List<shipping_trade_partner> shippingTradePartners = _shipping_trade_partner_Repository.GetByQuery(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID), true, false);//承运商信息
                foreach (shipping_trade_partner item in shippingTradePartners)
                {
                    // Rows already on this carrier are skipped, so only real changes are marked
                    // for update.
                    if (item.CARRIER_ID != carrier.CARRIER_ID)
                    {
                        item.CARRIER_ID = carrier.CARRIER_ID;
                        item.CARRIER_NAME = carrier.CARRIER_NAME;
                        item.CARRIER_ADDRESS = carrier.CARRIER_ADDRESS;
                        item.CARRIER_COUNTY = carrier.CARRIER_COUNTY;
                        item.CARRIER_CITY = carrier.CARRIER_CITY;
                        item.CARRIER_STATE = carrier.CARRIER_STATE;
                        item.CARRIER_ZIP = carrier.CARRIER_ZIP;
                        item.CARRIER_COUNTRY = carrier.CARRIER_COUNTRY;
                        // For contact, fax, phone and email, the first field is used when it is
                        // non-empty; otherwise the second one is used, even if that is empty too.
                        item.CARRIER_CONTACT = string.IsNullOrEmpty(carrier.CARRIER_CONTACT1) ? carrier.CARRIER_CONTACT2 : carrier.CARRIER_CONTACT1;
                        item.CARRIER_FAX = string.IsNullOrEmpty(carrier.CARRIER_FAX1) ? carrier.CARRIER_FAX2 : carrier.CARRIER_FAX1;
                        item.CARRIER_PHONE = string.IsNullOrEmpty(carrier.CARRIER_PHONE1) ? carrier.CARRIER_PHONE2 : carrier.CARRIER_PHONE1;
                        item.CARRIER_EMAIL = string.IsNullOrEmpty(carrier.CARRIER_EMAIL1) ? carrier.CARRIER_EMAIL2 : carrier.CARRIER_EMAIL1;
                        _shipping_trade_partner_Repository.Update(item);
                    }
                }
                // One commit saves every changed trade-partner row together.
                _unitOfWork.Commit();
            }
            return true;
        }
        #endregion
    }
}
