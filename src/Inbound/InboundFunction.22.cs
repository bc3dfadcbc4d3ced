/*
 * Filters inbound history records against the inbound validation rules and turns a confirmed QC
 * line into put-away work. Both filter methods resolve the rule-detail, rule-filter and
 * lot-attribute repositories from the passed work context. They look up each record's rule line by
 * its VIRD_GUID and load that line's filters by rule id and line id. They return a new list of the
 * records that have no rule id, no filters, or at least one filter that is not met. The QC variant
 * tests a fixed set of its own fields and then, for an STK filter, the lot's attributes; the
 * receiving variant reads whichever field each filter names. GeneratePutawayDetailAfterQc sets a
 * put-away processor's process data from the receipt before asking it to create put-away lines.
 */
using AutoMapper;
using Autofac;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.DataApiParameter;
using Quantum.FrameWorkCore.EFCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Service.DataAccess;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service.Inbound//Inbound
{
   public partial class InboundFunction:BaseService  
    {
        #region Processing completion event
        //
        //参数传递:
        //List<qc_detail_history> models 需要验证的收货明细历史记录
        //返回值:凡符合过滤规则的qc_detail_history会被返回
        //
        public List<qc_detail_history> ValidationInqcrdhFilter(IWmsWorkContext unity, List<qc_detail_history> qdhmodelList) 
        {
            // Input records are added here in their input order; records that pass every filter
            // are left out.
            List<qc_detail_history> qdhmodelNewList = new List<qc_detail_history>();
            //获取入库检验规则表明细和入库检验规则过虑器明细仓储
            var vardetailrepo = unity.Resolve<CrudRepository<validation_in_rule_detail>>();           
            var varfilterrepo = unity.Resolve<CrudRepository<validation_in_rule_rdh_filter>>();
            var lotrepo = unity.Resolve<CrudRepository<lot_attribute>>();
            // Null or empty input returns the empty list without running any query.
            if (qdhmodelList != null&&qdhmodelList.Count>0)//如果接收来的收货历史表记录里面有内容
            {
                for (var i=0; i<qdhmodelList.Count; i++)//遍历 
                {
                    // A record with no rule id skips every check and is kept by the else branch at
                    // the end of the loop.
                    var virdGuid = qdhmodelList[i].VIRD_GUID;//获取当前遍历项的验证规则id
                    if (!string.IsNullOrEmpty(virdGuid)) //如果验证规则id不为空
                    {
                        var vadetail = vardetailrepo.GetByQuery(s => s.GUID == virdGuid).FirstOrDefault();//用验证规则id查询验证规则明细 表 ,获取验证规则表明细									
                        // Filters belong to a rule line through the pair of rule id and line id,
                        // so every filter in this list has the same LINE_ID.
                        var varmfilterLst = varfilterrepo.GetByQuery(q => q.VALIDATION_IN_RULE_ID == vadetail.VALIDATION_IN_RULE_ID && q.LINE_ID == vadetail.LINE_ID).OrderBy(q => q.LINE_ID).ToList();//用验证规则明细id查询验证规则过虑明细,获取验证规则过虑器明细表									
                        // Despite its name, IsMatch becomes true when a filter is not met. The
                        // field pass and the STK pass below share it, and once it is true it stops
                        // further checks and keeps the record.
                        bool IsMatch = false;//初始化是否匹配 为假
                        // A rule line with no filters keeps the record.
                        if (StringHelper.IsEmpty(varmfilterLst))
                        {
                            qdhmodelNewList.Add(qdhmodelList[i]);
                            continue;
                        }
                        if (!StringHelper.IsEmpty(varmfilterLst))//如果验证规则过虑器明细表不为空
                        {                          
                            foreach (var itempro in typeof(qc_detail_history).GetProperties())//获取收货明细历史表中的所有属性值 
                            {
                                var itemName = itempro.Name;
                                object currValue = null;//声明当前值为空
                                bool isFilter = false;//声明否是为解析物料标准 为假
                                // Contains is a substring test, so any property name that includes
                                // one of these fragments is checked, not only an exact name.
                                if (itemName.Contains("SKU_ID") || itemName.Contains("PACK_ID") || itemName.Contains("UOM_ID")
                                    || itemName.Contains("TO_LOC") || itemName.Contains("TO_LPN_ID") || itemName.Contains("TO_CASE_ID"))
                                {
                                    isFilter = true;//声明是物料
                                }
                                if (isFilter)
                                {
                                    // Reads the current property's value from the record; a null
                                    // value skips the property.
                                    currValue = typeof(qc_detail_history).GetProperties().FirstOrDefault(s => s.Name == itemName).GetValue(qdhmodelList[i], null);//如果是物料，获取收货明细历史表中的所有属性值中的当前属性的属性值
                                    if (currValue!=null){
                                    if (currValue.GetType() == typeof(decimal) || currValue.GetType() == typeof(decimal?)) { if (decimal.Parse(currValue.ToString()) == 0 && itempro.Name.Contains("LINE_ID")) { continue; } }
                                    // A value of "N/A" counts as no value and is never tested
                                    // against the filters.
                                    if (currValue.ToString().Equals("N/A")) { continue; }
                                    if (currValue != null && !string.IsNullOrEmpty(currValue.ToString()))  //收货明细中的物料值不为空     
                                    {                                   
                                        var varfilterValueList = varmfilterLst.Where(q => q.LINE_ID == Convert.ToDecimal(itempro.GetValue(vadetail, null))).ToList();//获取一个验证规则过虑器明细表中线ID==规则明细表的线ID 的列表
                                        // Every filter in the list is tested against this one
                                        // field's value; FILTER_FIELD is not consulted in this
                                        // pass.
                                        foreach (var varfder in varfilterValueList)//遍历该列表
                                        {
                                            switch (varfder.OPERATOR)//根据规则明细表中的操作符做不同的操作
                                            {
                                                // Each case flags the opposite of its operator. With
                                                // FILTER_VALUE "A01" and value "A02", "==" sets
                                                // IsMatch and "<>" does not. An unknown operator
                                                // flags nothing.
                                                case "==": if (varfder.FILTER_VALUE == currValue.ToString()) { } else { IsMatch = true; }; break;
                                                case "<>": if (varfder.FILTER_VALUE != currValue.ToString()) { } else { IsMatch = true; }; break;
                                                case "⊂": if (currValue.ToString().Contains(varfder.FILTER_VALUE)) { } else { IsMatch = true; }; break;
                                                // IN splits on commas and drops empty entries, so
                                                // "A,,B" allows A and B, and the value "C" sets
                                                // IsMatch.
                                                case "IN": if (varfder.FILTER_VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Contains(currValue.ToString())) { } else { IsMatch = true; }; break;
                                            }

                                            if (IsMatch) { break; }//如果符合 则退出循环
                                        }
                                    }
                                    // Leaves the property loop once a filter fails, so the
                                    // remaining fields are not read.
                                    if (IsMatch) { break; }//如果符合 则退出循环
                                    }
                                }                                
                            }
                            
                        }
                        // The lot attributes are checked only when every field test passed.
                        if (!IsMatch)//解析STK
                        {
                            // This pass runs when any filter has FILTER_FIELD "STK", and the lot
                            // is found by the record's TO_LOT.
                            if (varmfilterLst.Where(q => q.FILTER_FIELD == "STK").Count() > 0)//获取validation_in_rule_rdh_filter 过滤条件STK的数量
                            {
                                var varlot= lotrepo.GetByQuery(s => s.LOT == qdhmodelList[i].TO_LOT).FirstOrDefault();
                                foreach (var itempro in typeof(lot_attribute).GetProperties())//获取库存信息lot_attribute中的所有属性值 
                                {
                                    // Only the LOT_ATTR* properties and SKU_PROPERTY are tested,
                                    // with the same null, zero and "N/A" skips and the same
                                    // operator rules as the field pass.
                                    if (itempro.Name.StartsWith("LOT_ATTR") || itempro.Name == "SKU_PROPERTY")
                                    {
                                        var currValue = itempro.GetValue(varlot, null);//获取批次属性中当前属性的属性值
                                        if (currValue != null)
                                        {
                                            if (currValue.GetType() == typeof(decimal) || currValue.GetType() == typeof(decimal?)) { if (decimal.Parse(currValue.ToString()) == 0 && itempro.Name.Contains("LINE_ID")) { continue; } }
                                            if (currValue.ToString().Equals("N/A")) { continue; }
                                            if (currValue != null && !string.IsNullOrEmpty(currValue.ToString()))  //收货明细中的物料值不为空     
                                            {
                                                var varfilterValueList = varmfilterLst.Where(q => q.LINE_ID == Convert.ToDecimal(itempro.GetValue(vadetail, null))).ToList();//获取一个验证规则过虑器明细表中线ID==规则明细表的线ID 的列表
                                                foreach (var varfder in varfilterValueList)//遍历该列表
                                                {
                                                    switch (varfder.OPERATOR)//根据规则明细表中的操作符做不同的操作
                                                    {
                                                        case "==": if (varfder.FILTER_VALUE == currValue.ToString()) { } else { IsMatch = true; }; break;
                                                        case "<>": if (varfder.FILTER_VALUE != currValue.ToString()) { } else { IsMatch = true; }; break;
                                                        case "⊂": if (currValue.ToString().Contains(varfder.FILTER_VALUE)) { } else { IsMatch = true; }; break;
                                                        case "IN": if (varfder.FILTER_VALUE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Contains(currValue.ToString())) { } else { IsMatch = true; }; break;
                                                    }

                                                    if (IsMatch) { break; }//如果符合 则退出循环
                                                }
                                            }
                                            if (IsMatch) { break; }//如果符合 则退出循环
                                        }
                                    }
                                   
                                }
                            }
                        }
                        // A record whose filters all held is dropped; one with a failed filter is
                        // kept.
                        if (IsMatch)
                        {
                            qdhmodelNewList.Add(qdhmodelList[i]);
                        }
                    }
                    else
                    {
                        qdhmodelNewList.Add(qdhmodelList[i]);
                    }
                }
            }
            return qdhmodelNewList;
        }

        /// <summary>
        /// The twin of ValidationInqcrdhFilter for receiving records: a record is kept when it has
        /// no rule line, its rule line has no filters, or one of the filters is not met. A filter
        /// names a field of the record, or with FILTER_TABLE "STK" a field of its lot's attributes.
        /// </summary>
        public List<receipt_detail_history> ValidationInRdhFilter(IWmsWorkContext unity, List<receipt_detail_history> rdhList)
        {
            var result = new List<receipt_detail_history>();
            // Null input returns an empty list before any repository is resolved.
            if (rdhList == null) return result;
            var ruleDetailRepo = unity.Resolve<CrudRepository<validation_in_rule_detail>>();
            var filterRepo = unity.Resolve<CrudRepository<validation_in_rule_rdh_filter>>();
            var lotRepo = unity.Resolve<CrudRepository<lot_attribute>>();
            foreach (var rdh in rdhList)
            {
                // If the rule id is missing or no detail row matches it, ruleDetail is null. That
                // gives an empty filter list, and the record is kept.
                var ruleDetail = string.IsNullOrEmpty(rdh.VIRD_GUID) ? null : ruleDetailRepo.GetByQuery(s => s.GUID == rdh.VIRD_GUID).FirstOrDefault();
                // SEQ_NO sets the order in which Any tests the filters below.
                var filters = ruleDetail == null ? new List<validation_in_rule_rdh_filter>()
                    : filterRepo.GetByQuery(q => q.VALIDATION_IN_RULE_ID == ruleDetail.VALIDATION_IN_RULE_ID && q.LINE_ID == ruleDetail.LINE_ID).OrderBy(q => q.SEQ_NO).ToList();
                if (!filters.Any()) { result.Add(rdh); continue; }
                // The lot is queried at most once per record, and only when some filter reads the
                // STK table. If no lot matches the record's LOT, the STK filters read no value and
                // count as met.
                var lot = filters.Any(f => f.FILTER_TABLE == "STK") ? lotRepo.GetByQuery(s => s.LOT == rdh.LOT).FirstOrDefault() : null;
                // Any stops at the first filter that is not met, so later filters are not
                // evaluated once the record is known to be kept.
                var notMet = filters.Any(f =>
                {
                    object source = f.FILTER_TABLE == "STK" ? lot : rdh;
                    // Reflection on the runtime type finds the property named in FILTER_FIELD. A
                    // null source, an unknown field name or a null property value all give a null
                    // string.
                    var value = source?.GetType().GetProperty(f.FILTER_FIELD ?? string.Empty)?.GetValue(source)?.ToString();
                    // As in ValidationInqcrdhFilter, an empty or "N/A" value never fails a filter.
                    if (string.IsNullOrEmpty(value) || value == "N/A") return false;
                    switch (f.OPERATOR)
                    {
                        // Returns true for a failed filter. With "IN" and FILTER_VALUE "A,B", the
                        // value "B" is met and returns false, while "C" returns true and keeps the
                        // record.
                        case "==": return f.FILTER_VALUE != value;
                        case "<>": return f.FILTER_VALUE == value;
                        case "⊂": return !value.Contains(f.FILTER_VALUE);
                        case "IN": return !f.FILTER_VALUE.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(value);
                        // An unrecognised operator counts as met.
                        default: return false;
                    }
                });
                // Records whose filters were all met are left out of the result.
                if (notMet) result.Add(rdh);
            }
            return result;
        }

        /// <summary>
        /// 质检确认后生成上架明细: the confirmed QC line gets its put-away line through the
        /// put-away processor (nothing when the receipt's flow has no put-away step).
        /// </summary>
        public void GeneratePutawayDetailAfterQc(qc_detail_history qcDetailHistory, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null, IWmsWorkContext unity = null)
        {
            // With no context passed, one comes from UnityTool, which takes the warehouse config
            // by ref and so may replace wh within this method.
            unity ??= SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var processor = unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
            // SetProcessData runs before CreatePutaway so the processor is bound to this line's
            // receipt, with false as its second argument.
            processor.SetProcessData(qcDetailHistory.RECEIPT_ID, false);
            // The single QC line is wrapped in a list because CreatePutaway takes a list of lines.
            processor.CreatePutaway(new List<qc_detail_history> { qcDetailHistory });
        }
        #endregion
    }
}
