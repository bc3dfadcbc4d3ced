/*
 * Checks one shipping order detail against its owner's outbound validation rule at a given
 * execution step. Owner, rule, order, partner, transport, UDF, SKU and lot data come from the
 * arguments when supplied, else from the cached owner info or _relatedData, else from the
 * repository. Order, partner, transport and UDF are merged into one DTO to pick the matching rule,
 * then outbound strategies built for the step run their Check. The result is SQL where fragments
 * for stockup or allocate, a formatted message when a picked or shipped lot fails a shelf-life
 * test, or an empty string.
 */
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OutboundStrategy;
using SCM.WMS7.StockOper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 出库验证规则检查
        /// </summary>
        /// <param name="detaildata"></param>
        /// <param name="execstep"></param>
        /// <param name="unity"></param>
        /// <param name="pickdetail"></param>
        /// <exception cref="BusinessException"></exception>
        public string ShippingRuleCheck(shipping_order_detail detaildata, string execstep, IWmsWorkContext unity, shipping_pick_detail pickdetail = null, CacheOwnerInfo ownerInfo = null, shipping_order orderdata = null, shipping_trade_partner tradePartner = null, shipping_transport shipTransport = null, shipping_udf shipUdf = null, lot_attribute lotdata = null, ShippingOrderRelatedData shippingRelatedData = null, List<OutboundStrategy> restrictStrategy = null)
        {
            // Accumulates SQL condition text for stockup and allocate; on the pick and shipping
            // paths it stays empty, so an empty return means either no extra filter or no failure.
            string wheresql = "";
            var unit = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var crudRepo = unity.Resolve<CrudRepositoryBase>();
            string owner = detaildata.SKU_OWNER_ID;

            // A supplied ownerInfo cache is preferred; without it the owner row is read by
            // SKU_OWNER_ID through the repository.
            var ownerData = ownerInfo == null ? crudRepo.GetByID<owner>(owner) : ownerInfo.GetOwner(owner);

            // With no rule id configured, the method returns before any strategy runs or any date
            // check is made.
            if (string.IsNullOrEmpty(ownerData.VALIDATION_OT_RULE_ID))
            {
                return wheresql;
            }

            // The rule details come from the same source as the owner: the shared cache method
            // when no ownerInfo is given, else the owner info object.
            var rule = ownerInfo == null ? CacheMethod.GetValidationOtRuleDetail(ownerData.VALIDATION_OT_RULE_ID, unity)
                : ownerInfo.GetValidationOtRuleDetails(ownerData.VALIDATION_OT_RULE_ID);

            if (rule == null || rule.Count == 0)
            {
                return wheresql;
            }

            // Each related record is taken from the argument first, then from _relatedData, then
            // from the repository; partner, transport and UDF are all keyed by SHIPPING_ORDER_ID.
            orderdata = orderdata ?? (_relatedData == null ? crudRepo.GetByID<shipping_order>(detaildata.SHIPPING_ORDER_ID) : _relatedData.GetOrder());

            tradePartner = tradePartner ?? (_relatedData == null ?
                crudRepo.GetByID<shipping_trade_partner>(detaildata.SHIPPING_ORDER_ID) : _relatedData.GetParter());

            // All four sources map onto one DTO in this order, so a later map can overwrite a
            // same-named property set by an earlier one.
            var odto = new ShippingOrderEditDTO();
            WmsAutoMapper.Mapper.Map(orderdata, odto);

            if (tradePartner != null)
            {
                WmsAutoMapper.Mapper.Map(tradePartner, odto);
            }

            shipTransport = shipTransport ?? (_relatedData == null ? crudRepo.GetByID<shipping_transport>(detaildata.SHIPPING_ORDER_ID) : _relatedData.GetTransport());
            if (shipTransport != null)
            {
                WmsAutoMapper.Mapper.Map(shipTransport, odto);
            }

            shipUdf = shipUdf ?? (_relatedData == null ? crudRepo.GetByID<shipping_udf>(detaildata.SHIPPING_ORDER_ID) : _relatedData.GetUdf());
            if (shipUdf != null)
            {
                WmsAutoMapper.Mapper.Map(shipUdf, odto);
            }

            sku sku = null;
            sku_rule skurule = null;

            // Without cached owner info, the SKU and its rule are looked up by
            // SKU_OWNER_ID, the same as the cached path.
            if (ownerInfo == null)
            {
                sku = crudRepo.GetByID<sku>(owner, detaildata.SKU_ID);
                skurule = crudRepo.GetByID<sku_rule>(owner, detaildata.SKU_ID);
            }
            else
            {
                sku = ownerInfo.GetSku(owner, detaildata.SKU_ID);
                skurule = ownerInfo.GetSkuRule(owner, detaildata.SKU_ID);
            }

            // One timestamp is captured so every date comparison below uses the same instant.
            var nowtime = DateTime.Now;

            List<validation_ot_rule_o_filter> otFilters = null;
            List<validation_ot_rule_sku_filter> skuFilter = null;

            // Without ownerInfo both filter lists stay null and are passed to
            // ValidationOtOrderAndSkuFilter as null.
            if (ownerInfo != null)
            {
                otFilters = ownerInfo.GetValidationOtRuleOFilters(ownerData.VALIDATION_OT_RULE_ID);
                skuFilter = ownerInfo.GetValidationOtRuleSkuFilters(ownerData.VALIDATION_OT_RULE_ID);
            }
            // Only rules whose type is "Before" followed by the step value are considered; for a
            // step value X the type must equal "BeforeX".
            var vorule = ValidationOtOrderAndSkuFilter(unity, rule.Where(f => f.VALIDATION_OT_TYPE_SC == "Before" + execstep).ToList(),
                odto, sku, detaildata, otFilters, skuFilter);

            // Steps without a case here, such as Preallocate, leave bustype at 0 for the strategy
            // builder.
            int bustype = 0;

            switch (execstep)
            {
                case ExecStep.Stockup: bustype = OrderOptionStep.Stockup; break;
                case ExecStep.Allocate: bustype = OrderOptionStep.Allocate; break;
                case ExecStep.Pick: bustype = OrderOptionStep.Pick; break;
                case ExecStep.Shipping: bustype = OrderOptionStep.Shipping; break;
                case ExecStep.Review: bustype = OrderOptionStep.Review; break;
                default: break;
            }

            // pickdetail is wrapped in a one-element list even when it was not supplied, so the
            // list may hold a single null.
            var outstrategies = OutboundStrategyValidationBuilder.Builder(bustype, unity, vorule, detaildata,
                new List<shipping_pick_detail>() { pickdetail }, shippingRelatedData, null, restrictStrategy);

            foreach (var item in outstrategies)
            {
                item.Check();
            }

            //oms回传WEB，检查三方调整是否容许
            if(bustype== OrderOptionStep.Shipping)
            {
                // Runs only when the step maps to Shipping.
                ExtendThirdPartyValidate(unity,vorule, new List<shipping_pick_detail>() { pickdetail });
            }

            // When no rule matched, the date checks are skipped and the empty wheresql is
            // returned.
            if (vorule != null)
            {
                switch (execstep)
                {
                    // Preallocate returns immediately, adding no shelf-life filter.
                    case ExecStep.Preallocate:
                        return wheresql;
                    case ExecStep.Stockup:
                    case ExecStep.Allocate:
                        if (vorule.IS_CHECK_SHELF_LIFE == "Y")
                        {
                            //生产日期可出库天数
                            if (vorule.PRODUCE_DATE_DAYS.HasValue)
                            {
                                // The SQL template is picked for the database type behind
                                // unit.DataContext and filled with the day count.
                                wheresql += string.Format(DBSql.GetSqlByDB(unit.DataContext, SqlBusType.ProduceDayWhere), vorule.PRODUCE_DATE_DAYS.ToString());
                            }

                            //指定的保质期天数，未指定为0
                            var otdays = vorule.SHELF_LIFE_OT_DAYS.HasValue && vorule.SHELF_LIFE_OT_DAYS != 0 ? vorule.SHELF_LIFE_OT_DAYS.ToString() : "0";
                            // For example, SHELF_LIFE_OT_DAYS of 30 fills the AllocateWhere
                            // template with "30"; null or 0 fills it with "0".
                            wheresql += string.Format(DBSql.GetSqlByDB(unit.DataContext, SqlBusType.AllocateWhere), otdays);
                        }
                        break;
                    case ExecStep.Pick:
                    case ExecStep.Shipping:

                        //保质期检查
                        if (vorule.IS_CHECK_SHELF_LIFE == "Y")
                        {
                            // The lot is loaded by the pick detail's LOT only when the caller did
                            // not pass it, so pickdetail must be present on this path.
                            if (lotdata == null)
                            {
                                lotdata = _relatedData == null ? crudRepo.GetByID<lot_attribute>(pickdetail.LOT) : _relatedData.GetLotAttr(pickdetail.LOT);
                            }

                            //生产日期
                            if (vorule.PRODUCE_DATE_DAYS > 0
                                && lotdata.PRODUCE_DATE != null && lotdata.PRODUCE_DATE != DateTime.MinValue)
                            {
                                //大于生产日期可入库天数
                                if (Convert.ToInt32((decimal)(nowtime - lotdata.PRODUCE_DATE.Value).TotalDays) > vorule.PRODUCE_DATE_DAYS)
                                {
                                    // Age is TotalDays converted through decimal and rounded to
                                    // the nearest integer: 100.4 days becomes 100, and with
                                    // PRODUCE_DATE_DAYS of 90 the lot is rejected.
                                    return C.R("Outbound_000115");
                                }
                            }

                            // A null or non-positive rule limit falls through to the else branch,
                            // which uses the SKU rule's own threshold instead.
                            if (vorule.SHELF_LIFE_OT_DAYS > 0)
                            {
                                var tmpotday = vorule.SHELF_LIFE_OT_DAYS;
                                //SKU使用的保质期天数不是 0天 //已过期的判断
                                if (tmpotday > 0)
                                {
                                    if (lotdata.EXPIRE_DATE != null)
                                    {
                                        // Remaining days are rounded: an expiry 10.6 days away
                                        // gives 11, and with a limit of 15 the message reports the
                                        // SKU and 11.
                                        var exprimedays = Convert.ToInt32((lotdata.EXPIRE_DATE.Value - nowtime).TotalDays);
                                        //SKU的保质期离过期时间小于限制天数
                                        if (exprimedays < vorule.SHELF_LIFE_OT_DAYS)
                                        {
                                            return string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, exprimedays);
                                        }
                                    }
                                    else
                                    {
                                        if (lotdata.PRODUCE_DATE != null)
                                        {
                                            // Without a stored expiry date, expiry is derived as
                                            // produce date plus the SKU rule's SHELF_LIFE_DAYS;
                                            // produced 100 days ago with 365 days gives 265
                                            // remaining, and a null day count makes expiry equal
                                            // the produce date.
                                            var expiredate = lotdata.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skurule.SHELF_LIFE_DAYS ?? 0));
                                            var exprimedays = Convert.ToInt32((expiredate - nowtime).TotalDays);
                                            //SKU的保质期离过期时间小于限制天数
                                            if (exprimedays < vorule.SHELF_LIFE_OT_DAYS)
                                            {
                                                return string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, exprimedays);
                                            }
                                        }
                                    }

                                }

                            }
                            else
                            {
                                //不限制天数则检查是否超过过期时间
                                var expirimedate = skurule.IS_SHELF_LIFE.Equals("Y") ? skurule.SHELF_LIFE_OT_DAYS ?? 0 : 0;

                                // The threshold is the SKU rule's SHELF_LIFE_OT_DAYS only when its
                                // IS_SHELF_LIFE is "Y"; otherwise it is 0 and no expiry check is
                                // made.
                                if (expirimedate > 0)
                                {
                                    if (lotdata.EXPIRE_DATE != null)
                                    {
                                        // Same rounding as the rule-limit branch, compared against
                                        // the SKU rule threshold instead of the validation rule's.
                                        var exprimedays = Convert.ToInt32((lotdata.EXPIRE_DATE.Value - nowtime).TotalDays);
                                        //SKU的保质期离过期时间小于限制天数
                                        if (exprimedays < expirimedate)
                                        {
                                            return string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, exprimedays);
                                        }
                                    }
                                    else
                                    {
                                        if (lotdata.PRODUCE_DATE != null)
                                        {
                                            // Expiry derived from produce date exactly as in the
                                            // rule-limit branch when the lot has no expiry date.
                                            var expiredate = lotdata.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skurule.SHELF_LIFE_DAYS ?? 0));
                                            var exprimedays = Convert.ToInt32((expiredate - nowtime).TotalDays);
                                            //SKU的保质期离过期时间小于限制天数
                                            if (exprimedays < expirimedate)
                                            {
                                                return string.Format(C.R("Outbound_000116"), detaildata.SKU_ID, exprimedays);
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
            }

            // Reached when every check passed; holds the concatenated fragments for stockup or
            // allocate and is empty for the other steps.
            return wheresql;
        }

    }
}
