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

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction: BaseService
    {
        /// <summary>
        /// 统一更新收货明细行数及状态
        /// </summary>
        public void UpdateReceiptDetailQtyStatus(IWmsWorkContext unity, receipt_detail detailmodel, receipt_detail_history rdhmodel, string operationType, sku skumodel, validation_in_rule vinrulemodel, decimal excessQty = 0, WHConfigQueryDTO wh = null, ReceivingParameter ReceivingPara = null)
        {
            InboundCommonMethod CommonFuns = unity.Resolve<InboundCommonMethod>();
            var msg = string.Empty;
            decimal receivedQty = 0;
            int receiptStatus = 0;
            var user = UserContext.GetLoginUser();
            IOutboundSql cmdtext = null;
            // Without an explicit warehouse, the SQL dialect comes from the session warehouse's
            // database type.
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
            if (operationType == "In")
            {
                msg = ReceivingValidate(unity, detailmodel, skumodel, vinrulemodel);
                receivedQty = rdhmodel.RECEIVED_QTY ?? 0;
                //如果验证通过才会更新状态
                receiptStatus = CommonFuns.GetReceiptDetailStatus(detailmodel.RECEIPT_ID, detailmodel.LINE_ID, unity, detailmodel, null, receivedQty);
                // The status is computed even when validation failed, but the database is written
                // only when msg is empty. The computed status is still assigned to the model
                // below.
                if (string.IsNullOrEmpty(msg) && operationType == "In")
                {
                    // Keep an existing receipt date and stamp the current time only when none was
                    // given.
                    rdhmodel.RECEIPT_DATE = rdhmodel.RECEIPT_DATE == null ? System.DateTime.Now : rdhmodel.RECEIPT_DATE;//收货日期
                    CacheSysSetting cacheSysSetting = unity.Resolve<CacheSysSetting>();
                    // The setting is registered for the line's owner before it is read, so the
                    // value used is the one for that owner.
                    cacheSysSetting.Register(detailmodel.OWNER_ID, "SYS-10030");
                    var sysSetting = cacheSysSetting.GetSetting("SYS-10030");
                    //收货超量时，强制单据，进行提示
                    //根据校验信息决定超量收货时是否拒绝
                    bool forceRecevingReceiptReject = ValidationInRuleDetail == null || ValidationInRuleDetail.IS_OVERAGE_VALIDATION_REJECTED == "Y";
                    // The update must touch exactly one row. Any other count is treated as a
                    // failed concurrent update and aborts with an exception.
                    if (cmdtext.ReceivingUpdateReceiptDetail(receiptStatus, receivedQty, rdhmodel.RECEIPT_DATE.Value, rdhmodel.FIRST_RECEIPT_DATE.Value, detailmodel.RECEIPT_ID, detailmodel.LINE_ID, user.UserID, forceRecevingReceiptReject, excessQty, sysSetting?.VALUE == "Y", ReceivingPara != null && ReceivingPara.IsVirtualAddition) != 1)
                    {
                        throw new BusinessException(C.R("Processor_DetailProcessor_000022"));
                    }
                }
            }
            if (operationType == "Cancel")
            {
                // Clamp the amount being cancelled to what the line has recorded. For example, a
                // history of 10 against a line at 6 cancels only 6.
                if (receivedQty > detailmodel.RECEIVED_QTY)
                {
                    receivedQty = detailmodel.RECEIVED_QTY ?? 0;
                }
                // The quantity is negated so the status is computed as a reduction of the received
                // amount.
                receiptStatus = CommonFuns.GetReceiptDetailStatus(detailmodel.RECEIPT_ID, detailmodel.LINE_ID, unity, detailmodel, null, receivedQty * -1);
                detailmodel.ROW_VERSION = null;
                if (cmdtext.CancelReceivingUpdateReceiptDetail(receiptStatus, receivedQty, null, detailmodel.RECEIPT_ID, detailmodel.LINE_ID, user.UserID, 0) != 1)
                {
                    throw new BusinessException(C.R("Processor_000094"));
                }
            }
            detailmodel.RECEIPT_STATUS_SC = receiptStatus;
            CommonMethod.SendInvChangeMessage(new List<string> { detailmodel.SKU_ID }, "Receiving" + operationType, new List<object> { detailmodel });
        }

        /// <summary>
        /// 收货验证（满足条件之后才会更新收货状态）
        /// </summary>
        public string ReceivingValidate(IWmsWorkContext unity, receipt_detail detailmodel, sku skumodel, validation_in_rule vinrulemodel)
        {
            var validationinruleStore = unity.Resolve<CrudRepository<validation_in_rule>>();
            var ownerCache = unity.Resolve<CacheOwnerInfo>();
            if (skumodel.sku_rule != null)
            {
                var validationinruleId = string.Empty;
                if (!string.IsNullOrEmpty(skumodel.sku_rule.VALIDATION_IN_RULE_ID))
                {
                    validationinruleId = skumodel.sku_rule.VALIDATION_IN_RULE_ID;
                }
                if (string.IsNullOrEmpty(validationinruleId))
                {
                    var ownerModel = ownerCache.GetOwner(skumodel.OWNER_ID);
                    if (ownerModel != null)
                    {
                        validationinruleId = ownerModel.VALIDATION_IN_RULE_ID;
                    }
                }
                // Rule checks run only when no rule was passed in. A caller-supplied vinrulemodel
                // skips both checks and the method returns "".
                if (vinrulemodel == null && !string.IsNullOrEmpty(validationinruleId))
                {
                    vinrulemodel = validationinruleStore.GetByID(validationinruleId);//入库校验规则
                    if (vinrulemodel != null && "Y".Equals(vinrulemodel.IS_ACTIVE) && !string.IsNullOrEmpty(vinrulemodel.IS_ENABLE_ASN) && vinrulemodel.IS_ENABLE_ASN.Equals("Y"))
                    {
                        //超收验证
                        if (!string.IsNullOrEmpty(vinrulemodel.IS_OVERAGE_VALIDATION_ASN) && vinrulemodel.IS_OVERAGE_VALIDATION_ASN.Equals("Y"))
                        {
                            decimal? expectedQty = detailmodel.EXPECTED_QTY;
                            // PERCENT_OVERAGE_ASN is a fraction of EXPECTED_QTY. For example,
                            // expected 100 at 0.1 gives an allowance of 10 and a ceiling of 110.
                            // If EXPECTED_QTY or RECEIVED_QTY is null, the comparison below is
                            // false and no message is returned.
                            decimal? excessQty = (vinrulemodel.PERCENT_OVERAGE_ASN ?? 0) * detailmodel.EXPECTED_QTY;
                            decimal? ExpectedAddExcess = expectedQty + excessQty;
                            decimal? receivedQty = detailmodel.RECEIVED_QTY;
                            if (ExpectedAddExcess > receivedQty)
                            {
                                // The message ends with the ceiling minus RECEIVED_QTY. For
                                // example, a ceiling of 110 with 95 received reports 15.
                                return C.R("RECEIPT_ID") + detailmodel.RECEIPT_ID + "," + C.R("SKU_ID") + detailmodel.SKU_ID + "," + C.R("Inbound_000033") + "：" + (detailmodel.EXPECTED_QTY + ((vinrulemodel.PERCENT_OVERAGE_ASN ?? 0) * detailmodel.EXPECTED_QTY) - detailmodel.RECEIVED_QTY);
                            }
                        }
                        //非LPN收货验证
                        if (detailmodel.receipt_detail_history == null && !string.IsNullOrEmpty(vinrulemodel.NONE_LPN_SC) && vinrulemodel.NONE_LPN_SC.Equals("Forbid"))
                        {
                            return C.R("RECEIPT_ID") + detailmodel.RECEIPT_ID + "," + C.R("LINE_ID") + detailmodel.LINE_ID + "," + C.R("Inbound_000040");
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// 检测批次属性是否有重复
        /// 满足条件则返回批次及关键批次，不满足则返回null 
        /// </summary>
        public List<string> CheckLotAttributeExist(IWmsWorkContext unity, receipt_detail_history detailhistorymodel)
        {          
            var lotatbStore = unity.Resolve<CrudRepository<lot_attribute>>();
            var receipt = new List<string>() { };
            foreach (lot_attribute d in lotatbStore.GetByQuery(d => d.RECEIPT_ID == detailhistorymodel.RECEIPT_ID
                                                                    && d.RECEIPT_LINE_ID == detailhistorymodel.RECEIPT_LINE_ID,true,false))
            {                
                
                PropertyInfo[] properties = d.GetType().GetProperties();
                bool yes = false;                
                foreach (PropertyInfo property in properties)
                {
                    //排除掉不需要对比的字段和类型
                    if ("WH_ID,CREATED_BY,CREATED_DATE,UPDATED_BY,UPDATED_DATE,LOT,KEY_LOT,RECEIPT_DATE".Contains(property.Name))
                    {
                        continue;
                    }
                    var historyproperty = detailhistorymodel.GetType().GetProperty(property.Name);
                    // Fields with no same-named property on the history record are ignored, not
                    // counted as mismatches.
                    if (historyproperty == null)
                    {
                        continue;
                    }

                    // A null on either side becomes "", so null and empty values count as equal.
                    // Values are compared by their ToString text.
                    var dop = (property.GetValue(d) == null ? "" : property.GetValue(d)).ToString();
                    var hisvalue = (historyproperty.GetValue(detailhistorymodel) == null ? "" : historyproperty.GetValue(detailhistorymodel)).ToString();

                    if (dop.Equals(hisvalue))//判断两个值是否一样
                    {                                                                      
                        yes = true;
                    }
                    else
                    {
                        yes = false;
                        break;
                    }                                                              
                }                
                // A record matches only if at least one field was compared and all compared fields
                // were equal. The first match wins.
                if (yes)
                {                    
                    receipt.Add(d.LOT);
                    receipt.Add(d.KEY_LOT);
                    return receipt;
                }
               
            }
            
            // Returns null, not an empty list, when no record on this receipt line matches.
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
            if (lottemplatedetaillist == null || lottemplatedetaillist.Count == 0)
            {
                // When no template details are passed in, the SKU template's mandatory key fields
                // are used.
                lottemplatedetaillist = lottemplatedetailStore.GetByQuery(d =>
                    d.LOT_TEMPLATE_ID == skumodel.LOT_TEMPLATE_ID && d.LOT_ATTR_MANDATORY_KEY.Equals("Y"), true, false);
            }
            SearchParameters searchparam = new SearchParameters();
            foreach (lot_template_detail d in lottemplatedetaillist)
            {                
                
                PropertyInfo property = detailhistorymodel.GetType().GetProperty(d.LOT_ATTR_FIELD);
                // Key fields that the history type lacks are left out of the filter. Fewer fields
                // make the match looser.
                if (property != null)
                {                   
                    searchparam.QueryModel.Items.Add(new ConditionItem { Field = d.LOT_ATTR_FIELD, Method = QueryMethod.Equal, Value = property.GetValue(detailhistorymodel) });               
                }                
            }            

            searchparam.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = detailhistorymodel.OWNER_ID });
            searchparam.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = detailhistorymodel.SKU_ID });
            // Only the first result is used. Null is returned when owner, SKU and key values find
            // nothing.
            var lotkeyatts = lotkeyattStore.GetByPage(searchparam).FirstOrDefault();
            
            if (lotkeyatts != null)
            {
                return lotkeyatts.KEY_LOT;
            }
            return keylot;
        }
        public void LotAttributeUpdate(LotAttributeDTO lotattDTO, receipt_detail_history detailhistorymodel)
        {
            //批次属性DTO转收货对象
            PropertyInfo[] lotattprops = typeof(LotAttributeDTO).GetProperties();
            foreach (PropertyInfo prop in lotattprops)
            {
                //在批次属性DTO所有属性中找到发生改变的值（不为null的属性）
                var val = prop.GetValue(lotattDTO);
                // A null DTO value means "unchanged", so this copy cannot clear a field. Every DTO
                // property name must also exist on receipt_detail_history, or SetValue fails on a
                // null property.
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
            // Locations with no LOC or the STAGE location skip all capacity and mixing checks.
            if (rdhmodel.LOC != null && !rdhmodel.LOC.Equals("STAGE"))
            {
                //SKU是否绑定（强制混品类）
                if (locationmodel.IS_MIXSKU.Equals("N"))
                {
                    // Only stock with a positive quantity blocks mixing. Emptied slots are
                    // ignored.
                    if (locationmodel.inv_lot_loc_lpn_case.Where(d => d.INV_QTY > 0 && d.SKU_ID != rdhmodel.SKU_ID).ToList().Count > 0)
                    {
                        //库位不允许混品类
                        return rdhmodel.LOC + "," + Quantum.FrameWorkCore.WebUI.C.R("Processor_DetailProcessor_000018");
                    }
                }
                //批次是否绑定（强制混批次）
                if (locationmodel.IS_MIXLOT.Equals("N"))
                {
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
                    // A null or zero MAX_LPN_QTY means no pallet limit. The check runs only when
                    // LOC_VAILDATION contains "80".
                    if (locinvlist != null && locinvlist.Any() && locationmodel.MAX_LPN_QTY != null && locationmodel.MAX_LPN_QTY > 0)
                    {
                        var lpncount = locinvlist.Select(d => d.LPN_ID).Distinct().Count();
                        // The limit is reached at equality. For example, a maximum of 3 with 3
                        // distinct LPNs already rejects another.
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
            this.putawaySuggestLocFilter = putawaySuggestLocFilter;
        }
        
        public string CalcPutawaySuggestLoc(putaway_detail detail, QueryModel filter = null)
        {
            // This replaces any filter set through SetSuggestLocFilter. Passing null clears it.
            this.putawaySuggestLocFilter = filter;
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

            // GeneratePutawayTask changes PUTAWAY_QTY while planning, so the value is saved here
            // and restored afterwards. This call is a preview and creates no task.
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

            // Prefer SUGGEST_LOC and fall back to LOC when no suggestion was set.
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
            // A count below 1 returns an empty list without running the planner.
            if (locCount < 1)
            {
                return new List<string>();
            }
            this.putawaySuggestLocFilter = filter;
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

            // Locations are de-duplicated, so the list may hold fewer than locCount entries.
            return info.PutawayTaskList.Select(n => string.IsNullOrEmpty(n.SUGGEST_LOC) ? n.LOC : n.SUGGEST_LOC).Distinct().ToList();

        }
    }
}
