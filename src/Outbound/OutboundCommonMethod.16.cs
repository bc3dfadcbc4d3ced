/*
 * Validates outbound stock against the SKU owner's outbound validation rules at each order step
 * (allocate, stockup, pick, shipping and others). Every public method follows the same path:
 * resolve the owner, stop if it has no rule set, then narrow the "Before" + step rule details to a
 * single rule through ValidationOtOrderAndSkuFilter. For shelf-life checks during allocation, the
 * matched rule becomes a filter, either as a raw SQL fragment or as a QueryModel.
 * ShippingRuleOnlyCheck runs the outbound strategy processors and then date checks on each lot,
 * throwing a BusinessException on the first failure. A private helper passes each picking result
 * to an external procedure or API and rejects on any returned message.
 */
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SCM.Contract.WMS7.Const;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Returns;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.Original;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.AgvReplenish.DTO;
using SCM.WMS7.Service.AgvReplenish.DTO.Item;
using SCM.WMS7.Service.AgvReplenish.IAgv;
using SCM.WMS7.Service.AgvReplenish.DTO.StandardDataInteract;
using SCM.WMS7.Service.Common.OutboundStrategy.SplitStrategy;
using SCM.WMS7.Service.IoT.DTO;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other.OutboundStrategy;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ExtendThirdParty;
using SCM.WMS7.Service.Common.ExtendThirdParty.DTO;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api;
using SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.OutboundStrategy;
using SCM.WMS7.Service.Common.ValidationOtRule.DTO;
using SCM.WMS7.Service.Wcs.DTO;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework.WorkContextExtend;
using Quantum.FrameWorkCore.WebUI.Data.VueMapping;
using SCM.WMS7.DTO.Enum.DepartureRules;
using SCM.WMS7.Service.Common.ValidationOtRule.IValidationOtRule;
using SCM.WMS7.Service.IoT.DTO.Common;
using C = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    ///  出库公共处理方法
    /// </summary>
    public partial class OutboundCommonMethod : BaseService
    {
        #region 第三方验证


        /// <summary>
        /// 第三方验证
        /// </summary>
        /// <param name="unity">上下文</param>
        /// <param name="rule">出库验证规则明细</param>
        /// <param name="picks">分配或者领料结果</param>
        private void ExtendThirdPartyValidate(IWmsWorkContext unity, validation_ot_rule_detail rule,
            List<shipping_pick_detail> picks)
        {
            // With neither an API address nor a procedure name on the rule, there is nothing
            // external to call, so the rule passes silently. A null rule also ends up here through
            // the null-conditional access.
            if (string.IsNullOrEmpty(rule?.API_ADDRESS) && string.IsNullOrEmpty(rule?.RULE_CALL_NAME))
            {
                return;
            }

            var dbHelper = unity.Resolve<CrudRepositoryBase>();

            // The pick rows are reloaded through the v_shipping_pick_list view by PICK_ID, so the
            // external call receives the view's columns rather than the bare pick detail. If no
            // view rows match, the loop below never runs and nothing is validated.
            var pickIds = picks.Select(s => s.PICK_ID).ToList();

            var pickingResults = dbHelper.GetByQuery<v_shipping_pick_list>(x => pickIds.Contains(x.PICK_ID));

            // One settings object serves every iteration. It carries both targets, and the
            // processor decides which one to use.
            var extendThirdPartySetting = new ExtendThirdPartySettingDTO
            {
                PROC_NAME = rule.RULE_CALL_NAME,
                API_ADDRESS = rule.API_ADDRESS,
            };
            var generator = unity.Resolve<IExtendThirdPartyProcessor>();

            foreach (var pickingResult in pickingResults)
            {
                // Fresh parameter generators are resolved for each picking result, then
                // initialised with that row before being handed to the processor. This keeps one
                // row's parameters from leaking into the next call.
                var procGenerateParam = unity.Resolve<GenerateShippingValidationProcParams>();
                var apiGenerateParam = unity.Resolve<GenerateShippingValidationApiParams>();

                procGenerateParam.Init(pickingResult);
                apiGenerateParam.Init(pickingResult);

                generator.SetParams(procGenerateParam, apiGenerateParam);

                // The external result is read as text. Any non-empty string counts as a rejection
                // message, and null or empty counts as a pass.
                var errMes = generator.Execute(extendThirdPartySetting)?.ToString();

                if (!string.IsNullOrEmpty(errMes))
                {
                    // The first rejection aborts validation of the remaining picking results and
                    // surfaces the external message unchanged.
                    throw new BusinessException(errMes);
                }
            }
        }

        #endregion

        #region 分配触发验货的验证规则过滤

        /// <summary>
        /// 获取配货触发验货的WhereSql
        /// </summary>
        public string GetShippingRuleCheckAllocateSql(shipping_order_detail detaildata, string execstep, IWmsWorkContext unity, CacheOwnerInfo ownerInfo, ShippingOrderRelatedData shippingRelatedData)
        {
            var connectionconfig = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbHelper = unity.Resolve<CrudRepositoryBase>();
            var skuOwner = detaildata.SKU_OWNER_ID;
            // When no owner cache is supplied, the owner is read directly from the database.
            // Otherwise it comes from the cache.
            var owner = ownerInfo == null ? dbHelper.GetByID<owner>(skuOwner) : ownerInfo.GetOwner(skuOwner, false);
            if (string.IsNullOrEmpty(owner.VALIDATION_OT_RULE_ID))
                return string.Empty;

            // The order data, SKU and filter lists feed ValidationOtOrderAndSkuFilter, which picks
            // the rule that applies to this order line.
            var orderData = shippingRelatedData.BuildOrderDTO();

            var sku = ownerInfo.GetSku(skuOwner, detaildata.SKU_ID, false);

            var skuRule = ownerInfo.GetSkuRule(skuOwner, detaildata.SKU_ID);

            var NowData = DateTime.Now;//现在时间
            //获取所有出库验证规则
            var otRules = ownerInfo == null ? CacheMethod.GetValidationOtRuleDetail(owner.VALIDATION_OT_RULE_ID, unity) : ownerInfo.GetValidationOtRuleDetails(owner.VALIDATION_OT_RULE_ID);
            if (otRules == null || otRules.Count() == 0)
                return string.Empty;

            var otRuleOFilters = ownerInfo.GetValidationOtRuleOFilters(owner.VALIDATION_OT_RULE_ID);
            var otRuleSkuFilter = ownerInfo.GetValidationOtRuleSkuFilters(owner.VALIDATION_OT_RULE_ID);
            // Rule details are first restricted to those whose type is "Before" followed by the
            // step name (for example "Allocate" gives "BeforeAllocate"). The filter then returns
            // one matching rule, or null when none applies.
            var rule = ValidationOtOrderAndSkuFilter(unity, otRules.Where(f => f.VALIDATION_OT_TYPE_SC == "Before" + execstep).ToList(), orderData, sku, detaildata, otRuleOFilters, otRuleSkuFilter);
            // Only the allocate and stockup steps produce a shelf-life filter. Every other step,
            // or a rule without the shelf-life flag, yields an empty string, which means no extra
            // condition.
            if (execstep == "Allocate" || execstep == "Stockup")
            {
                if (rule != null && rule.IS_CHECK_SHELF_LIFE == CommonConst.Y)
                {
                    var conditionString = string.Empty;
                    // DBSql supplies a database-specific template for each clause. The produce-day
                    // clause is added only when the rule sets a day limit.
                    if (rule.PRODUCE_DATE_DAYS != null)
                        conditionString = conditionString + string.Format(DBSql.GetSqlByDB(connectionconfig.DataContext, SqlBusType.ProduceDayWhere), rule.PRODUCE_DATE_DAYS.ToString());
                    // The allocate clause is always appended once the flag is on. A null or zero
                    // SHELF_LIFE_OT_DAYS is formatted as "0", so the template receives a number in
                    // every case.
                    conditionString = conditionString + string.Format(DBSql.GetSqlByDB(connectionconfig.DataContext, SqlBusType.AllocateWhere), rule.SHELF_LIFE_OT_DAYS != null && rule.SHELF_LIFE_OT_DAYS != 0 ? rule.SHELF_LIFE_OT_DAYS.ToString() : "0");
                    return conditionString;
                }
            }
            return string.Empty;
        }



        /// <summary>
        /// 获取分配或者备货后触发验货的查询语句
        /// </summary>
        public QueryModel GetShippingRuleCheckAllocateQueryModel(shipping_order_detail detaildata, string execstep, IWmsWorkContext unity, CacheOwnerInfo ownerInfo, ShippingOrderRelatedData shippingRelatedData)
        {
            // DBFlag is a sign multiplier: it turns the SKU's shelf-life days into a backwards
            // offset from today when the latest acceptable production date is computed below.
            var DBFlag = -1;
            var connectionconfig = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbHelper = unity.Resolve<CrudRepositoryBase>();
            var skuOwner = detaildata.SKU_OWNER_ID;
            var owner = ownerInfo == null ? dbHelper.GetByID<owner>(skuOwner) : ownerInfo.GetOwner(skuOwner, false);
            if (string.IsNullOrEmpty(owner.VALIDATION_OT_RULE_ID))
                return null;

            var orderData = shippingRelatedData.BuildOrderDTO();

            var sku = ownerInfo.GetSku(skuOwner, detaildata.SKU_ID, false);

            var skuRule = ownerInfo.GetSkuRule(skuOwner, detaildata.SKU_ID);

            var NowData = DateTime.Now;//现在时间
            //获取所有出库验证规则
            var otRules = ownerInfo == null ? CacheMethod.GetValidationOtRuleDetail(owner.VALIDATION_OT_RULE_ID, unity) : ownerInfo.GetValidationOtRuleDetails(owner.VALIDATION_OT_RULE_ID);
            if (otRules == null || otRules.Count() == 0)
                return null;

            var otRuleOFilters = ownerInfo.GetValidationOtRuleOFilters(owner.VALIDATION_OT_RULE_ID);
            var otRuleSkuFilter = ownerInfo.GetValidationOtRuleSkuFilters(owner.VALIDATION_OT_RULE_ID);
            var rule = ValidationOtOrderAndSkuFilter(unity, otRules.Where(f => f.VALIDATION_OT_TYPE_SC == "Before" + execstep).ToList(), orderData, sku, detaildata, otRuleOFilters, otRuleSkuFilter);
            // This method mirrors GetShippingRuleCheckAllocateSql but builds structured conditions
            // instead of SQL. A null return means no restriction, while an empty QueryModel can be
            // returned when the flag is on but no day limits apply.
            if (execstep == "Allocate" || execstep == "Stockup")
            {
                if (rule != null && rule.IS_CHECK_SHELF_LIFE == CommonConst.Y)
                {
                    var query = new QueryModel();
                    // The produce-date limit admits lots with no production date, or lots produced
                    // on or before today minus PRODUCE_DATE_DAYS. For example, a limit of 30
                    // compares PRODUCE_DATE against the date 30 days ago. Both items carry the
                    // OrGroup label "X,1" for the dynamic-search layer.
                    if (rule.PRODUCE_DATE_DAYS != null && rule.PRODUCE_DATE_DAYS > 0)
                    {
                        query.Items.Add(new ConditionItem { Field = "PRODUCE_DATE", Method = QueryMethod.IsNull, OrGroup = "X,1" });
                        query.Items.Add(new ConditionItem { Field = "PRODUCE_DATE", Method = QueryMethod.LessThanOrEqual, Value = DateTime.Now.Date.AddDays(-1 * Convert.ToDouble(rule.PRODUCE_DATE_DAYS)), OrGroup = "X,1" });
                    }
                    // The rule's own lead-time days win when they are set and non-zero. Otherwise
                    // the SKU's SHELF_LIFE_OT_DAYS applies, but only when the SKU has shelf life
                    // enabled, and in all remaining cases the value is 0 and no expiry condition
                    // is added.
                    var shelfLifeOtDays = rule.SHELF_LIFE_OT_DAYS != null && rule.SHELF_LIFE_OT_DAYS != 0 ? rule.SHELF_LIFE_OT_DAYS : skuRule.IS_SHELF_LIFE.Equals(CommonConst.Y) ? skuRule.SHELF_LIFE_OT_DAYS : 0;
                    if (shelfLifeOtDays != null && shelfLifeOtDays > 0)
                    {
                        // Four items carry three OrGroup labels. Missing expiry or production
                        // dates share "X,2", the production-date bound is "X,3" and the expiry
                        // bound is "X,4". How these labels combine is decided by the consumer of
                        // QueryModel.
                        query.Items.Add(new ConditionItem { Field = "EXPIRE_DATE", Method = QueryMethod.IsNull, OrGroup = "X,2" });
                        query.Items.Add(new ConditionItem { Field = "PRODUCE_DATE", Method = QueryMethod.IsNull, OrGroup = "X,2" });
                        // Bound: today − SHELF_LIFE_DAYS + lead days. For example, a 365-day shelf
                        // life and 60 lead days give a limit of today − 305 days, compared against
                        // PRODUCE_DATE.
                        query.Items.Add(new ConditionItem { Field = "PRODUCE_DATE", Method = QueryMethod.LessThanOrEqual, Value = DateTime.Now.Date.AddDays(DBFlag * Convert.ToDouble(skuRule.SHELF_LIFE_DAYS) + Convert.ToDouble(shelfLifeOtDays)), OrGroup = "X,3" });
                        // The expiry bound is today plus the lead days. With 60 lead days,
                        // EXPIRE_DATE is compared against the date 60 days from now.
                        query.Items.Add(new ConditionItem { Field = "EXPIRE_DATE", Method = QueryMethod.LessThanOrEqual, Value = DateTime.Now.Date.AddDays(Convert.ToDouble(shelfLifeOtDays)), OrGroup = "X,4" });
                    }
                    return query;
                }
            }
            return null;
        }


        #endregion

        #region 出库规则校验

        /// <summary>
        /// 仅有验证规则的校验
        /// </summary>
        public void ShippingRuleOnlyCheck(
            shipping_order_detail detaildata,
            string execstep,
            IWmsWorkContext unity,
            CacheOwnerInfo ownerInfo,
            ShippingOrderRelatedData shippingRelatedData,
            List<shipping_pick_detail> pickdetails = null,
            List<lot_attribute> lotdatas = null,
            List<OutboundStrategy>? restrictStrategy = null)
        {
            var connectionconfig = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var dbHelper = unity.Resolve<CrudRepositoryBase>();
            var skuOwner = detaildata.SKU_OWNER_ID;
            // Owners without a validation rule id skip every check, including the outbound
            // strategy processors further down.
            var owner = ownerInfo == null ? dbHelper.GetByID<owner>(skuOwner) : ownerInfo.GetOwner(skuOwner, false);
            if (string.IsNullOrEmpty(owner.VALIDATION_OT_RULE_ID))
                return;

            var orderData = shippingRelatedData.BuildOrderDTO();

            var sku = ownerInfo.GetSku(skuOwner, detaildata.SKU_ID, false);

            var skuRule = ownerInfo.GetSkuRule(skuOwner, detaildata.SKU_ID);

            var NowData = DateTime.Now;//现在时间
            //获取所有出库验证规则
            var otRules = ownerInfo == null ? CacheMethod.GetValidationOtRuleDetail(owner.VALIDATION_OT_RULE_ID, unity) : ownerInfo.GetValidationOtRuleDetails(owner.VALIDATION_OT_RULE_ID);
            if (otRules == null || otRules.Count() == 0)
                return;

            var otRuleOFilters = ownerInfo.GetValidationOtRuleOFilters(owner.VALIDATION_OT_RULE_ID);
            var otRuleSkuFilter = ownerInfo.GetValidationOtRuleSkuFilters(owner.VALIDATION_OT_RULE_ID);
            // The rule selected here is shared by both stages below. The strategy processors
            // receive it even when it is null.
            var rule = ValidationOtOrderAndSkuFilter(unity, otRules.Where(f => f.VALIDATION_OT_TYPE_SC == "Before" + execstep).ToList(), orderData, sku, detaildata, otRuleOFilters, otRuleSkuFilter);

            #region 出库策略校验

            // Steps not listed in the switch, such as "Preallocate", leave the strategy type at 0
            // when it is passed to the builder.
            var outBoundStrategyType = 0;
            switch (execstep)
            {
                case "Stockup": outBoundStrategyType = OrderOptionStep.Stockup; break;
                case "Allocate": outBoundStrategyType = OrderOptionStep.Allocate; break;
                case "Pick": outBoundStrategyType = OrderOptionStep.Pick; break;
                case "Shipping": outBoundStrategyType = OrderOptionStep.Shipping; break;
                case "Review": outBoundStrategyType = OrderOptionStep.Review; break;
            }

            // Strategy processors are built and each one's Check runs in order before any
            // rule-based date check. They run whether or not a rule matched.
            var customStrategyProcessors = OutboundStrategyValidationBuilder
                .Builder(outBoundStrategyType, unity, rule, detaildata, pickdetails, shippingRelatedData, null, null);

            foreach (var customStrategyProcessor in customStrategyProcessors)
            {
                customStrategyProcessor.Check();
            }

            #endregion

            #region 验证规则
            // Without a matched rule, the strategy checks above are the only validation performed.
            if (rule != null)
            {
                switch (execstep)
                {
                    // Preallocation is exempt from the rule's date checks.
                    case "Preallocate": return;
                    case "Stockup":
                    case "Allocate":
                        #region 1. 检查效期重要
                        if (rule.IS_CHECK_SHELF_LIFE == CommonConst.Y)
                        {
                            // When the caller passes no lot attributes, they are loaded once for
                            // the distinct LOT values of the pick details, read with no-lock. The
                            // loaded list then replaces the parameter for the rest of the method.
                            if (lotdatas == null)
                            {
                                var lotIds = pickdetails.Select(s => s.LOT).Distinct().ToList();
                                lotdatas = dbHelper.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT), enableNoLock: true);
                            }
                            // The lot numbers are logged before checking, so a later rejection can
                            // be traced back to the lots involved.
                            LogEx.LogInfo($"出库验证规则,发货批次检查，批号：{string.Join(",", lotdatas.Select(s => s.LOT).ToArray())}");
                            foreach (var lot_attribute in lotdatas)
                            {
                                //验证生产日期
                                var date = lot_attribute.RECEIPT_DATE;
                                // The production-age check applies only to a positive day limit. A
                                // production date equal to default(DateTime) is treated as missing
                                // and skipped.
                                if (rule.PRODUCE_DATE_DAYS != null && rule.PRODUCE_DATE_DAYS > 0)
                                {
                                    if (lot_attribute.PRODUCE_DATE != null && lot_attribute.PRODUCE_DATE != new DateTime())
                                    {
                                        // Age is the fractional number of days since production.
                                        // Convert.ToInt32 rounds it to the nearest whole number,
                                        // so with a limit of 45 an age of 45.4 passes and 45.6
                                        // (rounded to 46) fails.
                                        var outdays = NowData.Subtract(lot_attribute.PRODUCE_DATE.Value).TotalDays;
                                        if (Convert.ToInt32(outdays) > rule.PRODUCE_DATE_DAYS)
                                            throw new BusinessException(C.R("Outbound_000115"));
                                    }
                                }
                                //检查效期
                                if (rule.SHELF_LIFE_OT_DAYS != null && rule.SHELF_LIFE_OT_DAYS > 0)
                                {
                                    // The rule's positive SHELF_LIFE_OT_DAYS is the minimum number
                                    // of days that must remain before expiry.
                                    var shelfLifeOtDays = rule.SHELF_LIFE_OT_DAYS ?? 0;
                                    if (lot_attribute.EXPIRE_DATE != null)
                                    {
                                        // Remaining days use EXPIRE_DATE when present and are
                                        // rounded to a whole number. With 90 required and 65.3
                                        // days left, 65 is below 90, and the SKU and 65 are
                                        // reported.
                                        var outdays = Convert.ToInt32(((DateTime)lot_attribute.EXPIRE_DATE).Subtract(NowData).TotalDays);
                                        if (outdays < shelfLifeOtDays)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                    else if (lot_attribute.PRODUCE_DATE != null && lot_attribute.PRODUCE_DATE != new DateTime())
                                    {
                                        // Without an expiry date, expiry is estimated as the
                                        // production date plus the SKU's SHELF_LIFE_DAYS. For
                                        // example, a lot produced 300 days ago with a 365-day
                                        // shelf life has about 65 days left.
                                        var outdays = Convert.ToInt32((((DateTime)lot_attribute.PRODUCE_DATE).AddDays(Convert.ToDouble(skuRule.SHELF_LIFE_DAYS))).Subtract(NowData).TotalDays);
                                        if (outdays < shelfLifeOtDays)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                }
                                //默认检查商品设置的效期
                                var shelflifeOtDays = skuRule.IS_SHELF_LIFE.Equals(CommonConst.Y) ? skuRule.SHELF_LIFE_OT_DAYS : 0;
                                if (shelflifeOtDays != null && shelflifeOtDays > 0)
                                {
                                    if (lot_attribute.EXPIRE_DATE != null)
                                    {
                                        // This uses the same remaining-day calculation as the rule
                                        // check, compared against the SKU threshold, and reports
                                        // the same message.
                                        var outdays = Convert.ToInt32(((DateTime)lot_attribute.EXPIRE_DATE).Subtract(NowData).TotalDays);
                                        if (outdays < shelflifeOtDays)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                    else if (lot_attribute.PRODUCE_DATE != null && lot_attribute.PRODUCE_DATE != new DateTime())
                                    {
                                        // This is the estimated-expiry fallback for SKU lead time:
                                        // production date plus SHELF_LIFE_DAYS, minus now,
                                        // rounded.
                                        var outdays = Convert.ToInt32((((DateTime)lot_attribute.PRODUCE_DATE).AddDays(Convert.ToDouble(skuRule.SHELF_LIFE_DAYS)))
                                            .Subtract(NowData).TotalDays);
                                        if (outdays < shelflifeOtDays)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                }
                            }
                        }
                        #endregion
                        break;
                    case "Pick":
                    case "Shipping":
                        #region 发货批次检查
                        // Pick and shipping repeat the allocate checks in full. The only
                        // difference is that the rule's lead days are compared directly rather
                        // than copied to a local first.
                        if (rule.IS_CHECK_SHELF_LIFE == CommonConst.Y)
                        {
                            // The lots are loaded lazily here for the same reason as above: the
                            // caller may supply lot attributes or leave them to be read from the
                            // pick details.
                            if (lotdatas == null)
                            {
                                var lotIds = pickdetails.Select(s => s.LOT).Distinct().ToList();
                                lotdatas = dbHelper.GetByQuery<lot_attribute>(q => lotIds.Contains(q.LOT), enableNoLock: true);
                            }
                            LogEx.LogInfo($"出库验证规则,发货批次检查，批号：{string.Join(",", lotdatas.Select(s => s.LOT).ToArray())}");
                            foreach (var lot_attribute in lotdatas)
                            {
                                //验证生产日期
                                if (rule.PRODUCE_DATE_DAYS != null && rule.PRODUCE_DATE_DAYS > 0)
                                {
                                    if (lot_attribute.PRODUCE_DATE != null && lot_attribute.PRODUCE_DATE != new DateTime())
                                    {
                                        //生产至今天数
                                        var outdays = NowData.Subtract(lot_attribute.PRODUCE_DATE.Value).TotalDays;
                                        // Rounded age above the rule's limit rejects the lot with
                                        // message Outbound_000115.
                                        if (Convert.ToInt32(outdays) > rule.PRODUCE_DATE_DAYS)
                                            throw new BusinessException(C.R("Outbound_000115"));
                                    }
                                }
                                //检查即期
                                if (rule.SHELF_LIFE_OT_DAYS != null && rule.SHELF_LIFE_OT_DAYS > 0)
                                {
                                    // The remaining shelf life measured against the rule's minimum
                                    // prefers EXPIRE_DATE. It falls back to production date plus
                                    // SKU shelf-life days, and a lot with neither date passes.
                                    if (lot_attribute.EXPIRE_DATE != null)
                                    {
                                        var outdays = Convert.ToInt32(((DateTime)lot_attribute.EXPIRE_DATE).Subtract(NowData).TotalDays);
                                        if (outdays < rule.SHELF_LIFE_OT_DAYS)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                    else if (lot_attribute.PRODUCE_DATE != null && lot_attribute.PRODUCE_DATE != new DateTime())
                                    {
                                        // The estimated-expiry path: the remaining days come from
                                        // production date plus SKU SHELF_LIFE_DAYS minus now.
                                        var outdays = Convert.ToInt32((((DateTime)lot_attribute.PRODUCE_DATE).AddDays(Convert.ToDouble(skuRule.SHELF_LIFE_DAYS)))
                                            .Subtract(NowData).TotalDays);
                                        if (outdays < rule.SHELF_LIFE_OT_DAYS)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                }
                                //默认检查商品设置的效期
                                var shelfLifeOtDays = skuRule.IS_SHELF_LIFE.Equals(CommonConst.Y) ? skuRule.SHELF_LIFE_OT_DAYS : 0;
                                // This repeats the SKU default check. A lot that passed the rule's
                                // threshold can still be rejected here when the SKU threshold is
                                // larger.
                                if (shelfLifeOtDays != null && shelfLifeOtDays > 0)
                                {
                                    if (lot_attribute.EXPIRE_DATE != null)
                                    {
                                        var outdays = Convert.ToInt32(((DateTime)lot_attribute.EXPIRE_DATE).Subtract(NowData).TotalDays);
                                        if (outdays < shelfLifeOtDays)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                    else if (lot_attribute.PRODUCE_DATE != null && lot_attribute.PRODUCE_DATE != new DateTime())
                                    {
                                        // Estimated remaining days are compared against the SKU's
                                        // lead time, with the same rounding and message as above.
                                        var outdays = Convert.ToInt32((((DateTime)lot_attribute.PRODUCE_DATE).AddDays(Convert.ToDouble(skuRule.SHELF_LIFE_DAYS)))
                                            .Subtract(NowData).TotalDays);
                                        if (outdays < shelfLifeOtDays)
                                            throw new BusinessException(string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, outdays));
                                    }
                                }
                            }
                        }
                        #endregion
                        // No other step names have rule date checks. They are covered only by the
                        // strategy processors run earlier.
                        break;
                }
            }
            #endregion
        }
        #endregion
    }
}
