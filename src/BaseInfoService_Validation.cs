/*
 * Saves one detail line of an inbound validation rule together with its three kinds of filter
 * conditions: order, SKU and rdh. The detail row is looked up by rule ID and line ID, then updated
 * if found or inserted otherwise. Each non-empty JSON filter string replaces that line's stored
 * conditions of its kind. Filter rows are built from the deserialized ConstraintSetValue list,
 * numbered in list order and added to the unit-of-work context. One commit at the end persists the
 * queued work, and then the caches of all four entity types are cleared.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.Contract.Common;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService
    {
        //保存规则主业务包裹属性
        public void SaveValidationInRuleDetail(ValidationInRuleDetailEditDTO DetailDto,string orderfilter,string skufilter, string rdhfilter)
        {
            //保存规则包裹变化明细信息
            var cahceContext = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            // The session warehouse is read once and stamped on every filter row below; when there
            // is none, WH_ID becomes an empty string rather than null.
            var WareHouse = CommonHelper.GetWarehouseFromSession();
            var unityContainer = UnityTool.GetUnityContainer();
            var detailRepository = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<validation_in_rule_detail>>();
            var cOrderFilterRepository = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<validation_in_rule_o_filter>>();
            var cSkuFilterRepository = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<validation_in_rule_sku_filter>>();
            var cRdhFilterRepository = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<validation_in_rule_rdh_filter>>();
            // The repositories and this unit of work all come from the same container, and the
            // filter rows are added straight to uow.DataContext, so nothing is persisted until
            // Commit at the end of the method.
            var uow = unityContainer.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            //保存包裹明细信息
            var detailModel = detailRepository.GetByID(DetailDto.VALIDATION_IN_RULE_ID, DetailDto.LINE_ID);
            // Lookup uses the composite key (rule ID, line ID), so saving the same line twice
            // updates the existing row instead of adding a second one.
            if (detailModel != null)
            {
                // The DTO is mapped onto the loaded entity, so mapped fields are overwritten in
                // place before the audit fill and update.
                WmsAutoMapper.Mapper.Map<ValidationInRuleDetailEditDTO, validation_in_rule_detail>(DetailDto, detailModel);
                AutoFillModelData(detailModel);
                detailRepository.Update(detailModel);
            }
            else
            {
                detailModel = new validation_in_rule_detail();
                WmsAutoMapper.Mapper.Map<ValidationInRuleDetailEditDTO, validation_in_rule_detail>(DetailDto, detailModel);
                AutoFillModelData(detailModel);
                // A GUID is generated only on the insert path, as 32 hex digits without hyphens
                // ("N" format); an updated row is not given a new one here.
                detailModel.GUID = Guid.NewGuid().ToString("N");
                detailRepository.Insert(detailModel);
            }
            var user = UserContext.GetLoginUser();
            //删除原有约束条件信息
            
            //规则单据约束条件约束集合信息
            if (!string.IsNullOrEmpty(orderfilter))
            {
                // Existing order conditions for this line are deleted only when the string is
                // non-empty, so null or "" leaves them untouched, while "[]" deletes them and adds
                // nothing, which clears the set.
                cOrderFilterRepository.Delete(d => d.VALIDATION_IN_RULE_ID == DetailDto.VALIDATION_IN_RULE_ID && d.LINE_ID == (decimal)DetailDto.LINE_ID);
                // Malformed JSON throws here, and the method then exits before Commit and before
                // the caches are cleared; the JSON literal null yields a null list, which the next
                // check skips.
                var constraintSetList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilter);
                if (constraintSetList != null && constraintSetList.Count > 0)
                {
                    var ListIReceiveOrderFilter = new List<validation_in_rule_o_filter>();
                    // SEQ_NO follows list order starting at 1, so three conditions get 1, 2 and 3
                    // and a re-save renumbers from 1.
                    decimal seqNo = 1;
                    foreach (var cs in constraintSetList)
                    {
                        var ReceiveOrderFilter = new validation_in_rule_o_filter();
                        ReceiveOrderFilter.WH_ID = WareHouse != null ? WareHouse.WH_GID : string.Empty;
                        ReceiveOrderFilter.GUID = Guid.NewGuid().ToString("N");
                        ReceiveOrderFilter.VALIDATION_IN_RULE_ID = DetailDto.VALIDATION_IN_RULE_ID;
                        ReceiveOrderFilter.LINE_ID = DetailDto.LINE_ID;
                        ReceiveOrderFilter.SEQ_NO = seqNo;
                        ReceiveOrderFilter.OPERATOR = cs.op;
                        ReceiveOrderFilter.FILTER_TABLE = cs.tableValueSC;
                        ReceiveOrderFilter.FILTER_FIELD = cs.filedValue;
                        ReceiveOrderFilter.GROUP = cs.group;
                        ReceiveOrderFilter.LOGIC = cs.logic;
                        ReceiveOrderFilter.FILTER_VALUE = cs.val;
                        AutoFillModelData(ReceiveOrderFilter);
                        // ConvertNULL runs after the audit fill and before the row is queued, so
                        // it also applies to the fields AutoFillModelData set.
                        CommonMethod.ConvertNULL(ReceiveOrderFilter, true);
                        ListIReceiveOrderFilter.Add(ReceiveOrderFilter);
                        seqNo = seqNo + 1;
                    }
                    uow.DataContext.validation_in_rule_order_filter.AddRange(ListIReceiveOrderFilter);
                }
            }
            //规则单据明细约束条件约束集合信息
            if (!string.IsNullOrEmpty(skufilter))
            {
                // SKU conditions follow the same replace rule as order conditions: delete only for
                // a non-empty string, then rebuild from the JSON with SEQ_NO restarting at 1.
                cSkuFilterRepository.Delete(d => d.VALIDATION_IN_RULE_ID == DetailDto.VALIDATION_IN_RULE_ID && d.LINE_ID == (decimal)DetailDto.LINE_ID);
                var constraintSetList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilter);
                if (constraintSetList != null && constraintSetList.Count > 0)
                {
                    var ListIReceiveDetailFilter = new List<validation_in_rule_sku_filter>();
                    decimal seqNo = 1;
                    foreach (var cs in constraintSetList)
                    {
                        var ReceiveDetailFilter = new validation_in_rule_sku_filter();
                        ReceiveDetailFilter.WH_ID = WareHouse != null ? WareHouse.WH_GID : string.Empty;
                        ReceiveDetailFilter.GUID = Guid.NewGuid().ToString("N");
                        ReceiveDetailFilter.VALIDATION_IN_RULE_ID = DetailDto.VALIDATION_IN_RULE_ID;
                        ReceiveDetailFilter.LINE_ID = DetailDto.LINE_ID;
                        ReceiveDetailFilter.SEQ_NO = seqNo;
                        ReceiveDetailFilter.OPERATOR = cs.op;
                        ReceiveDetailFilter.FILTER_TABLE = cs.tableValueSC;
                        ReceiveDetailFilter.FILTER_FIELD = cs.filedValue;
                        ReceiveDetailFilter.GROUP = cs.group;
                        ReceiveDetailFilter.LOGIC = cs.logic;
                        ReceiveDetailFilter.FILTER_VALUE = cs.val;
                        AutoFillModelData(ReceiveDetailFilter);
                        CommonMethod.ConvertNULL(ReceiveDetailFilter, true);
                        ListIReceiveDetailFilter.Add(ReceiveDetailFilter);
                        seqNo = seqNo + 1;
                    }
                    uow.DataContext.validation_in_rule_sku_filter.AddRange(ListIReceiveDetailFilter);
                }
            }
            //规则业务单据约束条件约束集合信息
            if (!string.IsNullOrEmpty(rdhfilter))
            {
                // The rdh conditions use the same replace-and-renumber steps, so one call can
                // replace any combination of the three sets and leave the others as they are.
                cRdhFilterRepository.Delete(d => d.VALIDATION_IN_RULE_ID == DetailDto.VALIDATION_IN_RULE_ID && d.LINE_ID == (decimal)DetailDto.LINE_ID);
                var constraintSetList = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(rdhfilter);
                if (constraintSetList != null && constraintSetList.Count > 0)
                {
                    var ListIReceiveHeadFilter = new List<validation_in_rule_rdh_filter>();
                    decimal seqNo = 1;
                    foreach (var cs in constraintSetList)
                    {
                        var ReceiveHeadFilter = new validation_in_rule_rdh_filter();
                        ReceiveHeadFilter.WH_ID = WareHouse != null ? WareHouse.WH_GID : string.Empty;
                        ReceiveHeadFilter.GUID = Guid.NewGuid().ToString("N");
                        ReceiveHeadFilter.VALIDATION_IN_RULE_ID = DetailDto.VALIDATION_IN_RULE_ID;
                        ReceiveHeadFilter.LINE_ID = DetailDto.LINE_ID;
                        ReceiveHeadFilter.SEQ_NO = seqNo;
                        ReceiveHeadFilter.OPERATOR = cs.op;
                        ReceiveHeadFilter.FILTER_TABLE = cs.tableValueSC;
                        ReceiveHeadFilter.FILTER_FIELD = cs.filedValue;
                        ReceiveHeadFilter.GROUP = cs.group;
                        ReceiveHeadFilter.LOGIC = cs.logic;
                        ReceiveHeadFilter.FILTER_VALUE = cs.val;
                        AutoFillModelData(ReceiveHeadFilter);
                        CommonMethod.ConvertNULL(ReceiveHeadFilter, true);
                        ListIReceiveHeadFilter.Add(ReceiveHeadFilter);
                        seqNo = seqNo + 1;
                    }
                    uow.DataContext.validation_in_rule_rdh_filter.AddRange(ListIReceiveHeadFilter);
                }
            }
            // All queued updates, inserts and added filter rows are committed by this one call,
            // after every JSON string has been parsed.
            uow.Commit(true);
            // Caches are cleared only after the commit returns, so a failed commit leaves them as
            // they were, and later reads reload all four tables even if only one set changed.
            CacheMethod.ClearCache<validation_in_rule_detail>(true, null);
            CacheMethod.ClearCache<validation_in_rule_o_filter>(true, null);
            CacheMethod.ClearCache<validation_in_rule_sku_filter>(true, null);
            CacheMethod.ClearCache<validation_in_rule_rdh_filter>(true, null);
        }
    }
}
