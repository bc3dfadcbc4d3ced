/*
 * Reads and prepares outbound shipping orders for a partial service class. One private routine
 * takes the owner operation settings linked to a given check function and picks new orders for
 * those owners and order types that have no convergence location yet. It gives each order one free
 * location and collects the order IDs in the caller's list. The public methods read pages of the
 * shipping list view and map the rows to DTOs. They can also narrow by SKU and regroup by
 * priority, read cancel history, or hand off to a shared main query with fixed arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore;
using SCM.WebApi.Auth;
using SCM.WebApi;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WebApi.Util;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.Common.Authorization;
using SCM.WMS7.Model;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using SCM.Contract.Common.Models.Authorization;
using Quantum.FrameWorkCore.WebApp;
using SCM.Contract.Common.Authorization.Model;
using System.Data;
using SCM.WMS7.DTO.Export;
using log4net;
using SCM.WMS7.Service.NAV;
using SCM.WMS7.NAV;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.Service.Jobs;
using SCM.WMS7.Service.Process.WaveOrder;
using SCM.WMS7.Service.Process.ShippingOrder.Operations;
using SCM.WMS7.Service.Process.Alternative.Operations;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Export.Page;
using MySqlConnector;
using SCM.Contract.RoleManage.Authorization.RoleManageAuthor;
using SCM.WMS7.DTO.RoleManage;
using SCM.RoleManage.DTO;
using SCM.Contract.Cloud.Sevices;
using SCM.WebApi.Extensions;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.Service.Process.Transport;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.Service.MainData;
using SCM.Contract.ConvertValue.Extension;
using SCM.WMS7.Service.Validators.DocumentValidator;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.GT;
using SCM.WMS7.DTO.Common;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.Configration;
using SCM.Contract.Configration.Form;
using SCM.WMS7.Service.Services.Interface;
using SCM.WMS7.Service.Services;
using SCM.WebApi.Controllers;
using SCM.WMS7.DTO.Exception;
using SCM.WMS7.Service.MainData.FacilityLayout;
using SCM.Contract.Configration.Form.Model;
using DynamicWebApi;
using SCM.Contract.ConvertValue;
using SCM.WMS7.Contract.Validation.Mobile.Container;
using SCM.WMS7.Contract.Validation.Mobile.Order;
using SCM.WMS7.Service.Process.WaitingTask;
using SCM.WebApi.Service;
using SCM.WMS7.DTO.Cloud;
using VALRIVIK.Common.CommonObject;
using VALRIVIK.DataCollecting.Standard.Business.Entities.ActionType;
using VALRIVIK.WMS.Standard;
using VALRIVIK.WMS.Standard.Entities.ActionType;
using VALRIVIK.WMS.Standard.Entities.ActionType.Dashboard;
using VALRIVIK.WMS.Standard.Entities.OutboundConstraint;
using VALRIVIK.WMS.Standard.Entities.Parameters.BaseInfo;
using VALRIVIK.WMS.Standard.Entities.Waiting;
using System.Xml.Serialization;
using SCM.Contract.Configration.Model;
using SCM.WMS7.Contract.Validation.Facility;
using System.Data.Common;
using FluentFTP.Exceptions;
using SCM.WMS7.DTO.SearchParameters;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Validators;
using SCM.WMS7.Service.Work.Sqls;
using SCM.WMS7.Service.Process.Temp.Concourse;
using Dapper;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息主表服务接口
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        //<1 获取订单>

        /// <summary>
        /// 自动处理执行
        /// </summary>
        /// <param name="unity">工作容器</param>
        /// <param name="owners">货主</param>
        /// <param name="order_Type">订单类型</param>
        /// <param name="orderIDList">订单编号集合</param>
        private void AutomaticProcessExecution(IWmsWorkContext unity, string owners, string order_Type, string TYPE_NAME, ref List<string> orderIDList)
        {
            // All four repositories come from the caller's work context. This method only reads
            // through them and edits loaded entities in memory, and it makes no save call.
            var _shipping_orderRepository = unity.Resolve<CrudRepository<Model.Models.shipping_order>>();
            var _location_convergeRepository = unity.Resolve<CrudRepository<Model.Models.location_converge>>();
            var _owner_op_setting_udfRepository = unity.Resolve<CrudRepository<Model.Models.owner_op_setting_udf>>();
            var _owner_op_settingRepository = unity.Resolve<CrudRepository<Model.Models.owner_op_setting>>();
            //1 获取要执行的业务配置
            var speParam = new SearchParameters();
            // Step one finds the owner_op_setting_udf rows whose CHECK_FUNCTION equals TYPE_NAME.
            // Their OOPS_GUID values then select the matching owner_op_setting rows.
            speParam.QueryModel.Items.Add(new ConditionItem
            {
                Field = "CHECK_FUNCTION",
                Method = QueryMethod.Equal,
                Value = TYPE_NAME,
            });
            var owner_op_setting_udfList = _owner_op_setting_udfRepository.GetByPage(speParam).ToList();
            if (owner_op_setting_udfList == null || owner_op_setting_udfList.Any() == false)
            {
                // When nothing is configured, the ref list is replaced by a new empty list, so any
                // IDs the caller had already put in it are dropped.
                orderIDList = new List<string>();
                return;
            }
            var oopsList = owner_op_setting_udfList.Select(p => p.OOPS_GUID).ToList();
            var ownerOpSettingList = _owner_op_settingRepository.GetByQuery(o => oopsList.Contains(o.OOPS_GUID));
            if (ownerOpSettingList == null || ownerOpSettingList.Any() == false)
            {
                orderIDList = new List<string>();
                return;
            }

            //2 获取集合将达的订单
            var ownerIdList = ownerOpSettingList.Select(o => o.OWNER_ID).Distinct().ToList();
            var orderTypeList = ownerOpSettingList.Select(o => o.ORDER_TYPE_SC).Distinct().ToList();
            if (!String.IsNullOrEmpty(owners))
            {
                // A comma-separated owner argument can only narrow the configured owners, never
                // add to them. Example: configured A and B with "A,C" leaves [A]. Parts are not
                // trimmed, so "A, B" yields " B", which matches nothing.
                var afferentOwnerList = owners.Split(',').ToList();
                ownerIdList = ownerIdList.Where(o => afferentOwnerList.Contains(o)).ToList();
            }
            if (!String.IsNullOrEmpty(order_Type))
            {
                // The order type argument narrows the configured types the same way as the owner
                // argument.
                var afferentorderTypeList = order_Type.Split(',').ToList();
                orderTypeList = orderTypeList.Where(o => afferentorderTypeList.Contains(o)).ToList();
            }
            ownerIdList = ownerIdList.Where(o => ownerOpSettingList.Any(oo => oo.OWNER_ID == o)).ToList();
            // Only locations with status 10 are candidates. Returning here, or at the empty-order
            // check below, leaves orderIDList exactly as passed in, unlike the two earlier empty
            // cases that reset it.
            var op_SettingList = _location_convergeRepository.GetByQuery(l => l.LOC_CONVERGE_STATUS == 10);
            if (op_SettingList == null || op_SettingList.Any() == false)
            {
                return;
            }
            var shippingSpeParam = new SearchParameters();
            shippingSpeParam.QueryModel.Items.Add(new ConditionItem
            {
                Field = "OWNER_ID",
                Method = QueryMethod.In,
                Value = ownerIdList
            });
            shippingSpeParam.QueryModel.Items.Add(new ConditionItem
            {
                Field = "ORDER_TYPE_SC",
                Method = QueryMethod.In,
                Value = orderTypeList
            });
            // Only orders with a null or empty convergence location are picked, so an order that
            // already has one is not assigned again.
            shippingSpeParam.QueryModel.Items.Add(new ConditionItem
            {
                Field = "LOC_CONVERGE",
                Method = QueryMethod.In,
                Value = new List<string> { null, "" }
            });
            shippingSpeParam.QueryModel.Items.Add(new ConditionItem
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.Equal,
                Value = OrderStatus.New
            });
            // The page size equals the number of free locations, so at most one order is read per
            // location. Example: 3 free locations and 5 eligible orders give a first page of 3
            // orders.
            shippingSpeParam.PageInfo = new PageInfo
            {
                CurrentPage = 1,
                PageSize = op_SettingList.Count
            };
            var shippingOrderList = _shipping_orderRepository.GetByPage(shippingSpeParam).ToList();
            if (shippingOrderList == null || shippingOrderList.Any() == false)
            {
                return;
            }
            // Each order takes the first remaining location and sets that location's status to 30.
            // The location is then removed from the local list so no two orders get the same one.
            // Each order ID is appended to the caller's list, not to a fresh one.
            foreach (var shippingOrder in shippingOrderList)
            {
                var op_Setting = op_SettingList.FirstOrDefault();
                if (op_Setting == null)
                {
                    return;
                }
                shippingOrder.LOC_CONVERGE = op_Setting.LOC_CONVERGE;
                op_Setting.LOC_CONVERGE_STATUS = 30;
                op_SettingList.Remove(op_Setting);
                orderIDList.Add(shippingOrder.SHIPPING_ORDER_ID);
            }
        }

        /// <summary>
        /// 出库相关信息查询
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="where">模型条件模型</param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrdersByQuery(SearchParameters queryparameters, string where = null)
        {
            var dtoResultList = new List<ShippingOrderQueryDTO>();

            // Reads one page of the v_shipping_list view, using the optional raw where text, and
            // maps it into a new list without reordering.
            var result = this.unity.Resolve<CrudRepository<Model.Models.v_shipping_list>>().GetByPage(queryparameters, where).ToList();
            WmsAutoMapper.Mapper.Map(result, dtoResultList);
            return dtoResultList;
        }


        public List<ShippingOrderQueryDTO> GetShippingOrdersBySkuQuery(SearchParameters queryparameters, string sku)
        {
            var _shipping_order_detailRepository = this.unity.Resolve<CrudRepository<Model.Models.shipping_order_detail>>();
            //需要根据SKUID查询对应的ShippingID

            if (!String.IsNullOrEmpty(sku))
            {
                // Collects the distinct order IDs whose detail lines carry exactly this SKU ID.
                // The IN condition is added to the caller's own SearchParameters, so reusing that
                // object later keeps the SKU filter.
                var shippingID = _shipping_order_detailRepository.GetByQuery(n => sku.Equals(n.SKU_ID)).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                queryparameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = shippingID.ToArray()
                });
            }

            var dtoListTemp = new List<ShippingOrderQueryDTO>();

            // Only this one page is read, so the priority regrouping below reorders rows within
            // the page and not across all matching orders.
            var result = this.unity.Resolve<CrudRepository<Model.Models.v_shipping_list>>().GetByPage(queryparameters);
            WmsAutoMapper.Mapper.Map(result, dtoListTemp);


            List<ShippingOrderQueryDTO> dtoFinalList = new List<ShippingOrderQueryDTO>();
            // Equals is called on each row's own PRIORITY, so every row needs a non-null
            // code. The result keeps only High, then Middle, then Low, with each group in page
            // order. Rows with any other code are left out. This is why the count can be smaller
            // than the page that was read.
            List<ShippingOrderQueryDTO> HighDTOList = dtoListTemp.Where(s => s.PRIORITY.Equals("High")).ToList();
            if (HighDTOList != null && HighDTOList.Count > 0)
            {
                dtoFinalList.AddRange(HighDTOList);
            }

            // Middle rows follow every High row and keep their page order.
            List<ShippingOrderQueryDTO> MiddleDTOList = dtoListTemp.Where(s => s.PRIORITY.Equals("Middle")).ToList();
            if (MiddleDTOList != null && MiddleDTOList.Count > 0)
            {
                dtoFinalList.AddRange(MiddleDTOList);
            }

            // Low rows come last, and the three Where passes each scan the whole page once.
            List<ShippingOrderQueryDTO> LowDTOList = dtoListTemp.Where(s => s.PRIORITY.Equals("Low")).ToList();
            if (LowDTOList != null && LowDTOList.Count > 0)
            {
                dtoFinalList.AddRange(LowDTOList);
            }

            return dtoFinalList.ToConvertValue<List<ShippingOrderQueryDTO>>();
        }


        public List<ShippingDetailCancelHistoryQueryDTO> GetShippingDetailCancelHistoryQuery(SearchParameters queryparameters)
        {
            // Uses the generic query helper to map shipping_detail_cancel_history rows into the
            // DTO, with fixed values passed for the other arguments.
            var baseDataService = this.unity.Resolve<BaseDataServiceEx>();
            return baseDataService.GetQueryModeList<Model.Models.shipping_detail_cancel_history, ShippingDetailCancelHistoryQueryDTO>(queryparameters, "", null, "PC").ToList();
        }

        /// <summary>
        /// 根据条件分页查询装运订单
        /// </summary>
        /// <param name="queryparameters">查询分页</param>
        /// <param name="mercyType">特殊处理标记，为了减少一次查询增加快速响应速度，通过此参数决定是否该查询查询某个客户有没有品类，目前只有拣货任务调用</param>
        /// <returns></returns>
        public List<ShippingOrderQueryDTO> GetShippingOrderListByQuery(SearchParameters queryparameters, WHConfigQueryDTO wh, string mercyType = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.CurrentAndChildren)
        {
            // A thin entry point that fixes the last three arguments of the main query to true,
            // "PK" and null. Every caller of this method therefore shares that setup and can only
            // choose the warehouse, mercyType and filter level.
            return GetShippingOrderListByQueryMain(queryparameters, wh, mercyType, filterLevel, true, "PK", null);
        }

    }
}
