/*
 * Checks one received receipt line (a receipt_detail_history row) against the matched inbound rule
 * detail, the receiving strategies, shelf-life settings and a configured third-party check. It
 * reports the outcome as SyncResult entries instead of throwing. ReceivingRuleCheck picks the rule
 * line through ValidationInOrderAndSkuFilter and stores it in the shared ValidationInRuleDetail
 * member. It then runs the rule checks in a fixed order, and each one raises a BusinessException
 * that the outer catch turns into an IS_OK "N" result. Along the way it may fill in the row's LPN,
 * external lot, produce and expire dates and rule GUID, handing the LPN back through the ref
 * parameter. Lines that get past the rule checks then go through the receiving-strategy validators
 * and ExtendThirdPartyValidate, which sends each line to a configured procedure or API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.Configration.DTO.Query;
using SCM.Contract.ConvertValue.Configration;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ReceivingStrategy;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 入库规则校验
        /// </summary>
        /// <param name="unity">WMS核心对象</param>
        /// <param name="Rdto">收货计划dto</param>
        /// <param name="skuDto">sku扩展dto</param>
        /// <param name="skuModel">sku主数据</param>
        /// <param name="skuRuleModel">sku规则数据</param>
        /// <param name="inRule">入库匹配规则主档</param>
        /// <param name="inruleList">入库匹配明细</param>
        /// <param name="valudationRuleOfilter">规则校验，适用客户</param>
        /// <param name="valudationRuleSkufilter">规则校验，适用sku</param>
        /// <param name="promptOptions">校验失败处理</param>
        /// <returns></returns>
        public List<SyncResult> ReceivingRuleCheck(IWmsWorkContext unity,receipt_detail_history history, ReceiptEditDTO Rdto, SkuEditDTO skuDto, owner ownerModel, sku skuModel, sku_rule skuRuleModel, receipt_detail detailModel, receipt_detail_lot detailLot, List<location> locs, validation_in_rule inRule, List<validation_in_rule_detail> inruleList, List<validation_in_rule_o_filter> valudationRuleOfilter, List<validation_in_rule_sku_filter> valudationRuleSkufilter, ref string lpnid, string promptOptions = "Forbid")
        {
   
            // Divisor that turns PERCENT_OVERAGE_ASN from a whole percentage into a fraction, so
            // 10 becomes 0.10.
            int intClb = 100;
            // ValidationInRuleDetail is instance state read later by the validator builder and
            // ExtendThirdPartyValidate; it is cleared first so a rule matched for an earlier line
            // never carries over to a line that matches none.
            ValidationInRuleDetail = null;
            // skuOwnerId is used only for the produce-date history lookups, while ownerId drives
            // the settings, inventory queries and the sku_rule lookup.
            var skuOwnerId= history.SKU_OWNER_ID;
            var ownerId = history.OWNER_ID;
            var skuId = history.SKU_ID;
            var receiptId = history.RECEIPT_ID;
            var lineId = history.RECEIPT_LINE_ID;

            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var cacheOwner = unity.Resolve<CacheOwnerInfo>();
            List < SyncResult > ret= new List<SyncResult>();
            // The setting SYS-10017 is registered for the line's owner before it is read; when its
            // VALUE is "Y", the produce-date ordering check further down runs for any matched
            // rule.
            CacheSysSetting settingCache = new CacheSysSetting(unity);
            settingCache.Register(ownerId, new string[] { "SYS-10017" });
            var sysSetting = settingCache.GetSetting("SYS-10017");

            // Each BusinessException thrown below ends the checks for this line and becomes a
            // failed SyncResult; changes already made to history and lpnid stay in place.
            try
            {
                //如果入库匹配规则不为空则进入收货流程
                if (inRule != null)
                {
                    // A mandatory rule with no detail lines at all fails at once, with the same
                    // message as a mandatory rule whose lines match nothing.
                    if (inRule.IS_MANDATORY_MATCHING_RULE == "Y")
                    {
                        if (inruleList == null || inruleList.Count == 0)
                        {
                            throw new BusinessException(C.R("Inbound_000018"));

                        }
                    }
                }
                bool isOverAge = false;
                bool isQtyReceipt = true;
                // receivedQty is the quantity of this receipt action; null counts as 0, so a row
                // with no quantity passes every quantity cap.
                decimal receivedQty = history.RECEIVED_QTY ?? 0;
                validation_in_rule_detail valIn;
                // With no rule lines, valIn is never assigned and every rule-based check is
                // skipped; only the strategy validators, the third-party check and the final
                // quantity cap run.
                if (inruleList != null && inruleList.Count > 0)
                {
                    // The single receipt line is wrapped in a list because the filter takes a set
                    // of lines; its result is null when no rule line fits the order and sku.
                    valIn = ValidationInOrderAndSkuFilter(unity, inruleList, Rdto, skuDto, new List<receipt_detail>() { detailModel }, valudationRuleOfilter, valudationRuleSkufilter);
                    ValidationInRuleDetail = valIn;
                    if (inRule != null && inRule.IS_MANDATORY_MATCHING_RULE == "Y")
                    {
                        //如果是强制校验规则，则判断收货sku是否存在于入库匹配规则中
                        if (valIn == null)
                        {
                            throw new BusinessException(C.R("Inbound_000018"));
                        }
                    }
                    if (valIn != null)
                    {
                        if (!string.IsNullOrEmpty(valIn.LIEF_CYCLE_NO_RECEIPT))
                        {
                            // LIEF_CYCLE_NO_RECEIPT is a comma list of blocked life-cycle codes.
                            // The sku's code comes from the owner cache and must match an entry
                            // exactly, and the error shows its display name from the LifeCycleType
                            // dictionary, or nothing when the code has no entry.
                            var arrLc = valIn.LIEF_CYCLE_NO_RECEIPT.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            string skuLc = cacheOwner.GetSku(history.OWNER_ID, history.SKU_ID).LIEF_CYCLE;
                            if (!string.IsNullOrEmpty(skuLc) && arrLc.Contains(skuLc))
                            {
                                Dictionary<string, string> lifeCycle = ConvertValueRegister.ResolveConvertValue<IPrivateSysCodeConvert>().GetConvertDictionary("LifeCycleType");
                                throw new BusinessException(string.Format(C.R("Inbound_000019"), (lifeCycle.ContainsKey(skuLc) ? lifeCycle[skuLc] : string.Empty)));
                            }
                        }

                        //LPN 是否自动生成
                        if (!string.IsNullOrEmpty(valIn.IS_GENERATE_LPN) && valIn.IS_GENERATE_LPN == "Y" && string.IsNullOrEmpty(history.LPN_ID.GetRealString()))
                        {
                            if (string.IsNullOrEmpty(lpnid))
                            {
                                var lpn = _nextNumberGenService.GenNextNumStr("LPN_ID", 1, null, unity.GetCurrentWhConfig());
                                // Exactly one number is requested, so any other count is treated
                                // as a failure to generate.
                                if (lpn.Count != 1)
                                {
                                    throw new BusinessException(C.R("Inbound_000020"));
                                }
                                history.LPN_ID = lpn.First();
                                lpnid = history.LPN_ID;
                            }
                            else
                            {
                                history.LPN_ID = lpnid;
                            }

                        }
                        // These checks run after the automatic LPN step, so a generated LPN
                        // satisfies a Forbid setting for lines that arrived without one.
                        if (!string.IsNullOrEmpty(valIn.NONE_LPN_SC))
                        {
                            if (valIn.NONE_LPN_SC.Equals(PromptOptions.Forbid) && (history.LPN_ID.CheckIsNull()))
                            {
                                throw new BusinessException(C.R("Inbound_000021"));
                            }
                        }
                        if (!string.IsNullOrEmpty(valIn.NONE_CASE_SC))
                        {
                            if (valIn.NONE_CASE_SC.Equals(PromptOptions.Forbid) && (history.CASE_ID.CheckIsNull()))
                            {
                                throw new BusinessException(C.R("Inbound_000022"));
                            }
                        }
                        //超收处理
                        if (!string.IsNullOrEmpty(valIn.IS_ENABLE_ASN) && valIn.IS_ENABLE_ASN.Equals("Y"))
                        {

                            // Overage checking happens only when both the ASN flag and the ASN
                            // overage flag are "Y". It sets isOverAge, which skips the plain
                            // quantity cap at the end.
                            if (!string.IsNullOrEmpty(valIn.IS_OVERAGE_VALIDATION_ASN) && valIn.IS_OVERAGE_VALIDATION_ASN.Equals("Y"))
                            {
                                isOverAge = true;
                                decimal allExpectedQty = 0;//订单原始数量
                                decimal allReceivedQty = 0;//已交接数量
                                decimal tol = 0;

                                // With IS_SKU_SUMMARY "Y", the allowance is measured over all
                                // lines of this receipt for the same sku; otherwise it is measured
                                // over this line only.
                                if (valIn.IS_SKU_SUMMARY == "Y")
                                {
                                    var list = crudRepository.GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId && n.SKU_ID == skuId);
                                    var details = list.Select(n => new
                                    {
                                        n.EXPECTED_QTY,
                                        n.RECEIVED_QTY
                                    }).ToList();
                                    allExpectedQty = details.Sum(n => n.EXPECTED_QTY ?? 0);
                                    allReceivedQty = details.Sum(n => n.RECEIVED_QTY ?? 0);

                                }
                                else
                                {
                                    allExpectedQty = detailModel.EXPECTED_QTY ?? 0;//订单原始数量
                                    allReceivedQty = detailModel.RECEIVED_QTY ?? 0;//已交接数量
                                }
                                var expectedQty = allExpectedQty + allExpectedQty * ((valIn.PERCENT_OVERAGE_ASN ?? 0) / intClb);
                                // The quantity allowed now is expected plus the percentage, minus
                                // what is already received. Example: expected 100 at 10 percent
                                // with 40 received gives 110 - 40 = 70, so receiving 80 fails and
                                // 70 passes.
                                if (receivedQty > (allExpectedQty + allExpectedQty * ((valIn.PERCENT_OVERAGE_ASN ?? 0) / intClb)) - allReceivedQty)
                                {
                                    // The message formats the fraction with "P", so a percentage
                                    // of 10 displays as ten percent; a null percentage shows zero.
                                    throw new BusinessException(string.Format(C.R("Inbound_000023"), ((valIn.PERCENT_OVERAGE_ASN/intClb) ?? 0).ToString("P")));
                                }
                                //记录超收数量
                                var qty = allExpectedQty - allReceivedQty;
                                var currQty = qty - (((detailModel.EXPECTED_QTY ?? 0) - (detailModel.RECEIVED_QTY ?? 0)));
                                tol = expectedQty - allExpectedQty;
                                decimal excessQty = tol + currQty;
                                // This success entry is added before the later checks run, so a
                                // line that fails afterwards returns both it and an IS_OK "N"
                                // entry.
                                ret.Add(new SyncResult
                                {
                                    IS_OK = "Y",
                                    ExcessQty = excessQty,
                                    DATA_ID = receiptId,
                                    DATA_LINE_ID = lineId.ToString()

                                });
                            }
                        }
                        else
                        {
                            // Without ASN matching, IS_OVERAGE_VALIDATION_REJECTED decides whether
                            // the line's rejected quantity is subtracted in the final cap; any
                            // value but "Y" leaves it in. When ASN is enabled but overage checking
                            // is off, isQtyReceipt stays true.
                            isQtyReceipt = valIn.IS_OVERAGE_VALIDATION_REJECTED == "Y" ? true : false;
                        }

                        //保质期校验
                        if (sysSetting != null && sysSetting.VALUE == "Y")
                        {
                            var historyList = crudRepository.GetByQuery<receipt_detail_history>(d => d.OWNER_ID == skuOwnerId && d.SKU_ID == skuId);
                            if (historyList != null && historyList.Count > 0)
                            {
                                var receipt = historyList.OrderByDescending(d => d.PRODUCE_DATE).FirstOrDefault();
                                if (receipt.PRODUCE_DATE != null)
                                {
                                    if (receipt.PRODUCE_DATE > history.PRODUCE_DATE)
                                    {
                                        throw new BusinessException(C.R("Inbound_000025"));
                                    }
                                }
                            }
                        }

                        //收货策略
                        if (!string.IsNullOrEmpty(valIn.RECEIVING_STRATEGY))
                        {
                            // Strategy codes are compared as whole list entries, so "10" does not
                            // match "100"; the selected codes are checked one after another and
                            // the first failure throws.
                            var arrRS = valIn.RECEIVING_STRATEGY.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // excludeLocs is built once and used by codes 30, 40 and 50 to ignore
                            // stock in the listed locations.
                            var ownerId1 = ownerId;
                            //排除虚拟库
                            var excludeLocs = BuildExcludeLocs(unity, ownerId1);
                            // Code 10 requires a produce date and then applies the same
                            // latest-date comparison as the setting check above, whatever that
                            // setting says.
                            if (arrRS.Contains("10"))
                            {
                                //同效期收货 同一sku的生产日期不能早于已收货的生产日期
                                if (history.PRODUCE_DATE == null)
                                {
                                    throw new BusinessException(C.R("Inbound_000024"));
                                }
                                var historyList = crudRepository.GetByQuery<receipt_detail_history>(d => d.OWNER_ID == skuOwnerId && d.SKU_ID == skuId);
                                if (historyList != null && historyList.Count > 0)
                                {
                                    var receipt = historyList.OrderByDescending(d => d.PRODUCE_DATE).FirstOrDefault();
                                    if (receipt.PRODUCE_DATE != null)
                                    {
                                        if (receipt.PRODUCE_DATE > history.PRODUCE_DATE)
                                        {
                                            throw new BusinessException(C.R("Inbound_000025"));
                                        }
                                    }
                                }
                            }
                            if (arrRS.Contains("20"))
                            {
                                //收货数量不能超过 日均出货量*周转天数-在库数量
                                var invQty = crudRepository.GetByQuery<vinventory>(q => q.OWNER_ID == ownerId && q.SKU_ID == skuId).Sum(s => s.INV_QTY);
                                // The cap is AVERAGE_SHPPPING_QTY times TURNOVER_DAYS minus
                                // current stock for the owner and sku across all locations.
                                // Example: 5 times 30 with 120 in stock allows at most 30; the
                                // message shows that limit rounded to a whole number.
                                if (receivedQty > skuDto.AVERAGE_SHPPPING_QTY * skuDto.TURNOVER_DAYS - invQty)
                                {
                                    throw new BusinessException(string.Format(C.R("Inbound_000026"), Convert.ToInt32(Math.Round(skuDto.AVERAGE_SHPPPING_QTY * skuDto.TURNOVER_DAYS - invQty))));
                                }
                            }
                            // Code 30 is skipped when the line has no LPN or has "N/A"; otherwise
                            // any positive stock total on that LPN outside the excluded locations
                            // fails, and the message names the first row's location.
                            if (arrRS.Contains("30"))
                            {
                                //不同托同货 此时外部需明确传入了托盘号（Receipt_Detail_LPN的收货托盘号，且不能为‘N/A’）
                                //且该托盘号在库存中不能有数量
                                if (!string.IsNullOrEmpty(history.LPN_ID) && history.LPN_ID != "N/A")
                                {

                                    var invs = crudRepository.GetByQuery<vinventory>(q => !excludeLocs.Contains(q.LOC) && q.LPN_ID == history.LPN_ID).ToList();
                                    if (invs != null && invs.Count > 0)
                                    {
                                        if (invs.Sum(s => s.INV_QTY) > 0)
                                        {
                                            throw new BusinessException(string.Format(C.R("ReceivingStrategy_000005"), history.LPN_ID, invs[0].LOC));
                                        }
                                    }
                                }
                            }

                            // Code 40 mirrors code 30, keyed on CASE_ID instead of the LPN.
                            if (arrRS.Contains("40"))
                            {
                                //不同箱同货 此时外部需明确传入了箱子号（Receipt_Detail_LPN的收货箱子号，且不能为‘N/A’）
                                //且该箱子号在库存中不能有数量
                                if (!string.IsNullOrEmpty(history.CASE_ID) && history.CASE_ID != "N/A")
                                {

                                    var invs = crudRepository.GetByQuery<vinventory>(q => !excludeLocs.Contains(q.LOC) && q.CASE_ID == history.CASE_ID).ToList();
                                    if (invs != null && invs.Count > 0)
                                    {
                                        if (invs.Sum(s => s.INV_QTY) > 0)
                                        {
                                            throw new BusinessException(string.Format(C.R("Inbound_000027"), history.CASE_ID, invs[0].LOC));
                                        }
                                    }
                                }
                            }

                            // Code 50 applies only when an LPN is set and the line's LOC is one of
                            // the given locations flagged IS_LOSE_ID "Y"; then any positive stock
                            // row on that LPN with another owner or another sku fails.
                            if (arrRS.Contains("50"))
                            {

                                //当前库位不为空时，不允许上架  不算WIP的库位 
                                var locList = locs.Where(n => n.IS_LOSE_ID == "Y").Select(n => n.LOC).ToArray();
                                if (!string.IsNullOrEmpty(history.LPN_ID) && history.LPN_ID != "N/A" && locList.Contains(history.LOC))
                                {
                                    var lpnId = history.LPN_ID;
                                    var uniqueSkuId = history.SKU_ID;
                                    var otherSkus = crudRepository.Get<vinventory>(q => !excludeLocs.Contains(q.LOC) && q.LPN_ID == lpnId && q.INV_QTY > 0 && (q.OWNER_ID != ownerId || q.SKU_ID != uniqueSkuId));
                                    if (otherSkus != null)
                                    {
                                        throw new BusinessException(string.Format(C.R("Inbound_000028"), lpnId, otherSkus.SKU_ID));
                                    }
                                }
                            }
                            // Code 60 uses CASE_ID as the SERNR key and requires at least one
                            // filled field in each of the pairs ZN_CER/ZN_NCER, ZN_ENG/ZN_NENG and
                            // ZN_VIN/ZN_NVIN. No rows, or no row whose SERNR equals the case,
                            // fails with Inbound_000032.
                            if (arrRS.Contains("60") && !string.IsNullOrEmpty(history.CASE_ID) && history.CASE_ID != "N/A")
                            {
                                //所接收的商品为整车时，整车信息中CER、发动机号或VIN代码为空则不允许交接
                                //按SERNR查询整车信息
                                SearchParameters searchParamters = new SearchParameters();  
                                // Up to 9999 rows are requested, and the exact SERNR match is then
                                // picked in memory.
                                searchParamters.PageInfo.PageSize = 9999;  
                                searchParamters.QueryModel.Items.Add(new ConditionItem { Field = "SERNR", Method = QueryMethod.Equal, Value = history.CASE_ID }); 
                                var objJson = SCMConfigrationClinet.GetInstance().GetCarInfoQueryDTOList(searchParamters);
                                if (objJson != null &&  objJson.Count() > 0)
                                {
                                    var caseId = history.CASE_ID;
                                    var queryModel = objJson.Where(s => s.SERNR == caseId).FirstOrDefault();
                                    if (queryModel != null)
                                    {
                                        if (string.IsNullOrEmpty(queryModel.ZN_CER) && string.IsNullOrEmpty(queryModel.ZN_NCER))
                                        {
                                            throw new BusinessException(string.Format(C.R("Inbound_000029"), caseId));
                                        }

                                        if (string.IsNullOrEmpty(queryModel.ZN_ENG) && string.IsNullOrEmpty(queryModel.ZN_NENG))
                                        {
                                            throw new BusinessException(string.Format(C.R("Inbound_000030"), caseId));
                                        }
                                        if (string.IsNullOrEmpty(queryModel.ZN_VIN) && string.IsNullOrEmpty(queryModel.ZN_NVIN))
                                        {
                                            throw new BusinessException(string.Format(C.R("Inbound_000031"), caseId));
                                        }
                                    }
                                    else
                                    {
                                        //InBound_000032--未加载到整车信息
                                        throw new BusinessException(string.Format(C.R("Inbound_000032"), caseId));
                                    }
                                }
                                else
                                {
                                    //InBound_000032--未加载到整车信息
                                    throw new BusinessException(string.Format(C.R("Inbound_000032"), history.CASE_ID));
                                }
                            }
                            // Code 130 only fills in dates and never throws. It applies when the
                            // lot template shows PRODUCE_DATE on the web and the sku's rule has
                            // IS_SHELF_LIFE "Y", and only when both dates are empty.
                            if (arrRS.Contains("130"))
                            {
                                //判断是否强制生产日期
                                var p = crudRepository.GetByQuery<lot_template_detail>(p => p.LOT_TEMPLATE_ID == skuModel.LOT_TEMPLATE_ID && p.LOT_ATTR_FIELD == "PRODUCE_DATE" && p.LOT_ATTR_WEB_VISIBLE == "Y").FirstOrDefault();
                                if (p != null)
                                {
                                    if (p.LOT_ATTR_WEB_VISIBLE.Equals("Y") && skuModel.sku_rule.IS_SHELF_LIFE != null && skuModel.sku_rule.IS_SHELF_LIFE.Equals("Y"))
                                    {
                                        //生产日期和失效日期都为空时，生产日期取当天
                                        if (string.IsNullOrEmpty(history.PRODUCE_DATE.ToString()))
                                        {
                                            if (string.IsNullOrEmpty(history.EXPIRE_DATE.ToString()))
                                            {
                                                // Sets today's date with the time cut off. Dates
                                                // filled here come after the produce-date order
                                                // checks above, but they are seen by the expiry
                                                // tolerance check below and by the strategy
                                                // validators.
                                                history.PRODUCE_DATE = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));


                                                //保质期自动计算
                                                if (skuModel.sku_rule.SHELF_LIFE_DAYS > 0)
                                                {
                                                    // Example: a line produced today with
                                                    // SHELF_LIFE_DAYS 180 gets an expiry 180 days later;
                                                    // zero or less leaves the expiry empty.
                                                    history.EXPIRE_DATE = history.PRODUCE_DATE.Value.AddDays(Convert.ToDouble(skuModel.sku_rule.SHELF_LIFE_DAYS));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The sku_rule is read fresh by owner and sku rather than taken from the
                        // skuRuleModel argument, and the shelf-life length used below comes from
                        // skuDto.
                        var skuRule = crudRepository.GetByID<sku_rule>(ownerId, skuId);
                        // The expiry must fall within the float window around produce date plus
                        // shelf life. Example: shelf life 180 and float 5 accept expiries 175 to
                        // 185 days after production; a null date, a null shelf life or a
                        // non-positive float skips the check.
                        if (skuRule != null && skuRule.IS_SHELF_LIFE == "Y" && !string.IsNullOrWhiteSpace(valIn.IS_EXPIRE_DATE_FLOAT_DAYS) && valIn.IS_EXPIRE_DATE_FLOAT_DAYS == "Y")
                        {
                            //近效期天数
                            if (valIn.EXPIRE_DATE_FLOAT_DAYS != null && valIn.EXPIRE_DATE_FLOAT_DAYS > 0)
                            {
                                //生产日期
                                if (history.PRODUCE_DATE != null)
                                {
                                    //失效日期
                                    if (history.EXPIRE_DATE != null)
                                    {
                                        //保质期
                                        if (skuDto.SHELF_LIFE_DAYS != null)
                                        {
                                            DateTime date1 = history.PRODUCE_DATE.Value;
                                            DateTime date2 = history.EXPIRE_DATE.Value;
                                            var day = Convert.ToDouble(skuDto.SHELF_LIFE_DAYS.Value);
                                            var fday = Convert.ToDouble(valIn.EXPIRE_DATE_FLOAT_DAYS.Value);
                                            if (date2 > date1.AddDays(day + fday) || date2 < date1.AddDays(day - fday))
                                            {
                                                throw new BusinessException(string.Format(C.R("Inbound_000034"), skuId));
                                            }
                                        }
                                    }
                                }
                            }

                        }

                        //外部批次
                        //外部批次自动生成
                        if (string.IsNullOrEmpty(history.EXTERNAL_LOT))
                        {
                            // An external lot is generated only for lines that bring none, and an
                            // empty number counts as a failure.
                            if (!string.IsNullOrEmpty(valIn.IS_GENERATE_EXTERNAL_LOT) && valIn.IS_GENERATE_EXTERNAL_LOT.Equals("Y"))
                            {
                                var externalLot = _nextNumberGenService.GenNextNumStr("EXTERNAL_LOT", unity.GetCurrentWhConfig());
                                if (string.IsNullOrEmpty(externalLot))
                                {
                                    throw new BusinessException(C.R("Inbound_000035"));
                                }
                                history.EXTERNAL_LOT = externalLot;
                            }
                        }

                        // The matched rule's GUID is stamped on the history row.
                        history.VIRD_GUID = valIn.GUID;
                    }
                }
                // The strategy validators run whether or not a rule line matched; they receive the
                // possibly null ValidationInRuleDetail and promptOptions, and each Check may
                // throw.
                ReceivingStrategyValidation[] validations = ReceivingStrategyValidationBuilder.Builder(unity, ValidationInRuleDetail, new List<receipt_detail_history> { history }, true, skuModel, skuRuleModel, promptOptions);
                foreach (ReceivingStrategyValidation validation in validations)
                {
                    validation.Check();
                }

                // Runs after the validators, so a third-party call is made only for lines that
                // passed them.
                ExtendThirdPartyValidate(unity, ValidationInRuleDetail, new List<receipt_detail_history> { history });

                // Without overage checking, setting SYS-10030 for the owner decides whether the
                // plain cap applies: a missing setting, an empty value or "N" turns it on.
                if (!isOverAge)
                {
                    var owSetting = CacheMethod.GetSetting("SYS-10030", ownerId, unity);

                    if (owSetting == null || string.IsNullOrEmpty(owSetting.VALUE) || owSetting.VALUE == "N")
                    {

                        decimal currRec = CommonMethod.GetDecValue(receivedQty);
                        // The cap is the line's expected quantity, less its rejected quantity when
                        // isQtyReceipt is true. Example: expected 100 with 10 rejected gives 90;
                        // with isQtyReceipt false it stays 100. Only this action's quantity is
                        // compared, not earlier receipts on the line.
                        decimal allRec = (detailModel.EXPECTED_QTY ?? 0) - ((isQtyReceipt) ? (detailModel.REJECTED_QTY ?? 0) : 0);
                        if (currRec > allRec)
                        {
                            throw new BusinessException(C.R("Inbound_000036"));
                        }

                    }
                }
            }
            catch (BusinessException ex)
            {
                // Business failures keep their message code; WH_ID is left empty.
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptId,
                    DATA_LINE_ID = lineId.ToString(),
                    IS_OK = "N",
                    ERROR_MSG = ex.Message,
                    ERROR_MSG_CODE = ex.MesssageCode

                });
            }
            catch (Exception ex)
            {
                // Any other exception, including a failed lookup, gives a failed entry without a
                // message code.
                ret.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = receiptId,
                    DATA_LINE_ID = lineId.ToString(),
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
 
            }
            // The list is empty when every check passes without overage checking, holds one "Y"
            // entry after a passed overage check, and holds an "N" entry on failure.
            return ret;
        }

        /// <summary>
        /// 第三方验证 (the receiving twin of OutboundCommonMethod.ExtendThirdPartyValidate): when the matched receiving rule
        /// line names an API address or a procedure, each received line is sent to it (IExtendThirdPartyProcessor with the
        /// receiving-validation parameters); a non-empty answer is the error, thrown for the first failing line.
        /// </summary>
        private void ExtendThirdPartyValidate(IWmsWorkContext unity, validation_in_rule_detail rule, List<receipt_detail_history> histories)
        {
            // A null rule makes both tests empty, so lines without a matched rule are never sent
            // out.
            if (string.IsNullOrEmpty(rule?.API_ADDRESS) && string.IsNullOrEmpty(rule?.RULE_CALL_NAME))
            {
                return;
            }
            // The setting is built once from the rule and reused for every line.
            var setting = new SCM.WMS7.Service.Common.ExtendThirdParty.DTO.ExtendThirdPartySettingDTO { PROC_NAME = rule.RULE_CALL_NAME, API_ADDRESS = rule.API_ADDRESS };
            var generator = unity.Resolve<SCM.WMS7.Service.Common.ExtendThirdParty.IExtendThirdPartyProcessor>();
            foreach (var history in histories)
            {
                // Parameter objects are resolved and initialised from each line before they are
                // set on the processor.
                var procParams = unity.Resolve<SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Proc.GenerateReceivingValidationProcParams>();
                var apiParams = unity.Resolve<SCM.WMS7.Service.Common.ExtendThirdParty.GenerateParams.Api.GenerateReceivingValidationApiParams>();
                procParams.Init(history);
                apiParams.Init(history);
                generator.SetParams(procParams, apiParams);
                // A null result or empty text means the line passed; the loop stops at the first
                // line that returns text.
                var errMes = generator.Execute(setting)?.ToString();
                if (!string.IsNullOrEmpty(errMes))
                {
                    throw new BusinessException(errMes);
                }
            }
        }
    }
}
