/*
 * Handles outbound shipping orders in three ways: it sets a waybill number on one order, writes
 * carrier-specific values into the user-defined fields of a wave's orders that match configured
 * constraint rules, and copies per-customer gross-weight totals onto a wave's detail and transport
 * rows. Reads go through the resolved repository and three caches. Writes are staged with
 * _repo.Update, and each public method that changes data ends with a single _unitofWork.Commit().
 * The caches are stateful: Register selects the current wave, order or constraint, and the
 * Get/Build calls that follow read that selection, so Register must come before them.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.StaticVar;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Model.Cloud;
using SCM.WMS7.Model.Extention.UDF;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Exaction;
using SCM.WMS7.Service.Common.ConstraintMatch;
using SCM.WMS7.Service.AllocationRule;
using SCM.WMS7.Service.EaseMob;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework.ArguEx;
using System.Net.Http;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.MobileMiddle;
using SCM.WMS7.DTO.Insert;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.EdiMapping;
using AutoMapper;
using SCM.Contract.TMS7.IService;
using SCM.WMS7.Service.Common.Cache;
using System.Data.Common;
using Quantum.Framework.Data.EF7;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common.ShippingOrderValidateData;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 出库操作类型
    /// </summary>
    public sealed class velvemexShippingOperationDesc
    {
        /// <summary>
        /// 托盘货品拣货
        /// </summary>
        [Description("托盘货品拣货")]
        public const string LpnSkuPick = "LpnSkuPick";
    }

    /// <summary>
    /// Every collaborator is resolved from the work context once, in the constructor, and then
    /// shared by all methods of the instance.
    /// </summary>
    public class DORLERIXService : BaseService, ILMMYService
    {
        #region 变量定义
        UnitOfWork<scmwmsContext> _unitofWork;
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;
        DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Loads the login user on first access and keeps it for the life of this instance. A null
        /// result is not kept, so the next access calls GetLoginUser again.
        /// </summary>
        private DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = UserContext.GetLoginUser();
                }
                return _user;
            }
        }
        #endregion

        #region 缓存变量
        /// <summary>
        /// Shared by the methods below. Each cache must be filled or registered before it is read.
        /// </summary>
        CacheConstraintsRelatedData cacheConstraintsRelatedData;//缓存限制规则相关数据
        CacheWaveRelatedData cacheWaveRelatedData;//缓存波次数据
        CacheShippingOrderRelatedData cacheShippingOrderRelatedData;//缓存订单数据
        #endregion

        /// <summary>Takes the work context and the data access and caches it holds (nothing set them).</summary>
        public DORLERIXService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            cacheConstraintsRelatedData = unity.Resolve<CacheConstraintsRelatedData>();
            cacheWaveRelatedData = unity.Resolve<CacheWaveRelatedData>();
            cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
        }

        #region 页面接口

        /// <summary>
        /// Throws a BusinessException when no order has the given ID. Otherwise it stamps the
        /// updater and the time and commits straight away, so the new waybill number is saved on
        /// its own.
        /// </summary>
        public void SetWayBillNoByShippingOrderID(string shippingOrderID, string wayBillNo)
        {
            var order = _repo.GetByID<shipping_order>(shippingOrderID);
            if (order == null)
            {
                throw new BusinessException(C.R("Outbound_000006"));
            }
            order.WAYBILL_NO = wayBillNo;
            order.UPDATED_BY = LoginUser.UserID;
            order.UPDATED_DATE = DateTime.Now;
            _repo.Update(order);
            _unitofWork.Commit();
        }
        /// <summary>
        /// 修改订单提货方式
        /// </summary>
        /// <param name="waveId"></param>
        public void WaveModifyCarrierUpdateFields(string waveId)
        {
            #region 数据检测
            // Register selects the wave in the cache. GetOrder returns that wave's row and
            // GetOrderIds returns the IDs of its shipping orders.
            cacheWaveRelatedData.Register(waveId);
            var wave = cacheWaveRelatedData.GetOrder();
            //检测数据是否存在
            CheckWaveExists(wave);
            var shippingOrderIds = cacheWaveRelatedData.GetOrderIds();
            var shippingOrders = new List<shipping_order>();
            // Loads the wave's orders into the list. CheckListExists throws with the given tip if
            // the list is empty.
            cacheShippingOrderRelatedData.Fill(shippingOrderIds, shippingOrders);
            shippingOrders.CheckListExists(Tips.NO_AVAILABLE_DETATIL);
            #endregion
            //构建订单DTO
            var orderDtos = new List<ShippingOrderEditDTO>();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // Each order is registered before BuildOrderDTO, because the DTO is built from
                // whichever order is currently selected.
                cacheShippingOrderRelatedData.Register(shippingOrderId);
                orderDtos.Add(cacheShippingOrderRelatedData.BuildOrderDTO());
            }

            var carrierId = wave.CARRIER_ID;
            var carrier = _repo.Get<carrier>(p => p.CARRIER_ID == wave.CARRIER_ID);
            CheckCarrierExists(carrier);

            //获取限制规则与 限制规则匹配条件
            var carrierConfigs = _repo.GetQueryableByQuery<tt_dorlerix_carrier_config>(p => p.CARRIER_ID == carrier.CARRIER_ID && p.IS_ACTIVE=="Y")
                .OrderBy(p => p.PRIORITY).ToList();
            // With no configs, or with configs that have no lines, the method returns before
            // Commit and nothing changes.
            if (carrierConfigs == null || !carrierConfigs.Any())
            {
                return;
            }
            var carrierConfigIds = carrierConfigs.Select(p => p.ID).ToList();
            var carrieConfigLines = _repo.GetByQuery<tt_dorlerix_carrier_config_line>(p => carrierConfigIds.Contains(p.CARRIER_CONFIG_ID));
            if (carrieConfigLines == null || !carrieConfigLines.Any())
            {
                return;
            }
            //所有配置的限制规则ID
            var allconstraintIds = carrierConfigs.Select(p => p.CONSTRAINT_ID).Distinct().ToList();

            //初始化所有限制规则与限制规则匹配条件
            cacheConstraintsRelatedData.Fill(allconstraintIds, new List<constraints>(), new List<constraints_detail>());

            var constraintMatchManager = _unity.Resolve<IConstraintMatchManager>();
            var needUpdateOrder = orderDtos;
            //遍历所有配置的限制规则,获取其下的配置行，满足限制规则则修改字段
            foreach (var config in carrierConfigs)
            {
                // A config is skipped if it has no constraint ID, has no lines, or its constraint
                // has no details.
                if (string.IsNullOrEmpty(config.CONSTRAINT_ID))
                {
                    continue;
                }
                var lines = carrieConfigLines.Where(p => p.CARRIER_CONFIG_ID == config.ID).ToList();
                if (lines == null || !lines.Any())
                {
                    continue;
                }
                cacheConstraintsRelatedData.Register(config.CONSTRAINT_ID);
                var constraintDetails = cacheConstraintsRelatedData.GetDetails();
                if (constraintDetails == null || !constraintDetails.Any())
                {
                    continue;
                }
                // Maps each field name to the value to write into it. If two lines of one config
                // share the same MAINTENANCE_FIELD, ToDictionary throws.
                var maintenanceFields = lines.ToDictionary(k => k.MAINTENANCE_FIELD, v => v.MAINTENANCE_VALUE);
                
                foreach (var orderDto in needUpdateOrder)
                {
                    // Registering the order here makes GetUdf inside UpdateOrder return this
                    // order's UDF row.
                    cacheShippingOrderRelatedData.Register(orderDto.SHIPPING_ORDER_ID);
                    // The matcher is given the constraint's details with the type SHIPPING_ORDER
                    // and then checks this order's DTO against them.
                    constraintMatchManager.SetDetails(constraintDetails, new string[] { "SHIPPING_ORDER" });//注意设置的时候 限制规则类型
                    var isMatch = constraintMatchManager.IsMatch(orderDto);
                    if (!isMatch)
                    {
                        continue;
                    }
                    UpdateOrder(orderDto, maintenanceFields);
                }
            }

            _unitofWork.Commit();
        }

        /// <summary>
        /// Does nothing when the dictionary is empty. Otherwise it writes the values into the UDF
        /// row of the currently registered order and stages the update. Saving is left to the
        /// caller's Commit.
        /// </summary>
        private void UpdateOrder(ShippingOrderEditDTO orderDto, Dictionary<string, string> fieldVals)
        {
            if (fieldVals == null || !fieldVals.Any())
            {
                return;
            }
            var udf = cacheShippingOrderRelatedData.GetUdf();
            udf.BatchFillValue(fieldVals);
            AutoFillModelData(udf);
            _repo.Update(udf);
        }

        private void CheckCarrierExists(carrier carrier)
        {
            if (carrier == null)
            {
                throw new BusinessException(C.R("承运商不存在或已删除,请检查!"));
            }
        }

        private void CheckWaveExists(wave wave)
        {
            if (wave == null)
            {
                throw new BusinessException(C.R("波次单不存在或已删除,请检查!"));
            }
        }

        /// <summary>
        /// Sums TOTAL_GROSS_WGT per customer across the wave and writes each total onto every
        /// wave_detail and shipping_transport row of that customer's orders. Example: customer C1
        /// has order O1 at 10 and O2 at 5.5, so the total is 15.5. The wave_detail rows of O1 and
        /// O2 get WD_UDF1 "15.5" and their transports get CONTAINER_QTY 15.5.
        /// </summary>
        public void UpdateTotalGrossWGTByWaveId(string waveId)
        {
            var allWaveOrdersOrigin = _repo.GetByQuery<v_shipping_list>(n => n.WAVE_ID == waveId);
            // Rows with an empty CUSTOMER_ID are left out of both dictionaries, so their
            // wave_detail and transport rows are not changed.
            var customerIDGrossWGTDic = allWaveOrdersOrigin.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).GroupBy(n => n.CUSTOMER_ID)
                .ToDictionary(n => n.Key, n => n.Sum(p => p.TOTAL_GROSS_WGT));
            var customerIDOrderIDDic = allWaveOrdersOrigin.Where(n => !string.IsNullOrEmpty(n.CUSTOMER_ID)).GroupBy(n => n.CUSTOMER_ID)
                .ToDictionary(n => n.Key, n => n.Select(a => a.SHIPPING_ORDER_ID).ToList());
            // Includes every order of the wave, including those without a customer, so the
            // transport query loads all of the wave's transports.
            string[] orderIds = allWaveOrdersOrigin.Select(n => n.SHIPPING_ORDER_ID).ToArray();
            var allWaves = _repo.GetByQuery<wave_detail>(n => n.WAVE_ID == waveId);
            var allTransports = _repo.GetByQuery<shipping_transport>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            foreach (var item in customerIDGrossWGTDic)
            {
                var customerId = item.Key;
                // Both dictionaries are grouped with the same filter and key, so this lookup
                // always finds the customer.
                var currentOrderIds = customerIDOrderIDDic[customerId];
                var totalGrossWGT = item.Value;
                allWaves.Where(n => currentOrderIds.Contains(n.SHIPPING_ORDER_ID)).ForEach(n =>
                {
                    n.WD_UDF1 = totalGrossWGT.ToString();
                    _repo.Update(n);
                });
                allTransports.Where(n => currentOrderIds.Contains(n.SHIPPING_ORDER_ID)).ForEach(n =>
                {
                    n.CONTAINER_QTY = totalGrossWGT;
                    _repo.Update(n);
                });
            }
            // One commit saves all the staged detail and transport updates together.
            _unitofWork.Commit();
        }

        #endregion
    }
}
