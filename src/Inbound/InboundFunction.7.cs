/*
 * Fills the lot attribute fields of a receipt detail history row and checks them while goods are
 * received. SetLotAttrDefaultValueByOwner picks the active attribute rules from the SKU's lot
 * template, or from the owner's settings when the template has none. For each rule it reads a
 * source property by reflection from receipt data or SKU data and passes it to SetLotValue, which
 * writes it into the named lot field. CheckMandatoryLotAttribute reports mandatory template fields
 * that are still empty. The ShelfLifeValidate overloads fill in a missing produce or expire date
 * and return a message when shelf-life limits are broken; CalculateExpirationDate keeps only one
 * given date on a stored row and runs the first overload on it.
 */
using SCM.WMS7.DTO;
using Microsoft.AspNetCore.Http;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Constraint;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebApp;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.IServices;
using SCM.WMS7.DTO.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using RuleSetValue = SCM.WMS7.DTO.Other.RuleSetValue;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 根据货主设置设置批次属性值
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="rdhmodel"></param>
        public void SetLotAttrDefaultValueByOwner(Quantum.Framework.IWmsWorkContext unity, receipt_detail_history rdhmodel)
        {
            var ccod = unity.Resolve<CacheOwnerInfo>();
            var receiptCache = unity.Resolve<CacheReceiptRelatedData>();
            // The receipt cache is registered for this receipt before the loop, because the
            // RECEIPT_* branches below read their source rows from it through GetOrder,
            // GetReceiptArrival and the other getters.
            receiptCache.Register(rdhmodel.RECEIPT_ID, null, null, null);
            // The SKU owner takes precedence over the order owner when it is filled. The SKU
            // branches further down look up by this owner as well.
            var skuOwnerId = !string.IsNullOrEmpty(rdhmodel.SKU_OWNER_ID) ? rdhmodel.SKU_OWNER_ID : rdhmodel.OWNER_ID;
            var skumodel = ccod.GetSku(skuOwnerId, rdhmodel.SKU_ID, false);
            //先查询模板上是否维护了初始值，如果没有再从货主设置里面查询
            var ownerAltSettingList = ccod.GetLotTemplateAttributes(skumodel.LOT_TEMPLATE_ID)
                 .Where(n => n.IS_ACTIVE == "Y").ToRuleSetAttributeValue();
            if (ownerAltSettingList.Count == 0)
            {
                // Owner settings are read only when the template gives no active rule. A null
                // owner list becomes an empty list, so the Where call still runs and yields
                // nothing.
                ownerAltSettingList = (ccod.GetOwnerAltSettings(skuOwnerId) ?? new List<owner_alr_setting>()).Where(n => n.IS_ACTIVE == "Y").ToRuleSetAttributeValue();
            }
            // With no rule from either source, no lot field on the row is touched.
            if (!ownerAltSettingList.Any())
            {
                return;
            }

            foreach (var oasmodel in ownerAltSettingList)
            {
                // A rule with no source field has nothing to read, so it is skipped.
                if (string.IsNullOrEmpty(oasmodel.tableField))
                {
                    continue;
                }

                // tableName picks the source entity, and names not listed here match no case and
                // do nothing. tableField must name a public property of that type, and GetProperty
                // matches it case-sensitively.
                switch (oasmodel.tableName)
                {
                    case "RECEIPT":
                        var receiptpi = typeof(receipt).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetOrder(), receiptpi);

                        break;
                    case "RECEIPT_ARRIVAL":
                        var receipt_arrivalpi = typeof(receipt_arrival).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetReceiptArrival(), receipt_arrivalpi);
                        break;
                    case "RECEIPT_UDF":
                        var receipt_udfpi = typeof(receipt_udf).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetUdf(), receipt_udfpi);
                        break;
                    case "RECEIPT_TRANSPORT":
                        var receipt_transportpi = typeof(receipt_transport).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetTransports(), receipt_transportpi);
                        break;
                    case "RECEIPT_TRADE_PARTNER":
                        var receipt_trade_partnerpi = typeof(receipt_trade_partner).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetPartner(), receipt_trade_partnerpi);
                        break;
                    case "RECEIPT_DETAIL":
                        receiptCache.GetDetails();
                        unity.Resolve<CrudRepository<receipt_detail>>();
                        var receipt_detailpi = typeof(receipt_detail).GetProperty(oasmodel.tableField);
                        // Detail-level rules read the receipt line whose id equals this history
                        // row's RECEIPT_LINE_ID.
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetDetail(rdhmodel.RECEIPT_LINE_ID), receipt_detailpi);
                        break;
                    case "RECEIPT_DETAIL_UDF":
                        receiptCache.GetDetailUdfs();
                        unity.Resolve<CrudRepository<receipt_detail_udf>>();
                        var receipt_detail_udfpi = typeof(receipt_detail_udf).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, receiptCache.GetDetailUdf(rdhmodel.RECEIPT_LINE_ID), receipt_detail_udfpi);
                        break;
                    case "RECEIPT_DETAIL_HISTORY":
                        unity.Resolve<CrudRepository<receipt_detail_history>>();
                        var receipt_detail_historypi = typeof(receipt_detail_history).GetProperty(oasmodel.tableField);
                        // The history row is both source and target here, so a rule copies one of
                        // its own fields into one of its lot fields.
                        SetLotValue(rdhmodel, oasmodel, rdhmodel, receipt_detail_historypi);
                        break;
                    case "SKU":
                        var skupi = typeof(sku).GetProperty(oasmodel.tableField);
                        // Every SKU-side branch looks up by skuOwnerId and SKU_ID, so it follows
                        // the same owner choice as the template lookup above.
                        SetLotValue(rdhmodel, oasmodel, ccod.GetSku(skuOwnerId, rdhmodel.SKU_ID, false), skupi);
                        break;
                    case "SKU_ALIAS":
                        var sku_aliaspi = typeof(sku_alias).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, ccod.GetSkuAlias(skuOwnerId, rdhmodel.SKU_ID), sku_aliaspi);
                        break;
                    case "SKU_BARCODE":
                        var sku_barcodepi = typeof(sku_barcode).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, ccod.GetSkuBarcode(skuOwnerId, rdhmodel.SKU_ID), sku_barcodepi);
                        break;
                    case "SKU_LOC":
                        var sku_locpi = typeof(sku_loc).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, ccod.GetSkuLoc(skuOwnerId, rdhmodel.SKU_ID), sku_locpi);
                        break;
                    case "SKU_RULE":
                        var sku_rulepi = typeof(sku_rule).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, ccod.GetSkuRule(skuOwnerId, rdhmodel.SKU_ID), sku_rulepi);
                        break;
                    case "SKU_UDF":
                        var sku_udfpi = typeof(sku_udf).GetProperty(oasmodel.tableField);
                        SetLotValue(rdhmodel, oasmodel, ccod.GetSkuUdf(skuOwnerId, rdhmodel.SKU_ID), sku_udfpi);
                        break;
                }
            }

        }

        /// <summary>
        /// 设置收货登记历史表的批次属性字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="rdhmodel">收货历史表</param>
        /// <param name="oasmodel">规则值</param>
        /// <param name="model"></param>
        /// <param name="propertyFieldName"></param>
        private void SetLotValue<T>(receipt_detail_history rdhmodel, RuleSetValue oasmodel, T model, PropertyInfo propertyFieldName) where T : class, new()
        {
            // The value is read from the source object first. When tableField is RECEIPT_DATE, it
            // is replaced by GetReceiptDate, built from the history row's own RECEIPT_DATE and
            // OWNER_ID, whichever table the rule named.
            var newFieldValue = propertyFieldName.GetValue(model);
            if (oasmodel.tableField == nameof(receipt_detail_history.RECEIPT_DATE))
            {
                newFieldValue = GetReceiptDate(rdhmodel.RECEIPT_DATE, rdhmodel.OWNER_ID);
            }
            // lotAttrField names the target property on receipt_detail_history, so the rule
            // decides which lot field gets written.
            var lotPi = typeof(receipt_detail_history).GetProperty(oasmodel.lotAttrField);
            var oldLotValue = lotPi.GetValue(rdhmodel);
            // With isreplace "N", an existing non-blank value is kept: a lot field holding "B001"
            // stays, while null or "" is filled. Any other isreplace value overwrites the field.
            if (oasmodel.isreplace.Equals("N") && oldLotValue != null && !string.IsNullOrEmpty(oldLotValue.ToString()))
            {
                // 批次字段值为空才赋值
                return;
            }
            // A decimal target gets the raw source object, so the source must already hold a
            // decimal, or null for decimal?. Otherwise SetValue throws an ArgumentException.
            if (lotPi.PropertyType == typeof(decimal) || lotPi.PropertyType == typeof(decimal?))
            {
                // 如果收货历史表中为decimal类型，值则不需要TOSTRING
                lotPi.SetValue(rdhmodel, newFieldValue);
            }
            else
            {
                // Other targets get the text form. A null source leaves the field unchanged, so a
                // missing source value never clears an existing lot value.
                if (newFieldValue != null)
                {
                    lotPi.SetValue(rdhmodel, newFieldValue.ToString());
                }
            }
        }
        /// <summary>
        /// 判断批次属性必输项
        /// </summary>
        /// <param name="detaillotmodel"></param>
        /// <param name="skumodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="_lot_template_detailCrud"></param>
        /// <param name="lot_template_detaillist"></param>
        public void CheckMandatoryLotAttribute(receipt_detail_lot detaillotmodel, sku skumodel, receipt_detail_history rdhmodel, CrudRepository<lot_template_detail> _lot_template_detailCrud,
            List<lot_template_detail> lot_template_detaillist)
        {
            // The check runs only when the lot setup has IS_CHECK_MUSTLOT set to "Y". A null
            // detaillotmodel skips it entirely.
            if (detaillotmodel?.IS_CHECK_MUSTLOT == "Y")
            {

                // A non-empty list from the caller is used as given. Otherwise the template
                // details are loaded for the SKU's LOT_TEMPLATE_ID.
                if (lot_template_detaillist.IsEmpty())
                {
                    lot_template_detaillist = _lot_template_detailCrud.GetByQuery(d => d.LOT_TEMPLATE_ID == skumodel.LOT_TEMPLATE_ID);
                }
                // When no template detail is found even after loading, that counts as an error.
                if (lot_template_detaillist.IsEmpty())
                {
                    throw new BusinessException(C.R("Subscriber_000001") + "," + C.R("Inbound_000004"));
                }
                // A template row counts as missing when LOT_ATTR_MANDATORY_IN is "Y",
                // LOT_ATTR_FIELD names a property of the history row, and that property is null or
                // empty text. Field names with no matching property are silently passed over.
                var matchLotFieldNo = lot_template_detaillist.Where(x =>
                {
                    if (x.LOT_ATTR_MANDATORY_IN != "Y")
                    {
                        return false;
                    }
                    var pi = typeof(receipt_detail_history).GetProperty(x.LOT_ATTR_FIELD);
                    if (pi == null)
                    {
                        return false;
                    }

                    var value = pi.GetValue(rdhmodel);
                    return value == null || String.IsNullOrEmpty(value.ToString());
                }).Select(x => string.IsNullOrEmpty(x.LOT_ATTR_LABEL) ? C.R(x.LOT_ATTR_FIELD) : x.LOT_ATTR_LABEL).ToList();
                if (matchLotFieldNo.IsEmpty())
                {
                    return;
                }
                // All missing fields go into one exception together with the SKU id, so the user
                // sees every gap at once.
                throw new BusinessException(C.R("Subscriber_000001") + "[" + skumodel.SKU_ID + "]" + C.R("批次属性") + "[" + matchLotFieldNo.Plain() + "]" + C.R("必输项为空"));
            }
        }



        /// <summary>
        /// 根据生产/到期日反算 到期日/生产日
        /// </summary>
        /// <param name="id"></param>
        /// <param name="dt"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public receipt_detail_history CalculateExpirationDate(string id, DateTime dt, string type)
        {
            // The row is found by GUID. Type "E" makes dt the expire date, and any other value
            // makes it the produce date.
            var dataResult = repo.Get<receipt_detail_history>(d => d.GUID == id);
            if (type == "E")
            {
                // The other date is cleared, so ShelfLifeValidate can derive it again from
                // SHELF_LIFE_DAYS in the branches that do so.
                dataResult.EXPIRE_DATE = dt;
                dataResult.PRODUCE_DATE = null;
            }
            else
            {
                dataResult.PRODUCE_DATE = dt;
                dataResult.EXPIRE_DATE = null;
            }

            // The SKU is looked up by SKU_OWNER_ID alone, without the OWNER_ID fallback used when
            // lot defaults are set.
            var skus = CacheMethod.GetSku(dataResult.SKU_OWNER_ID, dataResult.SKU_ID, _unity);

            string valText = ShelfLifeValidate(_unity, skus, dataResult);

            if (!string.IsNullOrEmpty(valText))
            {
                // Any shelf-life message makes the call fail, so the row is returned only when
                // validation passes.
                throw new BusinessException(valText);
            }
            return dataResult;
        }
        /// <summary>
        /// 效期计算
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="skumodel"></param>
        /// <param name="rdhmodel"></param>
        public string ShelfLifeValidate(Quantum.Framework.IWmsWorkContext unity, sku skumodel, receipt_detail_history rdhmodel)
        {
            // The result is an empty string when the row passes or the SKU has no shelf-life rule.
            // A SHELF_LIFE_TYPE_SC other than "E" or "P" also leaves it empty.
            string res = string.Empty;
            if (skumodel?.sku_rule != null && skumodel.sku_rule.IS_SHELF_LIFE != null && skumodel.sku_rule.IS_SHELF_LIFE.Equals("Y"))
            {
                switch (skumodel.sku_rule.SHELF_LIFE_TYPE_SC)
                {
                    case "E"://到期日期
                        // A missing expire date is derived as produce date plus SHELF_LIFE_DAYS.
                        // For example, produce date D with 30 days gives D+30.
                        if (!rdhmodel.EXPIRE_DATE.HasValue && rdhmodel.PRODUCE_DATE.HasValue && skumodel.sku_rule.SHELF_LIFE_DAYS > 0)
                        {
                            rdhmodel.EXPIRE_DATE = rdhmodel.PRODUCE_DATE.Value.AddDays(Convert.ToInt32(skumodel.sku_rule.SHELF_LIFE_DAYS.Value));
                        }
                        if (rdhmodel.EXPIRE_DATE != null)
                        {
                            // A missing receipt date is set to the current time on the row itself,
                            // so the caller sees that change.
                            if (!rdhmodel.RECEIPT_DATE.HasValue)
                                rdhmodel.RECEIPT_DATE = DateTime.Now;
                            var value = rdhmodel.RECEIPT_DATE.Value.AddDays(Convert.ToDouble(skumodel.sku_rule.SHELF_LIFE_IN_DAYS));
                            res = (value > rdhmodel.EXPIRE_DATE) ? C.R("Inbound_000016") : "";
                        }
                        break;
                    case "P"://生产日期
                        // For produce-date SKUs, a missing produce date is taken back from the
                        // expire date by SHELF_LIFE_DAYS.
                        if (!rdhmodel.PRODUCE_DATE.HasValue && rdhmodel.EXPIRE_DATE.HasValue && skumodel.sku_rule.SHELF_LIFE_DAYS > 0)
                            rdhmodel.PRODUCE_DATE = rdhmodel.EXPIRE_DATE.Value.AddDays(-Convert.ToInt32(skumodel.sku_rule.SHELF_LIFE_DAYS.Value));
                        if (rdhmodel.PRODUCE_DATE != null)
                        {
                            // 查收货验证汇总表中的生产日期校验，
                            var rvdmodelResult = unity.Resolve<CrudRepository<receipt_validation_detail>>().GetQueryableByQuery(
                                d => d.RECEIPT_ID == rdhmodel.RECEIPT_ID && d.SKU_ID == rdhmodel.SKU_ID
                                && d.OWNER_ID == rdhmodel.OWNER_ID && d.VALIDATION_TYPE == ReceiptValidationDetailType.Product.ToString()).AsNoTracking()
                                .OrderBy(d => d.PRODUCE_DATE).FirstOrDefault();
                            // A produce date on or after that earliest recorded date passes at
                            // once. This break also skips the expire-date fill below.
                            if (rvdmodelResult != null && rdhmodel.PRODUCE_DATE >= rvdmodelResult.PRODUCE_DATE)
                            {
                                break;
                            }
                            if (Convert.ToDouble(skumodel.sku_rule.SHELF_LIFE_IN_DAYS) > 0)
                            {
                                if (rdhmodel.RECEIPT_DATE != null)
                                {
                                    // Only the date parts are compared, and a day equal to the
                                    // receipt date passes. For example, produced D with 10 days: a
                                    // receipt on D+10 passes, and a receipt on D+11 fails.
                                    var shelfdate = rdhmodel.PRODUCE_DATE.Value.Date.AddDays(Convert.ToDouble(skumodel.sku_rule.SHELF_LIFE_IN_DAYS));
                                    if (shelfdate < rdhmodel.RECEIPT_DATE.Value.Date)
                                    {
                                        //产品编码,产品名称已过到货可收货日期，收货失败
                                        res = rdhmodel.SKU_ID + C.R("Inbound_000017");
                                        break;
                                    }
                                }
                            }
                            // The expire date is filled from produce date plus SHELF_LIFE_DAYS
                            // only when it is null or default(DateTime). It is not reached after a
                            // failure break.
                            if (skumodel.sku_rule.SHELF_LIFE_DAYS > 0 && (rdhmodel.EXPIRE_DATE == null || rdhmodel.EXPIRE_DATE == default(DateTime)))
                                rdhmodel.EXPIRE_DATE = rdhmodel.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skumodel.sku_rule.SHELF_LIFE_DAYS));
                        }

                        break;
                }
            }
            return res;
        }

        /// <summary>
        /// 效期计算(预收预报)
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="skumodel"></param>
        /// <param name="rdhmodel"></param>
        public string ShelfLifeValidate(Quantum.Framework.IWmsWorkContext unity, VSkuListQueryDTO skumodel, vinv_lot rdhmodel)
        {
            // This is the same shelf-life flow for forecast lots, with the rule values read from
            // the SKU list DTO. Neither branch derives a missing date from the other.
            string res = string.Empty;
            if (skumodel != null && skumodel.IS_SHELF_LIFE != null && skumodel.IS_SHELF_LIFE.Equals("Y"))
            {
                switch (skumodel.SHELF_LIFE_TYPE_SC)
                {
                    case "E"://到期日期
                        if (rdhmodel.EXPIRE_DATE != null)
                        {
                            if (!rdhmodel.RECEIPT_DATE.HasValue)
                                rdhmodel.RECEIPT_DATE = DateTime.Now;
                            // The expiry check adds SHELF_LIFE_OT_DAYS here, not
                            // SHELF_LIFE_IN_DAYS as in the receipt overload.
                            var value = rdhmodel.RECEIPT_DATE.Value.AddDays(Convert.ToDouble(skumodel.SHELF_LIFE_OT_DAYS));
                            res = (value > rdhmodel.EXPIRE_DATE) ? C.R("Inbound_000016") : "";
                            break;
                        }
                        break;
                    case "P"://生产日期
                        if (rdhmodel.PRODUCE_DATE != null)
                        {
                            if (Convert.ToDouble(skumodel.SHELF_LIFE_IN_DAYS) > 0)
                            {
                                // 如果入库可接受日数大于0，则系统会判断是否大于到货日期；到货日期大于入库日期可接受日数+生产日期（外包装生产日期）,则系统会提示是否继续验收或者关闭当前订单
                                if (rdhmodel.RECEIPT_DATE != null)
                                {
                                    // Full date-times are compared with <=, and no validation
                                    // records are consulted. For example, produced D with 10 days:
                                    // a receipt at exactly D+10 already fails, while the receipt
                                    // overload lets that day pass.
                                    var shelfdate = rdhmodel.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skumodel.SHELF_LIFE_IN_DAYS));
                                    if (shelfdate <= rdhmodel.RECEIPT_DATE.Value)
                                    {
                                        //产品编码,产品名称已过到货可收货日期，收货失败
                                        res = rdhmodel.SKU_ID + C.R("Inbound_000017");
                                        break;
                                    }
                                }
                            }
                            // As in the receipt overload, the expire date is derived from produce
                            // date plus SHELF_LIFE_DAYS when it is null or default(DateTime).
                            if (skumodel.SHELF_LIFE_DAYS > 0 && (rdhmodel.EXPIRE_DATE == null || rdhmodel.EXPIRE_DATE == default(DateTime)))
                                rdhmodel.EXPIRE_DATE = rdhmodel.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skumodel.SHELF_LIFE_DAYS));
                        }

                        break;
                }
            }
            return res;
        }

        public List<SyncResult> ReceivingRuleCheck(Quantum.Framework.IWmsWorkContext unity,
            receipt_detail_history historydetail,
            ReceivingParameter ReceivingPara = null)
        {
            // The single row is wrapped in a one-item list for the full overload, with true and
            // "Forbid" passed and every other option left null.
            return ReceivingRuleCheck(unity, new List<receipt_detail_history> { historydetail }, null, null, null, null, null, true, null, "Forbid", ReceivingPara);
        }

        /// <summary>
        /// 构建排除库位参数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private string[] BuildExcludeLocs(Quantum.Framework.IWmsWorkContext unity, string ownerId)
        {
            var settingCache = new CacheSysSetting(unity);
            // Only setting SYS-10239 is registered for this owner before it is read.
            settingCache.Register(ownerId, new string[] { "SYS-10239" });
            var ssValueStr = settingCache.GetSettingValue("SYS-10239");
            if (string.IsNullOrEmpty(ssValueStr))
            {
                // With no value set, "PICKTO" is the one excluded location.
                ssValueStr = "PICKTO";
            }
            // The value is split on commas without trimming, so "A, B" gives "A" and " B". A
            // non-empty string always yields at least one element.
            return ssValueStr.Split(",");

        }
    }

}
