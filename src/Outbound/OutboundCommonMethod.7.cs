/*
 * Checks outbound steps against an owner's outbound validation rules and computes how much an
 * order line may ship. CheckShippingRule loads any order, owner or SKU data the caller did not
 * pass in. It picks the owner's rule detail of type "Before" plus the step and runs the strategy
 * validations built for that step. It then either returns SQL filter fragments for shelf life at
 * Stockup and Allocate, or a message for the first failing lot at Pick and Shipping.
 * GetValidationOTRule finds the same kind of rule detail, and both CheckOrderExceedDeliver
 * overloads use it for an over-ship limit. The wave methods run ExecUpdateWaveStatus or
 * ExecUpdateWaveOrder on the caller's context or on a child container.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.SPBaseModel;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OutboundStrategy;
using SCM.WMS7.Service.Common.PublicMethod;
using FrameWorkCoreApp;
using Quantum.Framework;
using Quantum.Framework.Util;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CacheProvide;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 出库策略验证逻辑
        /// </summary>
        /// <param name="execstep">执行步骤</param>
        /// <param name="unity"></param>
        /// <param name="detaildata">出库单明细数据，不能为空</param>
        /// <param name="orderdata">出库单主表数据，可以为空</param>
        /// <param name="tradePartner"></param>
        /// <param name="shipTransport"></param>
        /// <param name="shipUdf"></param>
        /// <param name="lots"></param>
        /// <param name="ownerModel"></param>
        /// <param name="skuModel"></param>
        /// <param name="skuRuleModel"></param>
        /// <param name="otruleList"></param>
        /// <param name="otruleOFilterList"></param>
        /// <param name="otruleSkuFilterList"></param>
        /// <param name="picks"></param>
        /// <returns>成功返回空，失败返回提示信息</returns>
        public String CheckShippingRule(
           shipping_order_detail detaildata,
           String execstep, // OrderOptionStep 枚举
           Quantum.Framework.IWmsWorkContext unity,
           shipping_order orderdata,
           shipping_trade_partner tradePartner,
           shipping_transport shipTransport,
           shipping_udf shipUdf,
           List<lot_attribute> lots,
           owner ownerModel,
           sku skuModel,
           sku_rule skuRuleModel,
           List<validation_ot_rule_detail> otruleList, List<validation_ot_rule_o_filter> otruleOFilterList, List<validation_ot_rule_sku_filter> otruleSkuFilterList,
           List<shipping_pick_detail> picks
   , ShippingOrderRelatedData shippingRelatedData = null
   , ValidationDisabled disabledValidation = null)
        {
            // stBody is the result: empty means pass or nothing to check. At Stockup and Allocate
            // it carries SQL condition fragments; at Pick and Shipping it carries a localized
            // message.
            string stBody = "";
            UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var reader = unity.Resolve<CrudRepositoryBase>();
            // The owner is looked up by SKU_OWNER_ID with no fallback to OWNER_ID, unlike the SKU
            // lookup below.
            if (ownerModel == null)
                ownerModel = reader.GetByID<Model.Models.owner>(detaildata.SKU_OWNER_ID);
            // With no outbound rule id on the owner the method returns empty at once, so no
            // strategy validation or shelf-life check runs.
            if (string.IsNullOrEmpty(ownerModel.VALIDATION_OT_RULE_ID))
                return stBody;
            if (orderdata == null)
                orderdata = reader.GetByID<shipping_order>(detaildata.SHIPPING_ORDER_ID);
            // Trade partner, transport and UDF rows are all read with the order id as their key.
            if (tradePartner == null)
                tradePartner = reader.GetByID<shipping_trade_partner>(detaildata.SHIPPING_ORDER_ID);
            if (shipTransport == null)
                shipTransport = reader.GetByID<shipping_transport>(detaildata.SHIPPING_ORDER_ID);
            if (shipUdf == null)
                shipUdf = reader.GetByID<shipping_udf>(detaildata.SHIPPING_ORDER_ID);
            // The order and each extension row that exists are mapped into one DTO so the order
            // filter sees all their fields. Members mapped by a later call overwrite those mapped
            // by an earlier one.
            ShippingOrderEditDTO SODTO = new ShippingOrderEditDTO();
            WmsAutoMapper.Mapper.Map(orderdata, SODTO);
            if (tradePartner != null)
                WmsAutoMapper.Mapper.Map(tradePartner, SODTO);
            if (shipTransport != null)
                WmsAutoMapper.Mapper.Map(shipTransport, SODTO);
            if (shipUdf != null)
                WmsAutoMapper.Mapper.Map(shipUdf, SODTO);
            // The SKU owner falls back to OWNER_ID when SKU_OWNER_ID is empty. For example,
            // SKU_OWNER_ID "" and OWNER_ID "A" reads the SKU and its rule by ("A", SKU_ID).
            String sku_ownerId = string.IsNullOrEmpty(detaildata.SKU_OWNER_ID) ? detaildata.OWNER_ID : detaildata.SKU_OWNER_ID;
            if (skuModel == null)
                skuModel = reader.GetByID<sku>(sku_ownerId, detaildata.SKU_ID);
            if (skuRuleModel == null)
                skuRuleModel = reader.GetByID<sku_rule>(sku_ownerId, detaildata.SKU_ID);
            // Taken once so every lot below is measured against the same instant.
            var nowTime = DateTime.Now;
            //库方验证细则
            if (otruleList == null)
                otruleList = CacheMethod.GetValidationOtRuleDetail(ownerModel.VALIDATION_OT_RULE_ID, unity);
            // A null or empty rule list, passed in or cached, ends the method with an empty
            // result.
            if (otruleList == null || otruleList.Count == 0)
                return stBody;
            // Only details typed "Before" plus the step go to the filter; execstep "Pick" keeps
            // "BeforePick" details. The filter returns one detail for this order and SKU, which
            // may be null.
            var OTRuleDetailModel = ValidationOtOrderAndSkuFilter(unity, otruleList.Where(f => f.VALIDATION_OT_TYPE_SC == "Before" + execstep).ToList(), SODTO, skuModel, detaildata, otruleOFilterList, otruleSkuFilterList);

            // Any execstep not listed below, including an unknown string, keeps Preallocate.
            int stepType = OrderOptionStep.Preallocate;
            switch (execstep)
            {
                case "Stockup":
                    stepType = OrderOptionStep.Stockup;
                    break;
                case "Allocate":
                    stepType = OrderOptionStep.Allocate;
                    break;
                case "Pick":
                    stepType = OrderOptionStep.Pick;
                    break;
                case "Shipping":
                    stepType = OrderOptionStep.Shipping;
                    break;
                case "Review":
                    stepType = OrderOptionStep.Review;
                    break;
                default:
                    break;
            }
            // Check's return value, if any, is not read here, so these validations affect this
            // method only through side effects or exceptions.
            var validations = OutboundStrategyValidationBuilder.Builder(stepType, unity, OTRuleDetailModel, detaildata, picks, shippingRelatedData, disabledValidation);
            foreach (var item in validations)
            {
                item.Check();
            }
            // Third-party validation runs only at the Shipping step, after the strategy
            // validations.
            if (stepType == OrderOptionStep.Shipping)
            {
                this.ExtendThirdPartyValidate(unity, OTRuleDetailModel, picks);
            }
            // Shelf-life rules apply only when a rule detail matched this line.
            if (OTRuleDetailModel != null)
            {
                #region 强制效期和出库效期验证
                switch (execstep)
                {
                    // At Stockup and Allocate no lot is examined. Condition fragments are appended
                    // for the allocation query instead, and the method returns right away with
                    // them.
                    case "Stockup":
                    case "Allocate":
                        if (OTRuleDetailModel.IS_CHECK_SHELF_LIFE == "Y")
                        {
                            if (OTRuleDetailModel.PRODUCE_DATE_DAYS != null)
                            {
                                // The produce-day condition is added only when PRODUCE_DATE_DAYS
                                // is set.
                                stBody += string.Format(DBSql.GetSqlByDB(uow.DataContext, SqlBusType.ProduceDayWhere), OTRuleDetailModel.PRODUCE_DATE_DAYS.ToString());
                            }

                            // The allocate condition is always added. SHELF_LIFE_OT_DAYS 30
                            // formats "30" into it, and null or 0 formats "0".
                            stBody += string.Format(DBSql.GetSqlByDB(uow.DataContext, SqlBusType.AllocateWhere), OTRuleDetailModel.SHELF_LIFE_OT_DAYS != null && OTRuleDetailModel.SHELF_LIFE_OT_DAYS != 0 ? OTRuleDetailModel.SHELF_LIFE_OT_DAYS.ToString() : "0");
                            return stBody;
                        }
                        break;
                    // At Pick and Shipping every lot in lots is tested, and the first failing lot
                    // returns its message.
                    case "Pick":
                    case "Shipping":
                        if (OTRuleDetailModel.IS_CHECK_SHELF_LIFE == "Y")
                        {
                            foreach (var l in lots)
                            {
                                // A lot's age is now minus the produce date, rounded to whole
                                // days. For example, with PRODUCE_DATE_DAYS 90, a lot made 95.6
                                // days ago gives 96 > 90 and returns Outbound_000115. Lots with no
                                // or default produce date skip this test.
                                if (OTRuleDetailModel.PRODUCE_DATE_DAYS != null && OTRuleDetailModel.PRODUCE_DATE_DAYS > 0)
                                {
                                    if (l.PRODUCE_DATE != null && l.PRODUCE_DATE != default(DateTime))
                                    {
                                        if (Convert.ToInt32((decimal)(nowTime).Subtract((DateTime)l.PRODUCE_DATE).TotalDays) > OTRuleDetailModel.PRODUCE_DATE_DAYS)
                                        {
                                            stBody = C.R("Outbound_000115");
                                            return stBody;
                                        }
                                    }
                                }
                                // A positive shelf-day value on the rule takes precedence. After
                                // checking it, continue skips the SKU-rule fallback below for this
                                // lot.
                                if (OTRuleDetailModel.SHELF_LIFE_OT_DAYS != null && OTRuleDetailModel.SHELF_LIFE_OT_DAYS > 0)
                                {
                                    decimal? skuRuleShelf = OTRuleDetailModel.SHELF_LIFE_OT_DAYS;
                                    if (skuRuleShelf != null && skuRuleShelf > 0)
                                    {
                                        if (l.EXPIRE_DATE != null)
                                        {

                                            // Remaining days are expire date minus now, rounded.
                                            // For example, with 30 required and expiry in 20.4
                                            // days, 20 < 30 returns Outbound_000116 with the SKU
                                            // id and 20.
                                            if (Convert.ToInt32(((DateTime)l.EXPIRE_DATE).Subtract(nowTime).TotalDays) < skuRuleShelf)
                                            {
                                                stBody = string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, Convert.ToInt32(((DateTime)l.EXPIRE_DATE).Subtract(nowTime).TotalDays));
                                                return stBody;
                                            }
                                        }
                                        else
                                        {
                                            // Without an expire date, expiry is derived as produce
                                            // date plus the SKU rule's SHELF_LIFE_DAYS, with null
                                            // taken as 0. For example, made 100 days ago with 365
                                            // shelf days leaves 265. A lot with neither date
                                            // passes.
                                            if (l.PRODUCE_DATE != null)
                                            {
                                                DateTime produceDate = (DateTime)l.PRODUCE_DATE;
                                                if (Convert.ToInt32(produceDate.AddDays(Convert.ToDouble(skuRuleModel.SHELF_LIFE_DAYS ?? 0)).Subtract(nowTime).TotalDays) < skuRuleShelf)
                                                {
                                                    stBody = string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, Convert.ToInt32(((DateTime)l.PRODUCE_DATE).AddDays(Convert.ToDouble(skuRuleModel.SHELF_LIFE_DAYS)).Subtract(nowTime).TotalDays));
                                                    return stBody;
                                                }
                                            }
                                        }
                                    }
                                    continue;
                                }
                                // This fallback applies when the rule has no positive shelf days.
                                // The SKU rule's SHELF_LIFE_OT_DAYS is used only when
                                // IS_SHELF_LIFE is "Y"; otherwise it is 0 and the lot is not
                                // checked.
                                var ruleshelf = skuRuleModel.IS_SHELF_LIFE.Equals("Y") ? skuRuleModel.SHELF_LIFE_OT_DAYS ?? 0 : 0;
                                if (ruleshelf > 0)
                                {
                                    // Same expire-date, then produce-date test as above, using the
                                    // SKU rule's threshold.
                                    if (l.EXPIRE_DATE != null)
                                    {

                                        if (Convert.ToInt32(((DateTime)l.EXPIRE_DATE).Subtract(nowTime).TotalDays) < ruleshelf)
                                        {
                                            stBody = string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, Convert.ToInt32(((DateTime)l.EXPIRE_DATE).Subtract(nowTime).TotalDays));
                                            return stBody;
                                        }
                                    }
                                    else
                                    {
                                        if (l.PRODUCE_DATE != null)
                                        {
                                            DateTime produceDate = (DateTime)l.PRODUCE_DATE;
                                            if (Convert.ToInt32(produceDate.AddDays(Convert.ToDouble(skuRuleModel.SHELF_LIFE_DAYS ?? 0)).Subtract(nowTime).TotalDays) < ruleshelf)
                                            {
                                                stBody = string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, Convert.ToInt32(((DateTime)l.PRODUCE_DATE).AddDays(Convert.ToDouble(skuRuleModel.SHELF_LIFE_DAYS)).Subtract(nowTime).TotalDays));
                                                return stBody;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
                #endregion
            }
            return stBody;
        }

        /// <summary>
        /// The owner's outbound validation rule detail of type "Before" + execstep that applies to
        /// the detail line; without a line the first such rule detail is used. Null when none.
        /// </summary>
        public validation_ot_rule_detail GetValidationOTRule(IWmsWorkContext unity, string ownerId, string execstep, shipping_order_detail detaildata)
        {
            var reader = unity.Resolve<CrudRepositoryBase>();
            var ownerModel = reader.GetByID<Model.Models.owner>(ownerId);
            // A missing owner or an owner with no rule id yields null.
            if (ownerModel == null || string.IsNullOrEmpty(ownerModel.VALIDATION_OT_RULE_ID))
                return null;
            var otRules = CacheMethod.GetValidationOtRuleDetail(ownerModel.VALIDATION_OT_RULE_ID, unity)?
                .Where(f => f.VALIDATION_OT_TYPE_SC == "Before" + execstep).ToList();
            if (otRules == null || otRules.Count == 0)
                return null;
            // Without a detail line no order or SKU filtering is possible, so the first matching
            // detail is returned.
            if (detaildata == null)
                return otRules.FirstOrDefault();
            // Only the order row is mapped here. Trade partner, transport and UDF fields are not,
            // unlike in CheckShippingRule.
            var orderDto = new ShippingOrderEditDTO();
            WmsAutoMapper.Mapper.Map(reader.GetByID<shipping_order>(detaildata.SHIPPING_ORDER_ID), orderDto);
            var skuOwnerId = string.IsNullOrEmpty(detaildata.SKU_OWNER_ID) ? detaildata.OWNER_ID : detaildata.SKU_OWNER_ID;
            var skuModel = reader.GetByID<sku>(skuOwnerId, detaildata.SKU_ID);
            return ValidationOtOrderAndSkuFilter(unity, otRules, orderDto, skuModel, detaildata);
        }

        /// <summary>
        /// 检查订货量和出库量的关系
        /// </summary>
        /// <param name="orderqty">订货量</param>
        /// <param name="otherqty">出货量</param>
        /// <param name="sysSetting"></param>
        /// <returns>-1：出货量超出订货量，0：不执行后续操作，大于0 当前订单出货量</returns>
        public decimal CheckOrderExceedDeliver(Quantum.Framework.IWmsWorkContext unity, string ownerid, decimal orderqty, decimal otherqty, WHConfigQueryDTO wh = null, CacheSysSetting sysSetting = null, shipping_order_detail shippingDetailmodel = null, string step = null)
        {
            // Without a context, the one from UnityTool is used so the rule and setting lookups
            // can run.
            if (unity == null)
            {
                unity = Tools.UnityTool.GetUnityContainer();
            }
            var val = orderqty;
            // The step defaults to "Allocate", so "BeforeAllocate" details are used unless a step
            // is given.
            var otruleDetailModel = this.GetValidationOTRule(unity, ownerid, step ?? nameof(OrderOptionStep.Allocate), shippingDetailmodel);
            //获取超出出货比例
            if (otruleDetailModel == null || otruleDetailModel.OVER_SHIPP_PERCENT <= 0)
            {
                //没有规则获取setting
                owner_work_setting setting = null;
                // With a setting cache, the key is registered before being read from it; otherwise
                // the setting comes from CacheMethod.
                if (sysSetting != null)
                {
                    sysSetting.Register(ownerid, "SYS-10010");
                    setting = sysSetting.Get(ownerid, "SYS-10010");
                }
                else
                {
                    setting = CacheMethod.GetSetting("SYS-10010", ownerid, unity);
                }
                if (setting != null)
                {
                    // The setting value is a fraction: order 100 with 0.1 allows 110, and 111
                    // shipped returns -1. With no setting, orderqty is returned without comparing
                    // otherqty.
                    var conf = CacheSysSetting.GetSettingDeciamlValue(setting);
                    val = orderqty + orderqty * conf;
                    if (otherqty > val)
                    {
                        return -1;
                    }
                }
            }
            else
            {
                // The rule's percentage is divided by 100: 5 percent on an order of 200 allows
                // 210.
                decimal stprec = (decimal)otruleDetailModel.OVER_SHIPP_PERCENT / 100;
                val = orderqty + orderqty * stprec;
                if (otherqty > val)
                {
                    return -1;
                }
            }
            return val;
        }

        /// <summary>
        /// 检查订货量和出库量的关系
        /// </summary>
        /// <param name="orderqty">订货量</param>
        /// <param name="otherqty">出货量</param>
        /// <returns>-1：出货量超出订货量，大于0 当前订单出货量</returns>
        public decimal CheckOrderExceedDeliver(Quantum.Framework.IWmsWorkContext unity, string ownerid, decimal orderqty, decimal otherqty, out decimal excessQty, WHConfigQueryDTO wh = null, shipping_order_detail shippingDetailmodel = null)
        {
            // This overload also reports the allowance itself: 200 at 5 percent sets excessQty to
            // 10 and returns 210. excessQty keeps that value even when -1 is returned, and stays 0
            // when neither rule nor setting applies.
            excessQty = 0;
            if (unity == null)
            {
                unity = Tools.UnityTool.GetUnityContainer();
            }
            var val = orderqty;
            // The step is fixed to Allocate, and the setting is always read through CacheMethod.
            var otruleDetailModel = this.GetValidationOTRule(unity, ownerid, nameof(OrderOptionStep.Allocate), shippingDetailmodel);
            //获取超出出货比例
            if (otruleDetailModel == null || otruleDetailModel.OVER_SHIPP_PERCENT <= 0)
            {
                //没有规则获取setting
                var setting = CacheMethod.GetSetting("SYS-10010", ownerid, unity);
                if (setting != null)
                {
                    var conf = CacheSysSetting.GetSettingDeciamlValue(setting);
                    excessQty = orderqty * conf;
                    val = orderqty + excessQty;
                    if (otherqty > val)
                    {
                        return -1;
                    }
                }
            }
            else
            {
                decimal stprec = (decimal)otruleDetailModel.OVER_SHIPP_PERCENT / 100;
                excessQty = orderqty * stprec;
                val = orderqty + excessQty;
                if (otherqty > val)
                {
                    return -1;
                }
            }
            return val;
        }

        /// <summary>
        /// 出库完成更新合流
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="waveid"></param>
        /// <param name="wh"></param>
        /// <param name="unity"></param>
        public void UpdateWaveStatus(string shippingorderid, string waveid = "", WHConfigQueryDTO wh = null, Quantum.Framework.IWmsWorkContext unity = null, bool isCommit = true)
        {
            // With a context, the update runs on it and shares its unit of work. Otherwise a child
            // container is created and disposed around the call; wh is passed by ref, so that call
            // can set it.
            if (unity != null)
            {
                ExecUpdateWaveStatus(shippingorderid, waveid, wh, unity, isCommit);
            }
            else
            {
                using (var scope = Tools.UnityTool.GetCreateChildContainer(ref wh))
                {
                    //子线程的容器
                    var unitytask = scope.WorkContext as Quantum.Framework.IWmsWorkContext;
                    ExecUpdateWaveStatus(shippingorderid, waveid, wh, unitytask, isCommit);
                }
            }
        }

        /// <summary>
        /// 更新合流下所有出库单状态
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="waveid"></param>
        /// <param name="wh"></param>
        /// <param name="unity"></param>
        public void UpdateWaveOrder(string shippingorderid, string waveid = "", WHConfigQueryDTO wh = null, Quantum.Framework.IWmsWorkContext unity = null, bool isCommit = true)
        {
            // Same context handling as UpdateWaveStatus, but it runs the per-order update for the
            // wave.
            if (unity != null)
            {
                ExecUpdateWaveOrder(shippingorderid, waveid, wh, unity, isCommit);
            }
            else
            {
                using (var scope = Tools.UnityTool.GetCreateChildContainer(ref wh))
                {
                    //子线程的容器
                    var unitytask = scope.WorkContext as Quantum.Framework.IWmsWorkContext;
                    ExecUpdateWaveOrder(shippingorderid, waveid, wh, unitytask, isCommit);
                }
            }
        }

        /// <summary>
        /// Starts the wave status update on a ScopedTask and does not keep or wait on what Run
        /// returns. The TaskContext is created before the task starts and applied inside it by
        /// SetTaskContext.
        /// </summary>
        public void AsyncUpdateWaveStatus(string waveId, WHConfigQueryDTO wh)
        {
            var task = new TaskContext();
            ScopedTask.Run(taskUnity =>
            {
                task.SetTaskContext();
                using (var scope = Tools.UnityTool.GetCreateChildContainer(ref wh))
                {
                    try
                    {
                        var unitytask = scope.WorkContext as Quantum.Framework.IWmsWorkContext;
                        // Only the wave id is passed: the order id and wh are null. With a context
                        // supplied, UpdateWaveStatus runs the update directly on the child
                        // container's context.
                        UpdateWaveStatus(null, waveId, null, unitytask);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            );
        }
    }
}
