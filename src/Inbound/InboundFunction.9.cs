/*
 * Checks a batch of receiving-history lines for one receipt line against the inbound validation
 * rule that applies to its SKU, or else to its owner, and may also fill in missing LPN, external
 * lot, produce/expire date and lot attribute values on those lines. ReceivingRuleCheck picks the
 * rule ID, loads SKU and receipt data into edit DTOs, and lets ValidationInOrderAndSkuFilter
 * choose one rule detail, which it stores in ValidationInRuleDetail. That detail drives a fixed
 * sequence of checks; the strategy builder and ExtendThirdPartyValidate then read the same field.
 * A BusinessException or other exception thrown inside the try block ends the sequence and becomes
 * an IS_OK "N" entry in the returned list. An overage pass can add an IS_OK "Y" entry before that.
 */
using AutoMapper;

using MySql.Data.MySqlClient;

using Newtonsoft.Json;

using NPOI.SS.UserModel;

using NPOI.XSSF.UserModel;

using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.Helper;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.ES;
using SCM.WMS7.DTO.Framework;
using SCM.WMS7.DTO.Kafka;
using SCM.WMS7.DTO.MO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SP;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model.Models;
using SCM.WMS7.POCO.SP;
using SCM.WMS7.POCO.View;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ReceivingStrategy;
using SCM.WMS7.Service.Warehouse;
using SCM.WMS7.VO.SyncApi;
using Quantum.Framework;

using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

using Panda.DynamicWebApi;
using Panda.DynamicWebApi.Attributes;
using SCM.Contract.ConvertValue.Configration;

using Newtonsoft.Json.Linq;
using SCM.WMS7.DTO.Cloud;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.Inbound
{
    /// <summary>收货RuleCheck方法
    /// 
    /// </summary>
    public partial class InboundFunction: BaseService
    {
        /// <summary>校验入库验证规则
        /// Tip:作废或关闭时,请传受影响的RECEIPT_LINE集合
        /// </summary>
        public List<SyncResult> ReceivingRuleCheck(
            IWmsWorkContext unity
            , List<receipt_detail_history> detailHistories
            , receipt_detail detail = null
            , receipt_detail_lot detailLot = null
            , CacheReceiptInfo cacheReceiptInfo = null
            , CacheOwnerInfo cacheOwnerInfo = null
            , ReceivingSkuDTO receivingInfo = null
            , bool isIncludeShelfLife = true
            , CacheSysSetting sysSetting = null
            , string promptOptions = "Forbid"
            , ReceivingParameter ReceivingPara = null
            )
        {
            #region 参数初始化
            // Divisor used only when the allowed overage percentage is put into the Inbound_000037
            // message. For example, PERCENT_OVERAGE_ASN 10 gives 10 / 100 = 0.1, which the "P"
            // format shows as a 10 percent value.
            int thousand = 100;
            // Cleared on every call so that a rule detail picked by an earlier call cannot reach
            // the strategy builder or third-party validation. It stays null when no rule ID is
            // found.
            this.ValidationInRuleDetail = null;
            var resultList = new List<SyncResult>();
            // With no lines there is nothing to check, so an empty list comes back. Callers cannot
            // tell this apart from a run where every check passed.
            if (detailHistories == null || detailHistories.Count == 0) { return resultList; }

            // Repositories come from the work context, so reads and the ID lookups below go
            // through the caller's unit of work.
            CrudRepository<receipt> receiptRepo = unity.Resolve<CrudRepository<receipt>>();
            CrudRepository<receipt_detail> receiptDetailRepo = unity.Resolve<CrudRepository<receipt_detail>>();
            CrudRepository<receipt_udf> recetUdfRepo = unity.Resolve<CrudRepository<receipt_udf>>();
            CrudRepository<receipt_detail_lot> detailLotRepo = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            CrudRepository<owner> ownerRepo = unity.Resolve<CrudRepository<owner>>();
            CrudRepository<sku> skuRepo = unity.Resolve<CrudRepository<sku>>();
            CrudRepository<sku_rule> skuRuleRepo = unity.Resolve<CrudRepository<sku_rule>>();
            CrudRepository<sku_loc> skuLocRepo = unity.Resolve<CrudRepository<sku_loc>>();
            CrudRepository<sku_udf> skuUdfRepo = unity.Resolve<CrudRepository<sku_udf>>();
            CrudRepository<sku_barcode> skuBarcodeRepo = unity.Resolve<CrudRepository<sku_barcode>>();
            CrudRepository<sku_alias> skuAliasRepo = unity.Resolve<CrudRepository<sku_alias>>();
            CrudRepository<vinventory> vinventoryRepo = unity.Resolve<CrudRepository<vinventory>>();
            
            CrudRepositoryBase ORepo = unity.Resolve<CrudRepositoryBase>();
            // This cache instance is separate from the cacheOwnerInfo parameter. Only the
            // life-cycle check uses it, and it is resolved even when the caller passes its own
            // cache.
            CacheOwnerInfo _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();

            // Every lookup key (owner, SKU, receipt, line) is taken from the first line. The other
            // lines add only their quantities and their own per-line fields, such as LPN, case and
            // dates.
            receipt_detail_history first = detailHistories.First();
            var skuOwnerId = detailHistories.First().SKU_OWNER_ID;
            var ownerId = detailHistories.First().OWNER_ID;
            var skuId = detailHistories.First().SKU_ID;
            var receiptId = detailHistories.First().RECEIPT_ID;
            var receiptLineId = detailHistories.First().RECEIPT_LINE_ID;

            // A caller-supplied settings cache is used as given. Otherwise a fresh one is resolved
            // and SYS-10017 is registered for the order owner, not for the SKU owner.
            CacheSysSetting settingCache = sysSetting;
            if (settingCache == null)
            { //使用次数不是特别多的设置，不缓存
                settingCache = unity.Resolve<CacheSysSetting>();
                settingCache.Register(ownerId, "SYS-10017");
            }
            // May be null when the setting does not exist. The shelf-life history check further
            // down then does not run.
            var setting = settingCache.GetSetting("SYS-10017");

            // An empty SKU owner falls back to the order owner. Every SKU, SKU rule and history
            // query below then uses that owner.
            if (string.IsNullOrEmpty(skuOwnerId))
            {
                skuOwnerId = ownerId;
            }
            #endregion

            try
            {
                #region 获取入库规则
                string validationInReleId = string.Empty;
                sku_rule skuRuleModel = null;
                // The rule ID is taken from the SKU rule first. The owner's rule is read only when
                // the SKU rule is missing or has an empty VALIDATION_IN_RULE_ID.
                if (cacheOwnerInfo == null) { skuRuleModel = skuRuleRepo.GetByID(skuOwnerId, skuId); }
                else { skuRuleModel = cacheOwnerInfo.GetSkuRule(skuOwnerId, skuId); }

                if (skuRuleModel != null && !string.IsNullOrEmpty(skuRuleModel.VALIDATION_IN_RULE_ID))
                {
                    validationInReleId = skuRuleModel.VALIDATION_IN_RULE_ID;
                }
                //如果SKU没有获取到，那么获取货主的规则

                if (string.IsNullOrEmpty(validationInReleId))
                {
                    owner ownerModel = null;
                    if (cacheOwnerInfo == null) { ownerModel = ownerRepo.GetByID(ownerId); }
                    else { ownerModel = cacheOwnerInfo.GetOwner(ownerId); }
                    if (ownerModel != null && !string.IsNullOrEmpty(ownerModel.VALIDATION_IN_RULE_ID))
                    {
                        validationInReleId = ownerModel.VALIDATION_IN_RULE_ID;
                    }
                }
                #endregion

                // With no rule at SKU or owner level, the method returns an empty list here. That
                // skips the strategy builder, third-party validation and the final overage check
                // below.
                if (string.IsNullOrEmpty(validationInReleId))
                {
                    return resultList;
                }

                sku skuModel = null;
                sku_udf skuUdfModel = null;
                sku_barcode defaultBardodeModel = null;
                sku_alias skuAliasModel = null;
                // Only the ID and the mandatory-match flag are projected, without tracking. The
                // flag decides later whether a missing or unmatched rule detail is an error.
                ValidationInRuleEditDTO ruleBaseInfo = ORepo.GetQueryableByQuery<validation_in_rule>(ms => ms.VALIDATION_IN_RULE_ID == validationInReleId).AsNoTracking().Select(r => new ValidationInRuleEditDTO()
                {
                    VALIDATION_IN_RULE_ID = r.VALIDATION_IN_RULE_ID
                    ,
                    IS_MANDATORY_MATCHING_RULE = r.IS_MANDATORY_MATCHING_RULE
                }).FirstOrDefault();

                // The SKU location row is fetched in both branches but not used afterwards. The
                // other four rows are mapped into skuEditDTO.
                if (cacheOwnerInfo == null)
                {
                    skuModel = skuRepo.GetByID(skuOwnerId, skuId);
                    var _skuLocModel = skuLocRepo.GetByID(skuOwnerId, skuId);
                    skuUdfModel = skuUdfRepo.GetByID(skuOwnerId, skuId);
                    defaultBardodeModel = skuBarcodeRepo.GetByID(skuOwnerId, skuId);
                    skuAliasModel = skuAliasRepo.GetByID(skuOwnerId, skuId);
                }
                else
                {
                    skuModel = cacheOwnerInfo.GetSku(skuOwnerId, skuId);
                    var _skuLocModel = cacheOwnerInfo.GetSkuLoc(skuOwnerId, skuId);
                    skuUdfModel = cacheOwnerInfo.GetSkuUdf(skuOwnerId, skuId);
                    defaultBardodeModel = cacheOwnerInfo.GetSkuBarcode(skuOwnerId, skuId);//有的话直接获取，不存在，直接返回空
                    skuAliasModel = cacheOwnerInfo.GetSkuAlias(skuOwnerId, skuId);
                }

                SkuEditDTO skuEditDTO = new SkuEditDTO();
                // The rows are mapped in turn into one DTO, so a member mapped by a later row
                // overwrites the value an earlier row set. The result is the SKU side of the
                // rule-detail filter.
                WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(skuModel, skuEditDTO);//sku
                WmsAutoMapper.Mapper.Map<sku_rule, SkuEditDTO>(skuRuleModel, skuEditDTO);//sku_rule

                WmsAutoMapper.Mapper.Map<sku_udf, SkuEditDTO>(skuUdfModel, skuEditDTO);//sku_udf
                WmsAutoMapper.Mapper.Map<sku_barcode, SkuEditDTO>(defaultBardodeModel, skuEditDTO); //默认条码
                WmsAutoMapper.Mapper.Map<sku_alias, SkuEditDTO>(skuAliasModel, skuEditDTO); //旧料号

                #region 获取单据数据

                // Receipt data comes from cacheReceiptInfo when it is given. Otherwise it comes
                // from the repository, and the transport and trade-partner data come from the
                // receipt's navigation properties.
                receipt receiptModel = cacheReceiptInfo == null ? receiptRepo.GetByID(receiptId) : cacheReceiptInfo.Receipt;
                ReceiptEditDTO receiptEditDTO = new ReceiptEditDTO();
                WmsAutoMapper.Mapper.Map<receipt, ReceiptEditDTO>(receiptModel, receiptEditDTO);

                var tranInfo = cacheReceiptInfo == null ? receiptModel.receipt_transport : cacheReceiptInfo.ReceiptTransport;
                var receiptTradePartnerInfo = cacheReceiptInfo == null ? receiptModel.receipt_trade_partner : cacheReceiptInfo.ReceiptTradePartner;
                WmsAutoMapper.Mapper.Map<receipt_transport, ReceiptEditDTO>(tranInfo, receiptEditDTO);
                WmsAutoMapper.Mapper.Map<receipt_trade_partner, ReceiptEditDTO>(receiptTradePartnerInfo, receiptEditDTO);

                receipt_udf recetUdfModel = cacheReceiptInfo == null ? recetUdfRepo.GetByID(receiptId) : cacheReceiptInfo.ReceiptUdf;
                WmsAutoMapper.Mapper.Map<receipt_udf, ReceiptEditDTO>(recetUdfModel, receiptEditDTO);

                // An explicit detail argument takes priority over the database row. detailModel
                // supplies the order, received and rejected quantities for both overage checks.
                receipt_detail detailModel = detail == null ? receiptDetailRepo.GetByID(receiptId, receiptLineId): detail;
                if (detailLot == null) { detailLot = detailLotRepo.GetByID(receiptId, receiptLineId); }
                #endregion

                validation_in_rule_detail result = null;

                List<validation_in_rule_detail> validationRuleDetails = null;
                if (cacheOwnerInfo == null) { validationRuleDetails = CacheMethod.GetValidationInRuleDetail(validationInReleId, unity); }
                else { validationRuleDetails = cacheOwnerInfo.GetValidationRuleDetails(validationInReleId); }

                // The total being received now is the sum of RECEIVED_QTY over every line, with
                // null counted as 0. For example, lines of 5, null and 3 give 8.
                var _qty = detailHistories.Sum(n => n.RECEIVED_QTY ?? 0);
                // isCheckLpn becomes true only when the ASN overage check runs, and then the final
                // overage check is skipped. _isOverageValidationRejected stays true unless ASN
                // control is off, in which case it copies the rule's rejected flag.
                var isCheckLpn = false;
                var _isOverageValidationRejected = true;

                // With a mandatory rule, a rule that has no details is rejected here. A rule whose
                // details match nothing is rejected further down.
                if (ruleBaseInfo.IS_MANDATORY_MATCHING_RULE is "Y")
                {
                    if (validationRuleDetails is null || validationRuleDetails.Count == 0) { throw new BusinessException(C.R("Inbound_000018")); }
                }

                if (validationRuleDetails != null && validationRuleDetails.Count > 0)
                {
                    // The filter is given the receipt DTO, the SKU DTO and the single detail line,
                    // and returns the detail that applies, or null.
                    result = ValidationInOrderAndSkuFilter(unity, validationRuleDetails, receiptEditDTO, skuEditDTO, new List<receipt_detail>() { detailModel });

                    #region 生成入库验证规则详情统一格式
                    this.ValidationInRuleDetail = result;

                    if (ruleBaseInfo.IS_MANDATORY_MATCHING_RULE is "Y" && result is null)
                    {
                        throw new BusinessException(C.R("Inbound_000018"));
                    }
                    #endregion
                    if (result != null)
                    {

                        #region 生命周期验证
                        // LIEF_CYCLE_NO_RECEIPT is a comma list of life-cycle codes that block
                        // receiving. Because a List Contains is used, "A,B" blocks exactly "A" and
                        // "B", not substrings of them.
                        if (!string.IsNullOrEmpty(result.LIEF_CYCLE_NO_RECEIPT))
                        {
                            var lifeCycleTypeCodeList = result.LIEF_CYCLE_NO_RECEIPT.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                            // The SKUs of every line are loaded into the resolved cache first, so
                            // that the GetSku call inside the loop can find each line's SKU.
                            _cacheOwnerInfo.AddSkus(skuOwnerId, detailHistories.Select(s => s.SKU_ID).Distinct().ToArray());

                            foreach (var history in detailHistories)
                            {
                                string _lifeCycle = _cacheOwnerInfo.GetSku(skuOwnerId, history.SKU_ID).LIEF_CYCLE;
                                if (!string.IsNullOrEmpty(_lifeCycle) && lifeCycleTypeCodeList.Contains(_lifeCycle))
                                {
                                    // The code is turned into display text only for the error
                                    // message. A code missing from the dictionary gives an empty
                                    // name.
                                    var _lifeCycleDic = ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>().GetConvertDictionary("LifeCycleType");
                                    throw new BusinessException(string.Format(C.R("Inbound_000019"), _lifeCycleDic.ContainsKey(_lifeCycle) ? _lifeCycleDic[_lifeCycle] : string.Empty));
                                }
                            }
                        }
                        #endregion

                        #region 自动生成LPN
                        // The number service is called only when at least one line has no LPN. One
                        // number is requested, and every line without an LPN gets that same value.
                        // For example, three such lines all share one new LPN.
                        if (!string.IsNullOrEmpty(result.IS_GENERATE_LPN) && result.IS_GENERATE_LPN.Equals("Y"))
                        {
                            #region 条件验证
                            var listTemp = detailHistories.Where(n => string.IsNullOrEmpty(CommonMethod.GetRealString(n.LPN_ID)));
                            if (listTemp.Count() > 0)
                            {
                                var lpnList = _nextNumberGenService.GenNextNumStr("LPN_ID", 1, null, CommonMethod.GetCurrentWhConfig(unity));

                                // Anything other than exactly one generated number is treated as a
                                // failure.
                                if (lpnList.Count != 1) { throw new BusinessException(C.R("Inbound_000020")); }
                                var nextLpn = lpnList[0];//获取下一个LPNID
                                // The generated LPN is also copied back to the caller's receiving
                                // DTO when one was given.
                                if(receivingInfo!=null)
                                {
                                    receivingInfo.LpnId = lpnList[0];
                                }
                                // listTemp is a lazy query. Assigning LPN_ID while it is being
                                // enumerated works because each line's filter test is evaluated
                                // before that line is returned.
                                foreach (var newLpn in listTemp)
                                {
                                    newLpn.LPN_ID = nextLpn;
                                }
                            }
                            #endregion
                        }
                        #endregion

                        #region 无LPN无箱号不允许收货

                        // Each line is checked. A Forbid setting rejects the whole batch when any
                        // one line lacks an LPN or a case ID.
                        foreach (var lpnHistory in detailHistories)
                        {
                            if (!string.IsNullOrEmpty(result.NONE_LPN_SC) && result.NONE_LPN_SC.Equals(PromptOptions.Forbid) && CommonMethod.CheckIsNull(lpnHistory.LPN_ID))
                            {
                                throw new BusinessException(C.R("Inbound_000021"));
                            }
                            if (!string.IsNullOrEmpty(result.NONE_CASE_SC) && result.NONE_CASE_SC.Equals(PromptOptions.Forbid) && CommonMethod.CheckIsNull(lpnHistory.CASE_ID))
                            {
                                throw new BusinessException(C.R("Inbound_000022"));
                            }
                        }

                        #endregion

                        #region 超收验证
                        // The percentage overage check runs only when ASN control and ASN overage
                        // validation are both "Y".
                        if (!string.IsNullOrEmpty(result.IS_ENABLE_ASN) && result.IS_ENABLE_ASN.Equals("Y"))
                        {
                            //是否要做超收验证必须要启用板控收货
                            if (!string.IsNullOrEmpty(result.IS_OVERAGE_VALIDATION_ASN) && result.IS_OVERAGE_VALIDATION_ASN.Equals("Y"))
                            {
                                isCheckLpn = true;
                                var orderQty = 0M;
                                var receivedQty = 0M;
                                var percentQty = 0M;
                                var excludeRejectedQty = 0M;
                                //看是否要汇总箱号
                                if (result.IS_SKU_SUMMARY == "Y")
                                {
                                    //看看基准是取原始数量，还是取期望数量 OrderOptions_Expected
                                    if (result.OVERAGE_BENCHMAKE == "OrderOptions_Original")
                                    {
                                        var resultList1 = receiptDetailRepo.GetQueryableByQuery(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && n.RECEIPT_STATUS_SC != CommonStatus.Closed).
                                              Select(n => new { ORIGINAL_QTY = n.ORIGINAL_QTY, RECEIVED_QTY = n.RECEIVED_QTY, REJECTED_QTY = n.REJECTED_QTY }).AsNoTracking().ToList();
                                        orderQty = resultList1.Sum(n => n.ORIGINAL_QTY ?? 0);
                                        receivedQty = resultList1.Sum(n => n.RECEIVED_QTY ?? 0);
                                        if (result.IS_OVERAGE_VALIDATION_REJECTED == "Y")
                                        {
                                            excludeRejectedQty = resultList1.Sum(n => n.REJECTED_QTY ?? 0);
                                        }

                                    }
                                    else
                                    {
                                        var resultList1 = receiptDetailRepo.GetQueryableByQuery(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId && n.RECEIPT_STATUS_SC != CommonStatus.Closed).
                                            Select(n => new { EXPECTED_QTY = n.EXPECTED_QTY, RECEIVED_QTY = n.RECEIVED_QTY, REJECTED_QTY = n.REJECTED_QTY }).AsNoTracking().ToList();
                                        orderQty = resultList1.Sum(n => n.EXPECTED_QTY ?? 0);
                                        receivedQty = resultList1.Sum(n => n.RECEIVED_QTY ?? 0);
                                        if (result.IS_OVERAGE_VALIDATION_REJECTED == "Y")
                                        {
                                            excludeRejectedQty = resultList1.Sum(n => n.REJECTED_QTY ?? 0);
                                        }
                                    }

                                }
                                else
                                {
                                    // Single-line mode applies the same baseline choice to the
                                    // current detail line alone.
                                    if (result.OVERAGE_BENCHMAKE == "OrderOptions_Original")
                                    {
                                        orderQty = detailModel.ORIGINAL_QTY ?? 0;
                                    }
                                    else
                                    {
                                        orderQty = detailModel.EXPECTED_QTY ?? 0;
                                    }
                                    receivedQty = detailModel.RECEIVED_QTY ?? 0;
                                    if (result.IS_OVERAGE_VALIDATION_REJECTED == "Y")
                                    {
                                        excludeRejectedQty = detailModel.REJECTED_QTY ?? 0;
                                    }

                                }
                                //看允许超收的数量
                                percentQty = orderQty * ((result.PERCENT_OVERAGE_ASN ?? 0) / 100.0M);
                                //然后如果收货数量小于该数量
                                if (_qty > (orderQty + percentQty) - receivedQty - excludeRejectedQty)
                                {
                                    throw new BusinessException(string.Format(C.R("Inbound_000037"), CommonMethod.GetDecValue(result.PERCENT_OVERAGE_ASN / thousand).ToString("P")));
                                }
                                else
                                {
                                    // The remaining order quantity on other lines is added to the
                                    // allowance. In single-line mode this works out to the line's
                                    // rejected quantity, or 0. For example, SKU totals of 200
                                    // ordered and 150 received, with this line at 100 ordered and
                                    // 80 received, give 200 - 150 - 20 = 30.
                                    var resultQty = 0M;
                                    if (result.IS_OVERAGE_VALIDATION_REJECTED == "Y")
                                    {
                                        resultQty = detailModel.REJECTED_QTY ?? 0;
                                    }
                                    //如果准备收的量还小那就可以接受多余的量
                                    //基准是取原始数量，还是取期望数量
                                    if (result.OVERAGE_BENCHMAKE == "OrderOptions_Original")
                                    {
                                        resultQty = (orderQty - receivedQty - ((detailModel.ORIGINAL_QTY ?? 0) - (detailModel.RECEIVED_QTY ?? 0) - resultQty));
                                    }
                                    else
                                    {
                                        resultQty = (orderQty - receivedQty - ((detailModel.EXPECTED_QTY ?? 0) - (detailModel.RECEIVED_QTY ?? 0) - resultQty));
                                    }

                                    // This is the only place a success entry is added. ExcessQty
                                    // is the percentage allowance plus resultQty, for example 10 +
                                    // 30 = 40.
                                    var syncResult = new SyncResult
                                    {
                                        IS_OK = "Y",
                                        ExcessQty = percentQty + resultQty,
                                        DATA_ID = receiptId,
                                        DATA_LINE_ID = receiptLineId.ToString()
                                    };
                                    resultList.Add(syncResult);
                                }
                            }
                        }
                        else
                        {
                            // With ASN control off, the rejected flag is kept for the final
                            // overage check. It is not read again in this block.
                            _isOverageValidationRejected = result.IS_OVERAGE_VALIDATION_REJECTED == "Y";
                        }
                        #endregion

                        #region  是否超保质期收货
                        // Runs when setting SYS-10017 is "Y". The first line's produce date must
                        // not be earlier than the newest produce date in that SKU's receiving
                        // history.
                        if (setting != null && setting.VALUE == "Y")
                        {

                            var listHistories = ORepo.GetByQuery<receipt_detail_history>(d => d.OWNER_ID == skuOwnerId && d.SKU_ID == skuId, true);
                            if (listHistories != null && listHistories.Count > 0)
                            {

                                // Nullable dates sort below every real date, so descending order
                                // puts lines without a date last. The newest real produce date is
                                // picked unless every line has none.
                                var beyondHistory = listHistories.OrderByDescending(d => d.PRODUCE_DATE).FirstOrDefault();

                                // When the first line has no produce date, the comparison is false
                                // and the check passes.
                                if (beyondHistory.PRODUCE_DATE != null && beyondHistory.PRODUCE_DATE > first.PRODUCE_DATE)
                                {
                                    throw new BusinessException(C.R("Inbound_000025"));
                                }

                            }
                        }
                        #endregion

                        #region 收货策略验证
                        if (!string.IsNullOrEmpty(result.RECEIVING_STRATEGY))
                        {

                            // The strategy string is a comma list of codes matched exactly. For
                            // example, "10,130" enables the "10" and "130" blocks, but not "30".
                            var RECEIVING_STRATEGY = result.RECEIVING_STRATEGY.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

                            // The locations built here are left out of the inventory lookups for
                            // the "30", "40" and "50" uniqueness checks.
                            List<string> excludeLocs = BuildExcludeLocs(unity, ownerId).ToList();

                            #region 品店效期校验
                            // Unlike the SYS-10017 check, every line must have a produce date
                            // here. Each line is also compared against the newest produce date in
                            // history.
                            if (RECEIVING_STRATEGY.Contains("10"))
                            {
                                foreach (var p in detailHistories)
                                {
                                    if (p == null || p.PRODUCE_DATE == null)
                                    {
                                        throw new BusinessException(C.R("Inbound_000024"));
                                    }
                                    ///品店效期
                                    var results = unity.Resolve<CrudRepository<receipt_detail_history>>().GetByQuery(d => d.OWNER_ID == skuOwnerId &&
                                                                                                                           d.SKU_ID == skuId, true).OrderByDescending(d => d.PRODUCE_DATE).FirstOrDefault();
                                    if (results != null && results.PRODUCE_DATE != null && results.PRODUCE_DATE > p.PRODUCE_DATE)
                                    {
                                        throw new BusinessException(C.R("Inbound_000025"));
                                    }
                                }
                            }
                            #endregion

                            #region 库库存周转天数
                            // The limit is the average shipping quantity times the turnover days,
                            // minus the current inventory of the SKU. For example, 5 × 30 - 100 =
                            // 50, so receiving 60 fails, and the message shows the limit rounded
                            // to a whole number.
                            if (RECEIVING_STRATEGY.Contains("20"))
                            {
                                var totalInvQty = vinventoryRepo.GetByQuery(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId, true).Sum(s => s.INV_QTY);
                                if (!(_qty <= CommonMethod.GetDecValue(skuRuleModel.AVERAGE_SHPPPING_QTY) * CommonMethod.GetDecValue(skuRuleModel.TURNOVER_DAYS) - CommonMethod.GetDecValue(totalInvQty)))
                                {
                                    throw new BusinessException(string.Format(C.R("Inbound_000026"), Convert.ToInt32(Math.Round(CommonMethod.GetDecValue(skuRuleModel.AVERAGE_SHPPPING_QTY) * CommonMethod.GetDecValue(skuRuleModel.TURNOVER_DAYS) - CommonMethod.GetDecValue(totalInvQty)))));
                                }
                            }
                            #endregion

                            #region LPN唯一性
                            // The LPN uniqueness check can be turned off per call with
                            // ReceivingParameter.IsNoCheckLpnUnique. It also runs when no
                            // parameter object is given.
                            if (RECEIVING_STRATEGY.Contains("30"))
                            {
                                if (ReceivingPara == null || ReceivingPara.IsNoCheckLpnUnique == false)
                                {
                                    // Empty and "N/A" LPNs are skipped. A distinct LPN fails when
                                    // its inventory outside the excluded locations sums above
                                    // zero, and the message names the location of the first row
                                    // found.
                                    foreach (var lpn in detailHistories.Where(n => (!string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != "N/A")).Select(n => n.LPN_ID).Distinct())
                                    {
                                        var vinventoryList = vinventoryRepo.GetByQuery(q => !excludeLocs.Contains(q.LOC) && q.LPN_ID == lpn, true).ToList();

                                        if (vinventoryList != null && vinventoryList.Count > 0)
                                        {
                                            if (vinventoryList.Sum(s => s.INV_QTY) > 0)
                                            {
                                                throw new BusinessException(string.Format(C.R("ReceivingStrategy_000005"), lpn, vinventoryList[0].LOC));
                                            }
                                        }
                                    }
                                }                          
                            }
                            #endregion

                            #region 一箱单号
                            if (RECEIVING_STRATEGY.Contains("40"))
                            {
                                // This check works like the LPN check, but on distinct case IDs,
                                // skipping empty and "N/A" values.
                                foreach (var caseId in detailHistories.Where(n => (!string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A")).Select(n => n.CASE_ID).Distinct())
                                {

                                    var vinventoryList = vinventoryRepo.GetByQuery(q => !excludeLocs.Contains(q.LOC) && q.CASE_ID == caseId, true).ToList();

                                    if (vinventoryList != null && vinventoryList.Count > 0)
                                    {
                                        if (vinventoryList.Sum(s => s.INV_QTY) > 0)
                                        {
                                            throw new BusinessException(string.Format(C.R("Inbound_000027"), caseId, vinventoryList[0].LOC));
                                        }
                                    }

                                }
                            }
                            #endregion

                            #region LPN与SKU唯一性
                            if (RECEIVING_STRATEGY.Contains("50"))
                            {
                                //验证库存量不为0的情况
                                var locIds = detailHistories.Select(n =>n.LOC).Distinct().ToArray();
                                var locsMode= ORepo.GetByQuery<location>(n => locIds.Contains(n.LOC), true);
                                var ignoreLpnLocIds = locsMode.Where(n=>n.IS_LOSE_ID=="Y").Select(n=>n.LOC).ToArray();
                                foreach (var history in detailHistories.Where(n => !ignoreLpnLocIds.Contains(n.LOC)).GroupBy(n => n.LPN_ID))
                                {
                                    var skuIds = history.Select(n=>n.SKU_ID).Distinct().ToArray();
                                    if(skuIds.Length>1)
                                    {
                                        throw new BusinessException(string.Format(C.R("Inbound_000038"), history.Key,string.Join(",", skuIds)));
                                    }

                                    var uniqueSkuId = skuIds[0];
                                    // Any positive inventory row on this LPN whose owner or SKU
                                    // differs from this batch causes a rejection, and the message
                                    // names that row's SKU.
                                    var vinventory = vinventoryRepo.Get(q => !excludeLocs.Contains(q.LOC) && q.LPN_ID == history.Key && q.INV_QTY > 0 && (q.OWNER_ID != ownerId || q.SKU_ID != uniqueSkuId));
                                    if (vinventory != null) { throw new BusinessException(string.Format(C.R("Inbound_000039"), history.Key, vinventory.SKU_ID)); }
                                }
                            }
                            #endregion

                            #region 车辆唯一性
                            if (RECEIVING_STRATEGY.Contains("60"))
                            {
                                // caseIds is a lazy query. Each Count, ToArray and foreach runs
                                // the filter over the lines again.
                                var caseIds = detailHistories.Where(n => (!string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A")).Select(n => n.CASE_ID).Distinct();
                                if (caseIds != null && caseIds.Count() > 0)
                                {
                                    SearchParameters search = new SearchParameters();
                                    // Up to 9999 records from the external configuration service
                                    // are requested, filtered by SERNR in the batch's case IDs.
                                    search.PageInfo.PageSize = 9999;
                                    search.QueryModel.Items.Add(new ConditionItem()
                                    {
                                        Field = "SERNR",
                                        Method = QueryMethod.IN,
                                        Value = caseIds.ToArray()
                                    });
                                    var results = SCMConfigrationClinet.GetInstance().GetCarInfoQueryDTOList(search);
                                    if (results != null && results.Count() > 0)
                                    {
                                        // Each case ID must be found, and each of the three field
                                        // pairs must have at least one non-empty value. An empty
                                        // reply rejects all the case IDs at once.
                                        foreach (var caseId in caseIds)
                                        {
                                            var carInfoModel = results.Where(s => s.SERNR == caseId).FirstOrDefault();
                                            if (carInfoModel != null)
                                            {
                                                if (string.IsNullOrEmpty(carInfoModel.ZN_CER) && string.IsNullOrEmpty(carInfoModel.ZN_NCER))
                                                {
                                                    throw new BusinessException(string.Format(C.R("Inbound_000029"), caseId));
                                                }
                                                if (string.IsNullOrEmpty(carInfoModel.ZN_ENG) && string.IsNullOrEmpty(carInfoModel.ZN_NENG))
                                                {
                                                    throw new BusinessException(string.Format(C.R("Inbound_000030"), caseId));
                                                }
                                                if (string.IsNullOrEmpty(carInfoModel.ZN_VIN) && string.IsNullOrEmpty(carInfoModel.ZN_NVIN))
                                                {
                                                    throw new BusinessException(string.Format(C.R("Inbound_000031"), caseId));
                                                }

                                                // On success, the found record's ZN_VIN is written
                                                // to LOT_ATTR06 of every line with that case ID, and
                                                // this overwrites any existing value.
                                                List<receipt_detail_history> detailHistoryList = detailHistories.Where(q => q.CASE_ID == caseId).ToList();
                                                if (detailHistoryList != null && detailHistoryList.Count > 0)
                                                {
                                                    foreach (var h in detailHistoryList)
                                                    {
                                                        h.LOT_ATTR06 = carInfoModel.ZN_VIN;  //物料批次属性06  CarInfo表(Zn_Vin)
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                throw new BusinessException(string.Format(C.R("Inbound_000032"), caseId));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        throw new BusinessException(string.Format(C.R("Inbound_000032"), string.Join(";", caseIds.ToArray())));
                                    }
                                }
                            }
                            #endregion

                            #region 品店生成效期
                            // Dates are set only when PRODUCE_DATE is web-visible in the SKU's lot
                            // template and shelf life is on for the SKU. The shelf-life fields are
                            // read through skuModel.sku_rule, not through skuRuleModel.
                            if (RECEIVING_STRATEGY.Contains("130"))
                            {
                                //获取批次规则详细
                                lot_template_detail lot_Template_DetailModel = ORepo.GetByQuery<lot_template_detail>(p => p.LOT_TEMPLATE_ID == skuModel.LOT_TEMPLATE_ID && p.LOT_ATTR_FIELD == "PRODUCE_DATE" && p.LOT_ATTR_WEB_VISIBLE == "Y", true).FirstOrDefault();
                                foreach (var p1 in detailHistories)
                                {
                                    if (lot_Template_DetailModel != null && lot_Template_DetailModel.LOT_ATTR_WEB_VISIBLE.Equals("Y") && skuModel.sku_rule.IS_SHELF_LIFE != null && skuModel.sku_rule.IS_SHELF_LIFE.Equals("Y"))
                                    {
                                        // A null nullable date gives an empty string from
                                        // ToString. So a line is filled only when both its produce
                                        // and its expire date are missing.
                                        if (string.IsNullOrEmpty(p1.PRODUCE_DATE.ToString()))
                                        {
                                            if (string.IsNullOrEmpty(p1.EXPIRE_DATE.ToString()))
                                            {
                                                // The produce date is today with the time removed.
                                                // With SHELF_LIFE_DAYS 30, the expire date is 30
                                                // days later. With 0 or null, no expire date is set.
                                                p1.PRODUCE_DATE = Convert.ToDateTime(System.DateTime.Now.ToString("yyyy-MM-dd"));
                                                if (skuModel.sku_rule.SHELF_LIFE_DAYS > 0)
                                                {
                                                    p1.EXPIRE_DATE = p1.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skuModel.sku_rule.SHELF_LIFE_DAYS));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            #endregion
                        }
                        #endregion
                        #region 保质时间验证 保质时间浮动天数
                        // The float window applies only when the SKU rule has shelf life on, the
                        // float flag is "Y" and the float days value is greater than zero.
                        if (skuRuleModel != null && skuRuleModel.IS_SHELF_LIFE == "Y"
                            && !string.IsNullOrWhiteSpace(result.IS_EXPIRE_DATE_FLOAT_DAYS)
                            && result.IS_EXPIRE_DATE_FLOAT_DAYS == "Y"
                            && result.EXPIRE_DATE_FLOAT_DAYS is decimal EXPIRE_DATE_FLOAT_DAYS && EXPIRE_DATE_FLOAT_DAYS > 0)
                        {
                            foreach (receipt_detail_history HistoryModel in detailHistories)
                            {
                                // A line is checked only when it has both dates and the rule has
                                // SHELF_LIFE_DAYS. Other lines pass without a check.
                                if (HistoryModel != null &&
                                    HistoryModel.PRODUCE_DATE is DateTime PRODUCE_DATE &&
                                    HistoryModel.EXPIRE_DATE is DateTime EXPIRE_DATE
                                    && skuRuleModel.SHELF_LIFE_DAYS is decimal SHELF_LIFE_DAYS
                                    )
                                {
                                    // The expire date must fall within shelf life plus or minus
                                    // the float. For example, with 30 shelf days and a float of 2,
                                    // it must be 28 to 32 days after the produce date, inclusive.
                                    if (EXPIRE_DATE > PRODUCE_DATE.AddDays(Convert.ToDouble(SHELF_LIFE_DAYS) + Convert.ToDouble(EXPIRE_DATE_FLOAT_DAYS))
                                         || EXPIRE_DATE < PRODUCE_DATE.AddDays(Convert.ToDouble(SHELF_LIFE_DAYS) - Convert.ToDouble(EXPIRE_DATE_FLOAT_DAYS))
                                        )
                                    {
                                        throw new BusinessException(string.Format(C.R("Inbound_000034"), skuId));
                                    }
                                }
                            }
                        }
                        #endregion

                        #region 是否根据规则自动生成外部批次
                        // Unlike the LPN, each line without an external lot gets its own generated
                        // number. An empty number rejects the batch.
                        foreach (receipt_detail_history HistoryModel in detailHistories)
                        {
                            if (string.IsNullOrEmpty(HistoryModel.EXTERNAL_LOT)
                                && !string.IsNullOrWhiteSpace(result.IS_GENERATE_EXTERNAL_LOT)
                                && result.IS_GENERATE_EXTERNAL_LOT == "Y")
                            {
                                var externalLotId=_nextNumberGenService.GenNextNumStr("EXTERNAL_LOT", CommonMethod.GetCurrentWhConfig(unity));
                                if (string.IsNullOrEmpty(externalLotId))
                                {
                                    throw new BusinessException(C.R("Inbound_000035"));
                                }
                                HistoryModel.EXTERNAL_LOT = externalLotId;
                            }
                            // Every line is stamped with the matched rule detail's GUID, whether
                            // or not an external lot was generated for it.
                            HistoryModel.VIRD_GUID= result.GUID;
                        }

                        #endregion
                    }
                }

                #region 收货策略验证（Java新增）
                // These strategy checks run even when no rule detail matched, in which case they
                // get a null rule detail. Each one receives the receiving parameter before Check
                // is called.
                foreach (var item in ReceivingStrategyValidationBuilder.Builder(unity, this.ValidationInRuleDetail, detailHistories, isIncludeShelfLife, skuModel, skuRuleModel, promptOptions))
                {
                    item.SetReceivingParameter(ReceivingPara);
                    item.Check();
                }
                #endregion

                #region 扩展：第三方业务校验
                // Third-party validation gets the same rule detail, which may be null, and the
                // same lines.
                ExtendThirdPartyValidate(unity, this.ValidationInRuleDetail, detailHistories);
                #endregion

                #region 是否超量收货
                // This check is skipped only when the ASN overage check ran. Otherwise it limits
                // receiving to what the line still expects, with no percentage allowance.
                if (!isCheckLpn)
                {
                    // Only the sysSetting argument is read here, not the cache built above.
                    // Without it, SYS-10030 is read for the receipt owner through CacheMethod.
                    var owner_Work_SettingModel = sysSetting == null
                        ? CacheMethod.GetSetting("SYS-10030", receiptModel.OWNER_ID, unity) //使用次数不是特别多的设置，不缓存
                        : sysSetting.Get("SYS-10030");
                    // A missing or empty setting, or a value of "N", means the check is enforced.
                    if (owner_Work_SettingModel == null || string.IsNullOrEmpty(owner_Work_SettingModel.VALUE) || owner_Work_SettingModel.VALUE == "N")
                    {
                        decimal? originalQty = 0M;

                        // The baseline follows the matched rule's OVERAGE_BENCHMAKE. When no rule
                        // detail matched, EXPECTED_QTY is used.
                        if (this.ValidationInRuleDetail != null && this.ValidationInRuleDetail.OVERAGE_BENCHMAKE == "OrderOptions_Original")
                        {
                            originalQty = detailModel.ORIGINAL_QTY;
                        }
                        else
                        {
                            originalQty = detailModel.EXPECTED_QTY;
                        }

                        decimal _newQty = CommonMethod.GetDecValue(_qty);
                        // The limit comes from CommonMethod.GetDecReduce, given the baseline, the
                        // received quantity and the rejected quantity. The rejected quantity is
                        // replaced by 0 when ASN control was off and the rule's rejected flag was
                        // not "Y".
                        decimal check = CommonMethod.GetDecReduce(
                           originalQty,
                           detailModel.RECEIVED_QTY,
                           _isOverageValidationRejected ? detailModel.REJECTED_QTY : 0
                           );

                        if (_newQty > check)
                        {
                            throw new BusinessException(C.R("Inbound_000036"));
                        }
                    }
                }

                #endregion
            }
            catch (BusinessException exception)
            {
                // A business error becomes one failure entry for this receipt line, carrying the
                // message code. Entries added earlier, such as an overage success, stay in the
                // list.
                var result = new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptId,
                    DATA_LINE_ID = receiptLineId.ToString(),
                    IS_OK = "N",
                    ERROR_MSG = exception.Message,
                    ERROR_MSG_CODE = exception.MesssageCode,
                };
                resultList.Add(result);
            }
            catch (Exception exception)
            {
                // Any other exception thrown inside the try block, including a null reference, is
                // also returned as a failure entry, without a message code. Exceptions raised
                // before the try block still propagate.
                var result = new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptId,
                    DATA_LINE_ID = receiptLineId.ToString(),
                    IS_OK = "N",
                    ERROR_MSG = exception.Message
                };
                resultList.Add(result);
            }
            // The list may be empty, hold one success, one failure, or a success followed by a
            // failure. Callers need to check IS_OK on each entry.
            return resultList;
        }
    }
}
