/*
 * Maintains inbound receiving data: it posts received or cancelled quantities onto receipt lines,
 * checks over-receipt and location mixing rules, finds matching lot attribute rows and key lots,
 * suggests putaway locations, and picks the first inbound validation rule whose filters match a
 * receipt. UpdateReceiptDetailQtyStatus runs ReceivingValidate first and writes through a
 * database-specific SQL provider only when that returns an empty message. Both
 * CalcPutawaySuggestLoc overloads write the shared putawaySuggestLocFilter field before calling
 * GeneratePutawayTask, so they replace any filter set earlier through SetSuggestLocFilter. Rule
 * matching turns stored filter rows into condition strings and evaluates them against the receipt,
 * its line DTOs and the SKU.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.MsgProcess;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Response;
using SCM.Contract.Common;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.RoleManage.DTO;
using System.Reflection;
using SCM.WMS7.DTO.Edit;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction: BaseService
    {
        /// <summary>
        /// 统一更新收货明细行数及状态
        /// </summary>
        public void UpdateReceiptDetailQtyStatus(IWmsWorkContext unity, receipt_detail detailmodel, receipt_detail_history rdhmodel, string operationType, sku skumodel, validation_in_rule vinrulemodel, decimal excessQty = 0, WHConfigQueryDTO wh = null, ReceivingParameter ReceivingPara = null)
        {
            // Resolves the common status helper from the same work context, so the status
            // calculation shares the caller's unit of work.
            InboundCommonMethod CommonFuns = unity.Resolve<InboundCommonMethod>();
            var msg = string.Empty;
            decimal receivedQty = 0;
            int receiptStatus = 0;
            var user = UserContext.GetLoginUser();
            IOutboundSql cmdtext = null;
            // The SQL provider is keyed by the upper-cased database type, taken from the session
            // warehouse when no warehouse config is passed in; a warehouse without
            // WH_DATABASE_TYPE makes ToUpper throw.
            if (wh == null)
            {
                var warehouse = CommonHelper.GetWarehouseFromSession();
                cmdtext = unity.Resolve<IOutboundSql>(warehouse.WH_DATABASE_TYPE.ToUpper());
            }
            else
            {
                cmdtext = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());
            }
            receivedQty = rdhmodel.RECEIVED_QTY ?? 0;
            // Only "In" and "Cancel" are handled; for any other operationType neither branch runs,
            // receiptStatus stays 0 and that 0 is still written to the model below.
            if (operationType == "In")
            {
                // With no rule passed in, ReceivingValidate looks the rule up itself; its
                // non-empty result ends up thrown as a BusinessException in the else branch.
                msg = ReceivingValidate(unity, detailmodel, skumodel, vinrulemodel);
                receivedQty = rdhmodel.RECEIVED_QTY ?? 0;
                //如果验证通过才会更新状态
                receiptStatus = CommonFuns.GetReceiptDetailStatus(detailmodel.RECEIPT_ID, detailmodel.LINE_ID, unity, detailmodel, null, receivedQty);
                // The status is computed even when validation failed, but the database is written
                // only when msg is empty. Otherwise the message is raised as a business error.
                if (string.IsNullOrEmpty(msg) && operationType == "In")
                {
                    // Keeps an existing receipt date and only stamps the current time when none is
                    // set, so re-posting a line does not move its date.
                    rdhmodel.RECEIPT_DATE = rdhmodel.RECEIPT_DATE == null ? System.DateTime.Now : rdhmodel.RECEIPT_DATE;//收货日期
                    CacheSysSetting cacheSysSetting = unity.Resolve<CacheSysSetting>();
                    // The owner is registered with the setting cache before the read, and the
                    // setting's value "Y" is passed to the update as a boolean flag.
                    cacheSysSetting.Register(detailmodel.OWNER_ID, "SYS-10030");
                    var sysSetting = cacheSysSetting.GetSetting("SYS-10030");
                    //收货超量时，强制单据，进行提示
                    //根据校验信息决定超量收货时是否拒绝
                    bool forceRecevingReceiptReject = ValidationInRuleDetail == null || ValidationInRuleDetail.IS_OVERAGE_VALIDATION_REJECTED == "Y";
                    // The rejection flag is true when ValidationInRuleDetail is null or marks
                    // overage as rejected. FIRST_RECEIPT_DATE.Value requires that date to be set
                    // already. The update must affect exactly one row; zero or several rows raise
                    // a BusinessException.
                    if (cmdtext.ReceivingUpdateReceiptDetail(receiptStatus, receivedQty, rdhmodel.RECEIPT_DATE.Value, rdhmodel.FIRST_RECEIPT_DATE.Value, detailmodel.RECEIPT_ID, detailmodel.LINE_ID, user.UserID, forceRecevingReceiptReject, excessQty, sysSetting?.VALUE == "Y", ReceivingPara != null && ReceivingPara.IsVirtualAddition) != 1)
                    {
                        throw new BusinessException(C.R("Processor_DetailProcessor_000022"));
                    }
                }
                else
                {
                    throw new BusinessException(msg);
                }
            }
            if (operationType == "Cancel")
            {
                // Cancellation never removes more than the line holds: for example, history
                // quantity 10 against a line RECEIVED_QTY of 6 cancels 6. If the line quantity is
                // null the comparison is false and no clamping happens.
                if (receivedQty > detailmodel.RECEIVED_QTY)
                {
                    receivedQty = detailmodel.RECEIVED_QTY ?? 0;
                }
                // The quantity is negated so the status helper computes the line status as if that
                // amount were taken off the line.
                receiptStatus = CommonFuns.GetReceiptDetailStatus(detailmodel.RECEIPT_ID, detailmodel.LINE_ID, unity, detailmodel, null, receivedQty * -1);
                // ROW_VERSION is cleared on the model before the cancel update is called.
                detailmodel.ROW_VERSION = null;
                // As with receiving, the cancel update must touch exactly one row, otherwise the
                // operation is rejected with a business error.
                if (cmdtext.CancelReceivingUpdateReceiptDetail(receiptStatus, receivedQty, null, detailmodel.RECEIPT_ID, detailmodel.LINE_ID, user.UserID, 0) != 1)
                {
                    throw new BusinessException(C.R("Processor_000094"));
                }
            }
            // The in-memory line carries the new status after the database write, so later steps
            // in the same call see it.
            detailmodel.RECEIPT_STATUS_SC = receiptStatus;
            // The event name is "Receiving" plus the operation type, giving "ReceivingIn" or
            // "ReceivingCancel" for the two handled paths.
            CommonMethod.SendInvChangeMessage(new List<string> { detailmodel.SKU_ID }, "Receiving" + operationType, new List<object> { detailmodel });
        }

        /// <summary>
        /// Adds the quantity a QC pass processed to the received line (receipt_detail_history GUID receivedId); the column
        /// that holds the processed QC quantity is shown nowhere in the tree.
        /// </summary>
        public void UpdateProcessedQCQty(IWmsWorkContext unity, string receivedId, decimal processedQty)
        {
            throw new NotSupportedException("InboundFunction.UpdateProcessedQCQty is not in this tree.");
        }

        /// <summary>
        /// The stock of the owner's SKU at the location (one row; null when there is none).
        /// </summary>
        public vinventory CheckLocInv(string ownerId, string skuId, string loc)
        {
            // Only rows with a positive INV_QTY for the given owner, SKU and location count as
            // stock.
            return _unity.Resolve<CrudRepositoryBase>().Get<vinventory>(n => n.OWNER_ID == ownerId && n.SKU_ID == skuId && n.LOC == loc && n.INV_QTY > 0, true);
        }

        /// <summary>
        /// count new line ids of the receipt, after its highest line id (as ReceiptProcessService.CreateDetail numbers new
        /// lines): the caller (MIVETROService.GenerateReceiptData) gives its new line the id and saves it itself, so no row
        /// is inserted here; the warehouse and customs status describe that line and choose no other numbering.
        /// </summary>
        public decimal[] GenerateReceiptDetailData(string receiptId, string whId, string customsStatus, int count)
        {
            // Casting LINE_ID to decimal? lets Max return null for a receipt with no lines, which
            // becomes 0, so numbering starts at 1.
            var maxLineId = _unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<receipt_detail>(n => n.RECEIPT_ID == receiptId, false)
                .Select(n => (decimal?)n.LINE_ID).Max() ?? 0;
            return Enumerable.Range(1, Math.Max(count, 0)).Select(i => maxLineId + i).ToArray();
        }

        /// <summary>
        /// 收货验证（满足条件之后才会更新收货状态）
        /// </summary>
        public string ReceivingValidate(IWmsWorkContext unity, receipt_detail detailmodel, sku skumodel, validation_in_rule vinrulemodel)
        {
            var validationinruleStore = unity.Resolve<CrudRepository<validation_in_rule>>();
            var ownerCache = unity.Resolve<CacheOwnerInfo>();
            // A SKU without a sku_rule is not checked at all and passes with an empty message.
            if (skumodel.sku_rule != null)
            {
                var validationinruleId = string.Empty;
                if (!string.IsNullOrEmpty(skumodel.sku_rule.VALIDATION_IN_RULE_ID))
                {
                    validationinruleId = skumodel.sku_rule.VALIDATION_IN_RULE_ID;
                }
                // The SKU's own rule id wins; the owner's rule id from the cache is used only when
                // the SKU rule carries none.
                if (string.IsNullOrEmpty(validationinruleId))
                {
                    var ownerModel = ownerCache.GetOwner(skumodel.OWNER_ID);
                    if (ownerModel != null)
                    {
                        validationinruleId = ownerModel.VALIDATION_IN_RULE_ID;
                    }
                }
                // Rules are looked up only when the caller passes no rule; when vinrulemodel is
                // supplied this block is skipped and the method returns an empty message.
                if (vinrulemodel == null && !string.IsNullOrEmpty(validationinruleId))
                {
                    vinrulemodel = validationinruleStore.GetByID(validationinruleId);//入库校验规则
                    // The checks run only for a rule that exists, is active ("Y") and has ASN
                    // checking enabled ("Y").
                    if (vinrulemodel != null && "Y".Equals(vinrulemodel.IS_ACTIVE) && !string.IsNullOrEmpty(vinrulemodel.IS_ENABLE_ASN) && vinrulemodel.IS_ENABLE_ASN.Equals("Y"))
                    {
                        //超收验证
                        if (!string.IsNullOrEmpty(vinrulemodel.IS_OVERAGE_VALIDATION_ASN) && vinrulemodel.IS_OVERAGE_VALIDATION_ASN.Equals("Y"))
                        {
                            decimal? expectedQty = detailmodel.EXPECTED_QTY;
                            // PERCENT_OVERAGE_ASN acts as a fraction of the expected quantity:
                            // expected 100 with 0.1 gives a ceiling of 110. A null EXPECTED_QTY
                            // makes the ceiling null, so the comparison below is false and the
                            // line passes.
                            decimal? excessQty = (vinrulemodel.PERCENT_OVERAGE_ASN ?? 0) * detailmodel.EXPECTED_QTY;
                            decimal? ExpectedAddExcess = expectedQty + excessQty;
                            decimal? receivedQty = detailmodel.RECEIVED_QTY;
                            if (ExpectedAddExcess < receivedQty)
                            {
                                // The message ends with the ceiling minus RECEIVED_QTY. For
                                // example, a ceiling of 110 with 115 received reports -5.
                                return C.R("RECEIPT_ID") + detailmodel.RECEIPT_ID + "," + C.R("SKU_ID") + detailmodel.SKU_ID + "," + C.R("Inbound_000033") + "：" + (detailmodel.EXPECTED_QTY + ((vinrulemodel.PERCENT_OVERAGE_ASN ?? 0) * detailmodel.EXPECTED_QTY) - detailmodel.RECEIVED_QTY);
                            }
                        }
                        //非LPN收货验证
                        if (detailmodel.receipt_detail_history == null && !string.IsNullOrEmpty(vinrulemodel.NONE_LPN_SC) && vinrulemodel.NONE_LPN_SC.Equals("Forbid"))
                        {
                            // Raised when the line has no receipt_detail_history attached and the
                            // rule's NONE_LPN_SC is "Forbid".
                            return C.R("RECEIPT_ID") + detailmodel.RECEIPT_ID + "," + C.R("LINE_ID") + detailmodel.LINE_ID + "," + C.R("Inbound_000040");
                        }
                    }
                }
            }
            // An empty string means every applicable check passed; the caller treats it as the
            // signal to write.
            return "";
        }

        /// <summary>
        /// 检测批次属性是否有重复
        /// 满足条件则返回批次及关键批次，不满足则返回null 
        /// </summary>
        public List<string> CheckLotAttributeExist(IWmsWorkContext unity, receipt_detail_history detailhistorymodel)
        {          
            // Looks for an existing lot_attribute row of the same receipt line whose attribute
            // values all equal those on the history row.
            var lotatbStore = unity.Resolve<CrudRepository<lot_attribute>>();
            var receipt = new List<string>() { };
            // Rows are compared in the order the repository returns them, and the first full match
            // wins.
            foreach (lot_attribute d in lotatbStore.GetByQuery(d => d.RECEIPT_ID == detailhistorymodel.RECEIPT_ID
                                                                    && d.RECEIPT_LINE_ID == detailhistorymodel.RECEIPT_LINE_ID,true,false))
            {                
                
                // Properties are compared by name through reflection, so only columns that exist
                // on both types take part.
                PropertyInfo[] properties = d.GetType().GetProperties();
                bool yes = false;                
                foreach (PropertyInfo property in properties)
                {
                    //排除掉不需要对比的字段和类型
                    if ("WH_ID,CREATED_BY,CREATED_DATE,UPDATED_BY,UPDATED_DATE,LOT,KEY_LOT,RECEIPT_DATE".Contains(property.Name))
                    {
                        continue;
                    }
                    // Properties that receipt_detail_history does not have are ignored rather than
                    // counted as a mismatch.
                    var historyproperty = detailhistorymodel.GetType().GetProperty(property.Name);
                    if (historyproperty == null)
                    {
                        continue;
                    }

                    // Nulls become "" and values are compared by their ToString text, so a null
                    // and an empty string count as equal.
                    var dop = (property.GetValue(d) == null ? "" : property.GetValue(d)).ToString();
                    var hisvalue = (historyproperty.GetValue(detailhistorymodel) == null ? "" : historyproperty.GetValue(detailhistorymodel)).ToString();

                    if (dop.Equals(hisvalue))//判断两个值是否一样
                    {                                                                      
                        // The flag ends true only if every compared property matched; the first
                        // difference stops the scan. A row with no comparable property leaves it
                        // false and is not a match.
                        yes = true;
                    }
                    else
                    {
                        yes = false;
                        break;
                    }                                                              
                }                
                if (yes)
                {                    
                    // The result always holds two entries in this order: LOT, then KEY_LOT.
                    receipt.Add(d.LOT);
                    receipt.Add(d.KEY_LOT);
                    return receipt;
                }
               
            }
            
            // Null, not an empty list, is returned when no row of the line matches, including when
            // the line has no lot_attribute rows.
            return null;
        }
        /// <summary>
        /// 获取批次属性收货的批次
        /// </summary>
        public string CheckKeyLotAttributeExist(IWmsWorkContext unity, receipt_detail_history detailhistorymodel, sku skumodel, List<lot_template_detail> lottemplatedetaillist)
        {
            var lotkeyattStore = unity.Resolve<CrudRepository<lot_key_attribute>>();
            var lottemplatedetailStore = unity.Resolve<CrudRepository<lot_template_detail>>();
            string keylot = null;
            // When the caller supplies no template details, only the SKU template's fields marked
            // as mandatory key ("Y") are loaded.
            if (lottemplatedetaillist == null || lottemplatedetaillist.Count == 0)
            {
                lottemplatedetaillist = lottemplatedetailStore.GetByQuery(d =>
                    d.LOT_TEMPLATE_ID == skumodel.LOT_TEMPLATE_ID && d.LOT_ATTR_MANDATORY_KEY.Equals("Y"), true, false);
            }
            SearchParameters searchparam = new SearchParameters();
            foreach (lot_template_detail d in lottemplatedetaillist)
            {                
                
                // LOT_ATTR_FIELD names a property of receipt_detail_history; fields with no such
                // property add no condition.
                PropertyInfo property = detailhistorymodel.GetType().GetProperty(d.LOT_ATTR_FIELD);
                if (property != null)
                {                   
                    // Each key attribute becomes an equality condition on its current history
                    // value, including null values.
                    searchparam.QueryModel.Items.Add(new ConditionItem { Field = d.LOT_ATTR_FIELD, Method = QueryMethod.Equal, Value = property.GetValue(detailhistorymodel) });               
                }                
            }            

            // Owner and SKU are always added, so with no usable key fields the search matches any
            // key lot row of that owner and SKU.
            searchparam.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = detailhistorymodel.OWNER_ID });
            searchparam.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = detailhistorymodel.SKU_ID });
            // Only the first row of the paged result is used; its KEY_LOT is returned, or null
            // when nothing matches.
            var lotkeyatts = lotkeyattStore.GetByPage(searchparam).FirstOrDefault();
            
            if (lotkeyatts != null)
            {
                return lotkeyatts.KEY_LOT;
            }
            return keylot;
        }
        /// <summary>
        /// Copies every non-null value of the DTO onto the same-named property of the history row,
        /// so null DTO values never overwrite existing data. Each DTO property name must exist on
        /// receipt_detail_history, or GetProperty returns null and the SetValue call throws.
        /// </summary>
        public void LotAttributeUpdate(LotAttributeDTO lotattDTO, receipt_detail_history detailhistorymodel)
        {
            //批次属性DTO转收货对象
            PropertyInfo[] lotattprops = typeof(LotAttributeDTO).GetProperties();
            foreach (PropertyInfo prop in lotattprops)
            {
                //在批次属性DTO所有属性中找到发生改变的值（不为null的属性）
                var val = prop.GetValue(lotattDTO);
                if (val != null)
                {
                    //将改变的值换到收货明细中
                    detailhistorymodel.GetType().GetProperty(prop.Name).SetValue(detailhistorymodel, val);
                }
            }
        }
     
        /// <summary>
        /// 库存同品类库/同批次 的封箱前验证
        /// </summary>
        public string LocValidate(receipt_detail_history rdhmodel, location locationmodel)
        {
            string msg = string.Empty;
            // No checks run when the line has no location or is on the "STAGE" location; an empty
            // message then means the location passes.
            if (rdhmodel.LOC != null && !rdhmodel.LOC.Equals("STAGE"))
            {
                //SKU是否绑定（强制混品类）
                if (locationmodel.IS_MIXSKU.Equals("N"))
                {
                    // With IS_MIXSKU "N", any stock with positive quantity of another SKU on the
                    // location rejects it; IS_MIXSKU must not be null here.
                    if (locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0 && d.SKU_ID != rdhmodel.SKU_ID).ToList().Count > 0)
                    {
                        //库位不允许混品类
                        return rdhmodel.LOC + "," + Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000018");
                    }
                }
                //批次是否绑定（强制混批次）
                if (locationmodel.IS_MIXLOT.Equals("N"))
                {
                    // With IS_MIXLOT "N", the same check is made on KEY_LOT instead of SKU, so
                    // stock of the same SKU under another key lot also rejects.
                    if (locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0 && d.KEY_LOT != rdhmodel.KEY_LOT).ToList().Count > 0)
                    {
                        //库位不允许混批次
                        return rdhmodel.LOC + "," + Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000019");
                    }
                }
                //限制库位承载库存数量
                if (!string.IsNullOrEmpty(locationmodel.LOC_VAILDATION) && locationmodel.LOC_VAILDATION.Contains("80"))
                {
                    var locinvlist = locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0).ToList();
                    if (locinvlist != null && locinvlist.Any() && locationmodel.MAX_LPN_QTY != null && locationmodel.MAX_LPN_QTY > 0)
                    {
                        // Capacity counts distinct LPNs with positive stock, not quantities: with
                        // MAX_LPN_QTY 3 and three distinct LPNs already present the location is
                        // rejected.
                        var lpncount = locinvlist.Select(d => d.LPN_ID).Distinct().Count();
                        if (lpncount >= locationmodel.MAX_LPN_QTY)
                        {
                            //提示该库位最大允许承载数量，库位号：{0}，最大允许承载库存数量：{2}，当前库位已经承载库存数量：{1}
                            return string.Format(Quantum.FrameWorkCore.WebUI.C.R("InboundReceivingFunction_Check14"), locationmodel.LOC, lpncount, locationmodel.MAX_LPN_QTY);
                        }
                    }
                }
            }
            return msg;
        }

        public void SetSuggestLocFilter(QueryModel putawaySuggestLocFilter)
        {
            // Stores the filter on the instance; both CalcPutawaySuggestLoc overloads overwrite
            // this field with their own filter argument, null when none is given.
            this.putawaySuggestLocFilter = putawaySuggestLocFilter;
        }
        
        public string CalcPutawaySuggestLoc(putaway_detail detail, QueryModel filter = null)
        {
            this.putawaySuggestLocFilter = filter;
            // Builds a putaway run for one detail that creates no task (IsGenerateTask false),
            // allows partial putaway and asks for a single location.
            var info = new PutawayTaskInfo
            {
                UnityContainer = _unity,
                WH = CommonMethod.GetWh(_unity),
                PutawayDetailList = new List<putaway_detail> { detail },
                PutawayTaskList = new List<putaway_task_detail>(),
                GenerateType = "putaway_task_detail",
                IsGenerateTask = false,
                Receipt_Id = detail.RECEIPT_ID,
                AllowPartPutaway = true,
                IsOnlyOneLoc = true,
                IsSkuCombine = true,
                IsAssigned = false
            };

            // PUTAWAY_QTY is saved and restored around the run so the caller's detail keeps its
            // original putaway quantity.
            decimal? tempPutawayQty = detail.PUTAWAY_QTY;

            var results = GeneratePutawayTask(info, false);

            //推荐完库位后重置PUTAWAY_QTY
            detail.PUTAWAY_QTY = tempPutawayQty;

            // The first result flagged IS_OK "N" is raised with its own message and code.
            var error = results.FirstOrDefault(n => n.IS_OK == "N");
            if (error != null)
            {
                throw new BusinessException(error.ERROR_MSG, error.ERROR_MSG_CODE);
            }
            // An empty task list with no error still counts as failure, raised with code
            // "PT000001".
            if (info.PutawayTaskList.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000264"), "PT000001");
            }

            // The suggested location is preferred; the task's LOC is used only when SUGGEST_LOC is
            // empty.
            if (string.IsNullOrEmpty(info.PutawayTaskList[0].SUGGEST_LOC))
            {
                return info.PutawayTaskList[0].LOC;
            }
            else
            {
                return info.PutawayTaskList[0].SUGGEST_LOC;
            }

        }

        public List<string> CalcPutawaySuggestLoc(putaway_detail detail, int locCount, string ruleId = null, QueryModel filter = null)
        {
            // A count below 1 returns an empty list at once, without running the putaway
            // calculation or touching the filter field.
            if (locCount < 1)
            {
                return new List<string>();
            }
            this.putawaySuggestLocFilter = filter;
            // Unlike the single-location overload, this run sets LocCount instead of IsOnlyOneLoc
            // and can pin an assignment rule through AssignRuleId.
            var info = new PutawayTaskInfo
            {
                UnityContainer = _unity,
                WH = CommonMethod.GetWh(_unity),
                PutawayDetailList = new List<putaway_detail> { detail },
                PutawayTaskList = new List<putaway_task_detail>(),
                GenerateType = "putaway_task_detail",
                IsGenerateTask = false,
                Receipt_Id = detail.RECEIPT_ID,
                AllowPartPutaway = true,
                LocCount = locCount,
                IsSkuCombine = true,
                IsAssigned = false,
                AssignRuleId = ruleId
            };

            decimal? tempPutawayQty = detail.PUTAWAY_QTY;

            var results = GeneratePutawayTask(info, false);

            //推荐完库位后重置PUTAWAY_QTY
            detail.PUTAWAY_QTY = tempPutawayQty;

            var error = results.FirstOrDefault(n => n.IS_OK == "N");
            if (error != null)
            {
                throw new BusinessException(error.ERROR_MSG, error.ERROR_MSG_CODE);
            }
            if (info.PutawayTaskList.Count == 0)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000264"), "PT000001");
            }

            // Each task maps to its suggested location or, failing that, its LOC; duplicates are
            // dropped in first-seen order, so tasks at A, B, A give [A, B].
            return info.PutawayTaskList.Select(n => string.IsNullOrEmpty(n.SUGGEST_LOC) ? n.LOC : n.SUGGEST_LOC).Distinct().ToList();

        }

        private string GenerateRuleSetValue(List<validation_in_rule_o_filter> orderSettingfilter, List<RuleSetValue> RuleSetValues)
        {

            // Appends the converted and adjusted filter values to the caller's list, so the caller
            // can reuse them later to fill the error template.
            RuleSetValues.AddRange(orderSettingfilter.ToRuleSetValue().SelectMany(n =>
            {
                return n.AdjustSpecailOp();
            }));

            // The returned string is a condition built from those values and is evaluated later by
            // a string-based Where.
            string str_orderdetailV = QtRuleSet.BuildSqlWhereByRule(RuleSetValues).ToString();

            return str_orderdetailV;
        }

        public validation_in_rule_detail ValidationInOrderAndSkuFilter(IWmsWorkContext unity, List<validation_in_rule_detail> validationInList, ReceiptEditDTO receiptDto, SkuEditDTO skuModel, List<receipt_detail> receiptDetails, List<validation_in_rule_o_filter> valudationRuleOfilter = null, List<validation_in_rule_sku_filter> valudationRuleSkufilter = null, List<receipt_detail_udf> receiptDetailUdfs = null, List<receipt_detail_lot> receiptDetailLots = null)
        {
            #region 拼接规则字符串

            #region 优化代码效能2024/9/18

            // Filters are loaded only for the lists the caller did not pass. The query matches
            // rule ids and line ids separately, and the loop below narrows rows to the exact rule
            // and line pair.
            if (valudationRuleOfilter == null || valudationRuleSkufilter == null)
            {
                CrudRepository<validation_in_rule_o_filter> validationInRuleOFilterService = unity.Resolve<CrudRepository<validation_in_rule_o_filter>>();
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

            // Each receipt line is mapped to an edit DTO and then overlaid with its UDF and lot
            // rows, so detail filters can test fields from all three tables.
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
            // Rules are tried in list order; the first rule whose receipt, detail and SKU filters
            // all match decides the outcome.
            foreach (var validationInModel in validationInList)
            {
                //作为约束条件检验
                bool isValidation = validationInModel.CONSTRAINTS_EXCUTE_MODEL == ConstraintsExcuteModel.DoValidation.OrdinalCode();

                List<RuleSetValue> orderRuleSetValues = new List<RuleSetValue>();

                List<RuleSetValue> orderDetailRuleSetValues = new List<RuleSetValue>();

                List<RuleSetValue> skuRuleSetValues = new List<RuleSetValue>();


                //筛选出主规则与子规则 orderSettingfilter 与 orderDetailsettingfilter
                List<validation_in_rule_o_filter> orderSettingfilter = valudationRuleOfilter
                        .Where(q => q.VALIDATION_IN_RULE_ID == validationInModel.VALIDATION_IN_RULE_ID && q.LINE_ID == validationInModel.LINE_ID).OrderBy(o => o.SEQ_NO).ToList();

                // A rule with no order filters is not excluded at this stage; only its SKU
                // filters, if any, can still exclude it.
                if (orderSettingfilter == null || orderSettingfilter.Count == 0)
                {
                    orderSettingfilter = new List<validation_in_rule_o_filter>();
                }

                if (orderSettingfilter.Count > 0)
                {
                    List<validation_in_rule_o_filter> order = orderSettingfilter.Where(x => x.FILTER_TABLE == "RECEIPT").ToList();
                    if (order.Count > 0)
                    {
                        // The receipt is wrapped in a one-item list so the condition string can be
                        // evaluated with Where; an empty result skips to the next rule.
                        string str_order = GenerateRuleSetValue(order, orderRuleSetValues);//调用私有方法拼接规则，并且过滤掉不想要的规则 [exec]
                        var retList = new List<ReceiptEditDTO>() { receiptDto }.Where(str_order);  //执行规则字符串,验证是否匹配 [exec]
                                                                                                   //不符合规则，取下一个
                        if (!retList.Any())
                        {
                            continue;
                        }
                    }

                    List<validation_in_rule_o_filter> orderDetail = orderSettingfilter.Where(x => x.FILTER_TABLE == "RECEIPT_DETAIL").ToList();
                    // Detail filters need at least one line to match; they are not evaluated when
                    // no receipt lines were given.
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
                    // SKU filters are mapped straight into rule values, without the
                    // AdjustSpecailOp step used for order filters.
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
                    var retList = new List<SkuEditDTO>() { skuModel }.Where(str_sku);
                    if (!retList.Any())
                    {
                        continue;
                    }
                }

                // In validation mode a fully matching rule is a violation: a validation rule with
                // no filters at all, or with no template, raises a configuration error first.
                if (isValidation)
                {
                    //检查配置是否为空
                    CheckValidationIsDisableFilterExist(orderSettingfilter, skusettingfilter);
                    //检查模版是否为空
                    CheckValidationTemplateExist(validationInModel.TEMPLATE_MSG);

                    string errorMsg = string.Empty;
                    //拼接与替换模版
                    if (!StringHelper.IsEmpty(orderRuleSetValues))
                    {
                        // The message is built per source table, joining the RECEIPT,
                        // RECEIPT_DETAIL and SKU template parts for whichever values exist.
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

                    // The assembled message is always thrown here, so in validation mode the
                    // method never returns the matched rule.
                    throw new BusinessException(errorMsg);// 主动通知错误
                }
                else
                {
                    //返回匹配到的规则
                    return validationInModel;
                }

            }
            // Null means no rule matched, so the receipt is neither rejected nor given a rule.
            return null;
        }

        /// <summary>
        /// Raises a configuration error naming CONSTRAINTS_EXCUTE_MODEL when both filter lists are
        /// empty.
        /// </summary>
        private void CheckValidationIsDisableFilterExist(List<validation_in_rule_o_filter> settingfilter, List<validation_in_rule_sku_filter> skusettingfilter)
        {
            if (StringHelper.IsEmpty(settingfilter) && StringHelper.IsEmpty(skusettingfilter))
            {
                throw new BusinessException(C.R(string.Format(C.R("InboundReceivingFunction_Check12"), "CONSTRAINTS_EXCUTE_MODEL")));
            }
        }

        /// <summary>
        /// Raises a configuration error naming TEMPLATE_MSG when the template text is null or
        /// empty.
        /// </summary>
        private void CheckValidationTemplateExist(string templateMsg)
        {
            if (string.IsNullOrEmpty(templateMsg))
            {
                throw new BusinessException(C.R(string.Format(C.R("InboundReceivingFunction_Check13"), "TEMPLATE_MSG")));
            }
        }
    }
}
