/*
 * Part of the inbound service class that picks the first inbound validation rule whose receipt,
 * receipt-detail and SKU filters all match, then either returns it or throws a business error
 * built from its message template. It also checks whether a putaway location can take a receipt
 * line, copies non-null lot attributes onto a history row, and asks the putaway generator for
 * suggested locations in preview mode. ValidationInOrderAndSkuFilter loads any filter rows it was
 * not given, builds detail DTOs, then runs each rule's filters as dynamic where-strings over
 * single-item or detail lists. Both CalcPutawaySuggestLoc overloads overwrite the shared
 * putawaySuggestLocFilter field before calling GeneratePutawayTask, and they restore the detail's
 * PUTAWAY_QTY afterwards.
 */
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.AppDisplay;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFCore.Base.Context;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mes;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.InvTrans;
using SCM.WMS7.Service.RuleManagementService;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.StocktakeManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using static SCM.WMS7.Service.InventoryService.PoAutoCreateService;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// Rules are tried in list order. The first rule whose filters all match ends the search:
        /// it is returned in plain mode, or a BusinessException is thrown in DoValidation mode.
        /// Passing preloaded filter lists avoids a database query on every call.
        /// </summary>
        public validation_in_rule_detail ValidationInOrderAndSkuFilter(IWmsWorkContext unity, List<validation_in_rule_detail> validationInList, ReceiptEditDTO receiptDto, SkuEditDTO skuModel, List<receipt_detail> receiptDetails, List<validation_in_rule_o_filter> valudationRuleOfilter = null, List<validation_in_rule_sku_filter> valudationRuleSkufilter = null, List<receipt_detail_udf> receiptDetailUdfs = null, List<receipt_detail_lot> receiptDetailLots = null)
        {
            #region 拼接规则字符串

            #region 优化代码效能2024/9/18

            // If either filter list is missing, both repositories are resolved, but only the null
            // list is queried. A list passed in by the caller is never replaced.
            if (valudationRuleOfilter == null || valudationRuleSkufilter == null)
            {
                CrudRepository<validation_in_rule_o_filter> validationInRuleOFilterService = unity.Resolve<CrudRepository<validation_in_rule_o_filter>>();
                // Rule ids and line ids are collected as separate sets, so the query can return
                // rows for id and line pairs that are not in validationInList. The per-rule Where
                // inside the loop narrows the rows back to exact pairs.
                var ruleidsForOrderSetting = validationInList.Select(s => s.VALIDATION_IN_RULE_ID).Distinct().ToList();
                var lineidsForOrderSetting = validationInList.Select(s => s.LINE_ID).Distinct().ToList();

                CrudRepository<validation_in_rule_sku_filter> validationInRuleSkuFilterService = unity.Resolve<CrudRepository<validation_in_rule_sku_filter>>();
                var ruleidsForSkuSetting = validationInList.Select(s => s.VALIDATION_IN_RULE_ID).Distinct().ToList();
                var lineidsForSkuSetting = validationInList.Select(s => s.LINE_ID).Distinct().ToList();

                if (valudationRuleOfilter == null)
                {
                    valudationRuleOfilter = validationInRuleOFilterService.GetByQuery(q => ruleidsForOrderSetting.Contains(q.VALIDATION_IN_RULE_ID) && lineidsForOrderSetting.Contains((decimal)q.LINE_ID)).ToList();
                }

                if (valudationRuleSkufilter == null)
                {
                    valudationRuleSkufilter = validationInRuleSkuFilterService.GetByQuery(q => ruleidsForSkuSetting.Contains(q.VALIDATION_IN_RULE_ID) && lineidsForSkuSetting.Contains((decimal)q.LINE_ID)).ToList();
                }
            }

            #endregion

            List<ReceiptDetailEditDTO> RuleReceiptDetailEditDTO = new List<ReceiptDetailEditDTO>();

            // Each receipt_detail is mapped to a DTO. The udf and lot rows with the same
            // (RECEIPT_ID, LINE_ID) key are then mapped onto that same DTO, so detail filters can
            // reference fields from all three tables. This costs two lookups per line.
            if (receiptDetails != null && receiptDetails.Count > 0)
            {
                var udfDetailService = unity.Resolve<CrudRepository<receipt_detail_udf>>();
                var lotDetailService = unity.Resolve<CrudRepository<receipt_detail_lot>>();

                foreach (var receiptDetailModel in receiptDetails)
                {
                    var model = WmsAutoMapper.Mapper.Map<receipt_detail, ReceiptDetailEditDTO>(receiptDetailModel, new ReceiptDetailEditDTO());
                    var udfModel = udfDetailService.GetByID(receiptDetailModel.RECEIPT_ID, receiptDetailModel.LINE_ID);
                    if (udfModel != null)
                    {
                        WmsAutoMapper.Mapper.Map(udfModel, model);
                    }

                    var lotModel = lotDetailService.GetByID(receiptDetailModel.RECEIPT_ID, receiptDetailModel.LINE_ID);
                    if (lotModel != null)
                    {
                        WmsAutoMapper.Mapper.Map(lotModel, model);
                    }

                    RuleReceiptDetailEditDTO.Add(model);
                }

            }

            #endregion
            // Rules are processed in list order. Each `continue` below means this rule's filters
            // did not match and the next rule is tried.
            foreach (var validationInModel in validationInList)
            {
                //作为约束条件检验
                bool isValidation = validationInModel.CONSTRAINTS_EXCUTE_MODEL == ConstraintsExcuteModel.DoValidation.OrdinalCode();

                // These three lists are fresh for each rule. They collect the conditions that
                // matched, and the error template is filled from them later.
                List<RuleSetValue> orderRuleSetValues = new List<RuleSetValue>();

                List<RuleSetValue> orderDetailRuleSetValues = new List<RuleSetValue>();

                List<RuleSetValue> skuRuleSetValues = new List<RuleSetValue>();


                //筛选出主规则与子规则 orderSettingfilter 与 orderDetailsettingfilter
                List<validation_in_rule_o_filter> orderSettingfilter = valudationRuleOfilter
                        .Where(q => q.VALIDATION_IN_RULE_ID == validationInModel.VALIDATION_IN_RULE_ID && q.LINE_ID == validationInModel.LINE_ID).OrderBy(o => o.SEQ_NO).ToList();

                if (orderSettingfilter == null || orderSettingfilter.Count == 0)
                {
                    orderSettingfilter = new List<validation_in_rule_o_filter>();
                }

                // A rule with no order filters places no condition on the receipt or its details,
                // and goes straight to the SKU check.
                if (orderSettingfilter.Count > 0)
                {
                    List<validation_in_rule_o_filter> order = orderSettingfilter.Where(x => x.FILTER_TABLE == "RECEIPT").ToList();
                    if (order.Count > 0)
                    {
                        // GenerateRuleSetValue appends the converted conditions to
                        // orderRuleSetValues as a side effect. That list is reused later when the
                        // error message is built.
                        string str_order = GenerateRuleSetValue(order, orderRuleSetValues);//调用私有方法拼接规则，并且过滤掉不想要的规则 [exec]
                        // The single receipt is wrapped in a list so the dynamic where-string can
                        // be applied. An empty result means the receipt does not satisfy the rule.
                        var retList = new List<ReceiptEditDTO>() { receiptDto }.Where(str_order);  //执行规则字符串,验证是否匹配 [exec]
                                                                                                   //不符合规则，取下一个
                        if (!retList.Any())
                        {
                            continue;
                        }
                    }

                    List<validation_in_rule_o_filter> orderDetail = orderSettingfilter.Where(x => x.FILTER_TABLE == "RECEIPT_DETAIL").ToList();
                    // Detail filters are skipped when there are no receipt details. When there are
                    // details, one matching line is enough. For example, with 3 lines of which
                    // only 1 matches, the rule still passes.
                    if (orderDetail.Count > 0 && RuleReceiptDetailEditDTO.Count > 0)
                    {
                        string str_orderDetail = GenerateRuleSetValue(orderDetail, orderDetailRuleSetValues);
                        var retList = RuleReceiptDetailEditDTO.Where(str_orderDetail);
                        if (!retList.Any())
                        {
                            continue;
                        }
                    }

                }

                List<validation_in_rule_sku_filter> skusettingfilter = valudationRuleSkufilter
                        .Where(q => q.VALIDATION_IN_RULE_ID == validationInModel.VALIDATION_IN_RULE_ID && q.LINE_ID == validationInModel.LINE_ID).OrderBy(o => o.SEQ_NO).ToList();

                if (skusettingfilter == null || skusettingfilter.Count == 0)
                {
                    skusettingfilter = new List<validation_in_rule_sku_filter>();
                }

                if (skusettingfilter.Count > 0)
                {
                    // Unlike order filters, SKU filters are not expanded through AdjustSpecailOp.
                    // The filter row's LINE_ID becomes the SortId.
                    skuRuleSetValues = skusettingfilter.Select(ruleItem => new RuleSetValue()
                    {
                        FiledValue = ruleItem.FILTER_FIELD,
                        Group = ruleItem.GROUP,
                        Logic = ruleItem.LOGIC,
                        Op = ruleItem.OPERATOR,
                        Val = ruleItem.FILTER_VALUE,
                        SortId = ruleItem.LINE_ID.GetInt()
                    }).ToList();
                    var str_sku = QtRuleSet.BuildSqlWhereByRule(skuRuleSetValues).ToString();
                    // As with the receipt, the single SKU is wrapped in a list. No match sends the
                    // loop to the next rule.
                    var retList = new List<SkuEditDTO>() { skuModel }.Where(str_sku);
                    if (!retList.Any())
                    {
                        continue;
                    }
                }

                // This point is reached only when every configured filter group matched.
                if (isValidation)
                {
                    //检查配置是否为空
                    CheckValidationIsDisableFilterExist(orderSettingfilter, skusettingfilter);
                    //检查模版是否为空
                    CheckValidationTemplateExist(validationInModel.TEMPLATE_MSG);

                    // The template is filled once for each table that contributed conditions and
                    // the results are concatenated. A rule with receipt and SKU filters therefore
                    // yields two filled copies in one message.
                    string errorMsg = string.Empty;
                    //拼接与替换模版
                    if (!StringHelper.IsEmpty(orderRuleSetValues))
                    {
                        errorMsg += CommonMethod.ConstraintsErrTemplateReplace(orderRuleSetValues, validationInModel.TEMPLATE_MSG, "RECEIPT");
                    }
                    if (!StringHelper.IsEmpty(orderDetailRuleSetValues))
                    {
                        errorMsg += CommonMethod.ConstraintsErrTemplateReplace(orderDetailRuleSetValues, validationInModel.TEMPLATE_MSG, "RECEIPT_DETAIL");
                    }
                    if (!StringHelper.IsEmpty(skuRuleSetValues))
                    {
                        errorMsg += CommonMethod.ConstraintsErrTemplateReplace(skuRuleSetValues, validationInModel.TEMPLATE_MSG, "SKU");
                    }

                    throw new BusinessException(errorMsg);// 主动通知错误
                }
                else
                {
                    //返回匹配到的规则
                    return validationInModel;
                }

            }
            // Reached when no rule matched, including when validationInList is empty.
            return null;
        }

        /// <summary>
        /// Each filter row becomes a RuleSetValue, and AdjustSpecailOp can expand one row into
        /// several. The where-string is built from the whole RuleSetValues list, so the caller must
        /// pass an empty list to avoid mixing in earlier conditions.
        /// </summary>
        private string GenerateRuleSetValue(List<validation_in_rule_o_filter> orderSettingfilter, List<RuleSetValue> RuleSetValues)
        {

            RuleSetValues.AddRange(orderSettingfilter.ToRuleSetValue().SelectMany(n =>
            {
                return n.AdjustSpecailOp();
            }));

            string str_orderdetailV = QtRuleSet.BuildSqlWhereByRule(RuleSetValues).ToString();

            return str_orderdetailV;
        }
        /// <summary>
        /// Throws only when both filter lists are empty. Having either kind of filter is enough to
        /// pass.
        /// </summary>
        private void CheckValidationIsDisableFilterExist(List<validation_in_rule_o_filter> settingfilter, List<validation_in_rule_sku_filter> skusettingfilter)
        {
            if (StringHelper.IsEmpty(settingfilter) && StringHelper.IsEmpty(skusettingfilter))
            {
                throw new BusinessException(C.R(string.Format(C.R("InboundReceivingFunction_Check12"), "CONSTRAINTS_EXCUTE_MODEL")));
            }
        }
        /// <summary>
        /// A DoValidation rule needs a template, because the thrown error text is built entirely
        /// from TEMPLATE_MSG.
        /// </summary>
        private void CheckValidationTemplateExist(string templateMsg)
        {
            if (string.IsNullOrEmpty(templateMsg))
            {
                throw new BusinessException(C.R(string.Format(C.R("InboundReceivingFunction_Check13"), "TEMPLATE_MSG")));
            }
        }
        /// <summary>
        /// Uses reflection to copy every non-null LotAttributeDTO property onto the same-named
        /// property of the history row. Null values leave the existing history values untouched.
        /// Each DTO property needs an assignable counterpart on receipt_detail_history.
        /// </summary>
        public void LotAttributeUpdate(LotAttributeDTO lotattDTO, receipt_detail_history detailhistorymodel)
        {
            foreach (PropertyInfo property in typeof(LotAttributeDTO).GetProperties())
            {
                object value = property.GetValue(lotattDTO);
                if (value != null)
                {
                    detailhistorymodel.GetType().GetProperty(property.Name).SetValue(detailhistorymodel, value);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the location passes. Otherwise it returns the message for
        /// the first failed check. A null LOC or the STAGE location skips every check.
        /// </summary>
        public string LocValidate(receipt_detail_history rdhmodel, location locationmodel)
        {
            #region 上架库位验证


            string relMsg = string.Empty;

            if (rdhmodel.LOC != null && !rdhmodel.LOC.Equals("STAGE"))
            {
                // The location forbids mixed SKUs. Any case row with positive stock and a
                // different SKU_ID fails it, and rows with zero quantity are ignored.
                if (locationmodel.IS_MIXSKU.Equals("N") && locationmodel.inv_lot_loc_lpn_case
                    .Where(d => d.INV_QTY > 0 && d.SKU_ID != rdhmodel.SKU_ID).ToList().Count > 0)
                {
                    return rdhmodel.LOC + "," + C.R("Processor_DetailProcessor_000018");
                }

                // Same as the SKU check, but compares KEY_LOT so that only one lot is held when
                // mixing lots is off.
                if (locationmodel.IS_MIXLOT.Equals("N") && locationmodel.inv_lot_loc_lpn_case
                     .Where(d => d.INV_QTY > 0 && d.KEY_LOT != rdhmodel.KEY_LOT).ToList().Count > 0)
                {
                    return rdhmodel.LOC + "," + C.R("Processor_DetailProcessor_000019");
                }

                // The LPN-count limit applies only when LOC_VAILDATION contains the code "80" and
                // MAX_LPN_QTY is positive.
                if (!string.IsNullOrEmpty(locationmodel.LOC_VAILDATION) && locationmodel.LOC_VAILDATION.Contains("80"))
                {
                    //加上库位下是否允许上架多个库位上架判断
                    List<inv_lot_loc_lpn_case> ilc = locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0).ToList();
                    if (ilc != null && ilc.Any())
                    {
                        if (locationmodel.MAX_LPN_QTY != null && locationmodel.MAX_LPN_QTY > 0)
                        {
                            // Counts distinct LPNs among case rows with positive stock. The
                            // location is full when that count reaches the maximum. For example,
                            // with MAX_LPN_QTY 3 and LPNs A, B, C in stock, 3 >= 3 rejects it,
                            // while 2 LPNs would pass.
                            int count = ilc.Select(d => d.LPN_ID).Distinct().Count();
                            if (count >= locationmodel.MAX_LPN_QTY)
                            {
                                return string.Format(C.R("InboundReceivingFunction_Check14"), locationmodel.LOC, count, locationmodel.MAX_LPN_QTY);
                            }
                        }
                    }
                }


            }
            return relMsg;
            #endregion
        }

        /// <summary>
        /// 设置查询推荐库位
        /// </summary>
        /// <param name="putawaySuggestLocFilter"></param>
        public void SetSuggestLocFilter(QueryModel putawaySuggestLocFilter)
        {
            // Stores the filter used during putaway location search. A later CalcPutawaySuggestLoc
            // call replaces it with its own filter argument, which is null when that argument is
            // omitted.
            this.putawaySuggestLocFilter = putawaySuggestLocFilter;
        }

        /// <summary>
        /// 计算上架推荐库位
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public string CalcPutawaySuggestLoc(putaway_detail detail, QueryModel filter = null)
        {
            // Overwrites any filter set earlier through SetSuggestLocFilter, including with null.
            putawaySuggestLocFilter = filter;
            // Preview configuration: IsGenerateTask false, asking for one location per detail.
            // Tasks are collected in PutawayTaskList and are not persisted as putaway tasks.
            var puPara = new PutawayTaskInfo()
            {
                UnityContainer = _unity,
                WH = CommonMethod.GetWh(_unity),//相对 UserConfig.Wh
                PutawayDetailList = new List<putaway_detail>() { detail },
                PutawayTaskList = new List<putaway_task_detail>(),
                GenerateType = "putaway_task_detail",//区分生成上架任务,还是任务预览,此处用于优化数据库操作，预览数据不操作数据库
                IsGenerateTask = false,
                Receipt_Id = detail.RECEIPT_ID,
                AllowPartPutaway = true,//允许部分量上架
                IsOnlyOneLoc = true,//每个detail只允许返回一个库位
                IsSkuCombine = true,//是否同sku一起上架
                IsAssigned = false//是否手动指定上架
            };

            //计算上架推荐完后,detail的上架数量可能是会重新更改
            var detailQty = detail.PUTAWAY_QTY;
            // GeneratePutawayTask fills puPara.PutawayTaskList and can change detail.PUTAWAY_QTY.
            // The quantity is put back afterwards so the caller's detail keeps its original value.
            var putawayResult = GeneratePutawayTask(puPara, false);
            detail.PUTAWAY_QTY = detailQty;

            // The first result row flagged IS_OK "N" is turned into an exception that carries its
            // message and error code.
            var errorResult = putawayResult.FirstOrDefault(n => n.IS_OK == "N");
            if (errorResult != null)
            {
                throw new BusinessException(errorResult.ERROR_MSG, errorResult.ERROR_MSG_CODE);
            }

            if (puPara.PutawayTaskList.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000264"), "PT000001");//没有匹配到上架任务
            }

            // Prefers the task's SUGGEST_LOC and falls back to its LOC when the suggestion is
            // empty. Only the first task is used.
            return string.IsNullOrEmpty(puPara.PutawayTaskList[0].SUGGEST_LOC) ? puPara.PutawayTaskList[0].LOC : puPara.PutawayTaskList[0].SUGGEST_LOC;
        }

        /// <summary>
        /// 计算上架推荐库位
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<string> CalcPutawaySuggestLoc(putaway_detail detail, int locCount, string ruleId = null, QueryModel filter = null)
        {
            // A locCount below 1 returns an empty list without running the generator.
            if (locCount < 1)
            {
                return new List<string>();
            }
            putawaySuggestLocFilter = filter;
            // Same preview setup as the single-location overload, except that LocCount replaces
            // IsOnlyOneLoc and an optional rule id can force a specific putaway rule.
            var puPara = new PutawayTaskInfo()
            {
                UnityContainer = _unity,
                WH = CommonMethod.GetWh(_unity),//相对 UserConfig.Wh
                PutawayDetailList = new List<putaway_detail>() { detail },
                PutawayTaskList = new List<putaway_task_detail>(),
                GenerateType = "putaway_task_detail",//区分生成上架任务,还是任务预览,此处用于优化数据库操作，预览数据不操作数据库
                IsGenerateTask = false,
                Receipt_Id = detail.RECEIPT_ID,
                AllowPartPutaway = true,//允许部分量上架
                LocCount = locCount,
                IsSkuCombine = true,
                IsAssigned = false,//是否手动指定上架
                AssignRuleId = ruleId
            };

            //计算上架推荐完后,detail的上架数量可能是会重新更改
            var detailQty = detail.PUTAWAY_QTY;
            var putawayResult = GeneratePutawayTask(puPara, false);
            detail.PUTAWAY_QTY = detailQty;

            var errorResult = putawayResult.FirstOrDefault(n => n.IS_OK == "N");
            if (errorResult != null)
            {
                throw new BusinessException(errorResult.ERROR_MSG, errorResult.ERROR_MSG_CODE);
            }

            if (puPara.PutawayTaskList.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000264"), "PT000001");//没有匹配到上架任务
            }

            // Each task gives SUGGEST_LOC or, when that is empty, LOC. Duplicates are removed in
            // task order, so the list can be shorter than the number of tasks.
            return puPara.PutawayTaskList.Select(n => string.IsNullOrEmpty(n.SUGGEST_LOC) ? n.LOC : n.SUGGEST_LOC).Distinct().ToList();
        }
    }
}
