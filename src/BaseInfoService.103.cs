/*
 * Saves and deletes warehouse rule setups, and reads SKU data for display and sales forecasting.
 * The rule setups are QC rule lines with their receipt and SKU filters, inventory-count rules with
 * their detail lines, and merge rules with their filter conditions. Each save looks up the header
 * by key and maps the DTO onto the found entity or onto a new one. It then runs AutoFillModelData
 * and ConvertNULL, replaces the child rows by deleting them all and inserting the new set, and
 * commits. After the commit it clears the cache of every table involved. SaveQcRuleDetail resolves
 * its own repositories and unit of work from the Unity container, while the other methods use the
 * class's _xxxCrud fields and _unitofWork.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.MultiCondition;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Happiness;
using SCM.Contract.ConvertValue;
using SCM.Contract.Common;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.DataAccess;
using Quantum.FrameWorkCore.Utility;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService:BaseService, IBaseInfoService,IInternalBaseInfoService
    {
        #region 获取Crud
        #endregion

        #region 质检规则

        /// <summary>
        /// 保存质检规则相关
        /// </summary>
        /// <param name="DetailDto"></param>
        /// <param name="orderfilter">预入库规则</param>
        /// <param name="skufilter">sku规则</param>
        public void SaveQcRuleDetail(QcRuleDetailEditDTO DetailDto, String orderfilter, string skufilter)
        {
            // Resolved per call rather than taken from fields; the filter rows below are staged on
            // this uw's DataContext and written by its Commit.
            var cacheHelper = CacheManager.GetCache();
            // The session warehouse may be null, in which case every filter row gets an empty
            // WH_ID.
            var whInfo = CommonHelper.GetWarehouseFromSession();
            var temp = UnityTool.GetUnityContainer();
            var _qcRuleDetailCrud = temp.Resolve<CrudRepository<qc_rule_detail>>();
            //质检规则明细对应的收货单过滤器资源            
            var _qcRuleReceiptFilter = temp.Resolve<CrudRepository<qc_rule_receipt_filter>>();
            //质检规则明细sku过滤器资源
            var _qcRuleDetailFilter = temp.Resolve<CrudRepository<qc_rule_detail_filter>>();
            var uw = temp.Resolve<UnitOfWork<scmwmsContext>>();

            //质检规则明细
            var qcRuleDetailModel = _qcRuleDetailCrud.GetByID(DetailDto.QC_RULE_ID, DetailDto.LINE_ID);
            // Upsert keyed by the composite (QC_RULE_ID, LINE_ID): an existing line is overwritten
            // from the DTO and updated, otherwise a new line is built from the same DTO.
            if (qcRuleDetailModel != null)
            {
                WmsAutoMapper.Mapper.Map(DetailDto, qcRuleDetailModel);
                AutoFillModelData<qc_rule_detail>(qcRuleDetailModel);
                _qcRuleDetailCrud.Update(qcRuleDetailModel);
            }
            else
            {
                qcRuleDetailModel = new qc_rule_detail();
                WmsAutoMapper.Mapper.Map(DetailDto, qcRuleDetailModel);
                AutoFillModelData<qc_rule_detail>(qcRuleDetailModel);
                _qcRuleDetailCrud.Insert(qcRuleDetailModel);
            }
            //求出当前登录人员
            var loginInfo = UserContext.GetLoginUser();
            //保存预入库规则
            if (!String.IsNullOrEmpty(orderfilter))
            {
                // Replace-all: the line's old receipt filters are removed before the new list is
                // added. A null or empty orderfilter skips this whole block and leaves the
                // existing filters as they are. A JSON "[]" removes them and adds none.
                _qcRuleReceiptFilter.Delete(d => d.QC_RULE_ID == DetailDto.QC_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);
                var orderfilterlist = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilter);
                if (orderfilterlist != null && orderfilterlist.Count > 0)
                {
                    var modellist = new List<qc_rule_receipt_filter>();
                    // SEQ_NO is a decimal counter that starts at 1 and follows the JSON array
                    // order, so a three-item list gets 1, 2, 3.
                    var indexActual = 1m;
                    foreach (var item in orderfilterlist)
                    {
                        var model = new qc_rule_receipt_filter();
                        model.WH_ID = whInfo != null ? whInfo.WH_GID : string.Empty;
                        model.GUID = Guid.NewGuid().ToString("N");
                        model.QC_RULE_ID = DetailDto.QC_RULE_ID;
                        model.LINE_ID = DetailDto.LINE_ID;
                        model.SEQ_NO = indexActual;
                        model.OPERATOR = item.op;
                        model.FILTER_TABLE = item.tableValueSC;
                        model.FILTER_FIELD = item.filedValue;
                        model.GROUP = item.group;
                        model.LOGIC = item.logic;
                        model.FILTER_VALUE = item.val;
                        AutoFillModelData<qc_rule_receipt_filter>(model);
                        // ConvertNULL runs after AutoFillModelData, so it also sees the audit
                        // fields that were just filled.
                        CommonMethod.ConvertNULL(model, true);                        
                        modellist.Add(model);
                        indexActual++;
                    }
                    // Added straight to the context as one batch instead of through the
                    // repository's Insert.
                    uw.DataContext.qc_rule_receipt_filter.AddRange(modellist);
                }
            }
            //保存SKU规则
            if (!String.IsNullOrEmpty(skufilter))
            {
                // Same replace-all rule as the receipt filters, applied to the SKU filters of this
                // rule line.
                _qcRuleDetailFilter.Delete(d => d.QC_RULE_ID == DetailDto.QC_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);
                var skufilterlist = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilter);
                if (skufilterlist != null && skufilterlist.Count > 0)
                {
                    var modellist = new List<qc_rule_detail_filter>();
                    var indexActual = 1m;
                    foreach (var item in skufilterlist)
                    {
                        var model = new qc_rule_detail_filter();
                        model.WH_ID = whInfo != null ? whInfo.WH_GID : string.Empty;
                        model.GUID = Guid.NewGuid().ToString("N");
                        model.QC_RULE_ID = DetailDto.QC_RULE_ID;
                        model.LINE_ID = DetailDto.LINE_ID;
                        model.SEQ_NO = indexActual;
                        model.OPERATOR = item.op;
                        model.FILTER_TABLE = item.tableValueSC;
                        model.FILTER_FIELD = item.filedValue;
                        model.GROUP = item.group;
                        model.LOGIC = item.logic;
                        model.FILTER_VALUE = item.val;
                        AutoFillModelData<qc_rule_detail_filter>(model);
                        CommonMethod.ConvertNULL(model, true);
                        modellist.Add(model);
                        indexActual++;
                    }
                    uw.DataContext.qc_rule_detail_filter.AddRange(modellist);
                }
            }
            //事务提交
            uw.Commit();
            // Cleared only after the commit, so cached reads of these three tables reload the
            // saved state.
            CacheMethod.ClearCache<qc_rule_detail>(true);
            CacheMethod.ClearCache<qc_rule_receipt_filter>(true);
            CacheMethod.ClearCache<qc_rule_detail_filter>(true);
        }

        #endregion

        #region 盘点管理（盘点规则）
      
        /// <summary>
        /// 保存盘点规则头档及明细档
        /// </summary>
        /// <param name="invCountRuleDTO"></param>
        /// <param name="ruleDetailList"></param>
        public void SaveInvCountRule(InvCountRuleEditDTO invCountRuleDTO, List<InvCountRuleDetailQueryDTO> ruleDetailList)
        {
            // Looked up by INVCOUNT_RULE_ID alone. A found header is updated in place by mapping
            // the DTO onto it, and a missing one is created from the DTO and inserted.
            var invCountRuleModel = _invCountRuleCrud.GetByID(invCountRuleDTO.INVCOUNT_RULE_ID);
            if (invCountRuleModel != null)
            {
                WmsAutoMapper.Mapper.Map(invCountRuleDTO, invCountRuleModel);
                AutoFillModelData(invCountRuleModel);
                CommonMethod.ConvertNULL(invCountRuleModel, true);                
            }
            else
            {
                invCountRuleModel = WmsAutoMapper.Mapper.Map<InvCountRuleEditDTO, inv_count_rule>(invCountRuleDTO);
                AutoFillModelData(invCountRuleModel);
                CommonMethod.ConvertNULL(invCountRuleModel, true);
                _invCountRuleCrud.Insert(invCountRuleModel);
            }

            // Every detail row of the rule is removed and then rebuilt from ruleDetailList. An
            // empty list leaves the rule with no details, and the list must not be null because
            // the loop below iterates it.
            _invCountRuleDetailCrud.Delete(q => q.INVCOUNT_RULE_ID == invCountRuleDTO.INVCOUNT_RULE_ID);

            foreach (var detailDTO in ruleDetailList)
            {
                var detailQueryDTO = WmsAutoMapper.Mapper.Map<InvCountRuleDetailQueryDTO, inv_count_rule_detail>(detailDTO);
                // Details take the header DTO's WH_ID, whatever warehouse the detail DTO carries.
                detailQueryDTO.WH_ID = invCountRuleDTO.WH_ID;
                AutoFillModelData(detailQueryDTO);
                CommonMethod.ConvertNULL(detailQueryDTO, true);  
                _invCountRuleDetailCrud.Insert(detailQueryDTO);
            }
            // One commit for the header change, the detail deletes and all the inserts.
            _unitofWork.Commit();
            CacheMethod.ClearCache<inv_count_rule>(true);
            CacheMethod.ClearCache<inv_count_rule_detail>(true);
        }

        /// <summary>
        /// 删除盘点规则
        /// </summary>
        /// <param name="keylist"></param>
        public void DeleteInvCountRule(List<object[]> keylist)
        {
            // Each entry is a key array handed as is to GetByID. Details are deleted before their
            // header, and a single commit after the loop covers every key in the list.
            foreach (var keyId in keylist)
            {
                var invCountRuleModel = _invCountRuleCrud.GetByID(keyId);
                //删除明细档
                _invCountRuleDetailCrud.Delete(q => q.INVCOUNT_RULE_ID == invCountRuleModel.INVCOUNT_RULE_ID);
                //删除整个盘点档
                _invCountRuleCrud.Delete(invCountRuleModel);                
            }
            _unitofWork.Commit();
            CacheMethod.ClearCache<inv_count_rule>(true);
            CacheMethod.ClearCache<inv_count_rule_detail>(true);
        }

        #endregion

        #region 合并策略规则
        /// <summary>
        /// Stores the filter conditions twice: once as SQL text built by QtRuleSet in
        /// MERGE_FILTER_SQL on the header, and once as one merge_rule_filter_detail row per
        /// condition.
        /// </summary>
        public void SaveMergeRule(MergeRuleEditDTO mergeEditDTO, List<RuleSetValue> filterRule)
        {
            var mergeRuleModel = _mergeRuleCrud.GetByID(mergeEditDTO.MERGE_RULE_ID);
            // Built before the existing-or-new branch, so both branches store the same SQL text
            // for the current filterRule.
            var sqlBuilder = QtRuleSet.BuildSqlWhereByRule(filterRule);
            if (mergeRuleModel != null)
            {
                WmsAutoMapper.Mapper.Map(mergeEditDTO, mergeRuleModel);
                mergeRuleModel.MERGE_FILTER_SQL = sqlBuilder.ToString();
                AutoFillModelData(mergeRuleModel);
                CommonMethod.ConvertNULL(mergeRuleModel, true);
            }
            else
            {
                mergeRuleModel = WmsAutoMapper.Mapper.Map<MergeRuleEditDTO, merge_rule>(mergeEditDTO);
                mergeRuleModel.MERGE_FILTER_SQL = sqlBuilder.ToString();
                AutoFillModelData(mergeRuleModel);
                CommonMethod.ConvertNULL(mergeRuleModel, true);
                _mergeRuleCrud.Insert(mergeRuleModel);
            }
            // Keyed on the header's MERGE_RULE_ID after mapping, so the old filter rows of that
            // rule are dropped. An empty filterRule leaves the rule with no filter rows.
            _mergeRuleFilterCrud.Delete(mrf => mrf.MERGE_RULE_ID == mergeRuleModel.MERGE_RULE_ID);
            if (null != filterRule && filterRule.Any())
            {
                foreach (var item in filterRule)
                {
                    // LINE_ID comes from each condition's SortId, and MERGE_FILTER_TABLE is always
                    // the fixed literal "SHIPPING_ORDE".
                    merge_rule_filter_detail detailModel = new merge_rule_filter_detail
                    {
                        WH_ID = mergeRuleModel.WH_ID,
                        MERGE_RULE_ID = mergeRuleModel.MERGE_RULE_ID,
                        LINE_ID = item.SortId,
                        MERGE_FILTER_TABLE = "SHIPPING_ORDE",
                        MERGE_FILTER_FIELD = item.FiledValue,
                        OPERATOR = item.Op,
                        MERGE_FILTER_VALUE = item.Val,
                        MERGE_GROUP = item.Group,
                        MERGE_LOGIC = item.Logic
                    };
                    AutoFillModelData(detailModel);
                    CommonMethod.ConvertNULL(detailModel, true);
                    _mergeRuleFilterCrud.Insert(detailModel);
                }
            }
            _unitofWork.Commit();
            // The merge_rule_detail cache is cleared here as well, though this method does not
            // change that table.
            CacheMethod.ClearCache<merge_rule>(true);
            CacheMethod.ClearCache<merge_rule_detail>(true);
            CacheMethod.ClearCache<merge_rule_filter_detail>(true);
        }

        /// <summary>
        /// For each key, removes the rule's filter rows and detail rows, then the header, and
        /// commits all keys together before clearing the three merge caches.
        /// </summary>
        public void DeleteMergeRule(List<object[]> keylist)
        {
            foreach (var keyId in keylist)
            {
                var mergeRuleModel = _mergeRuleCrud.GetByID(keyId);
                _mergeRuleFilterCrud.Delete(q => q.MERGE_RULE_ID == mergeRuleModel.MERGE_RULE_ID);
                _mergeRuleDetailCrud.Delete(q => q.MERGE_RULE_ID == mergeRuleModel.MERGE_RULE_ID);
                _mergeRuleCrud.Delete(mergeRuleModel);
            }
            _unitofWork.Commit();
            CacheMethod.ClearCache<merge_rule>(true);
            CacheMethod.ClearCache<merge_rule_detail>(true);
            CacheMethod.ClearCache<merge_rule_filter_detail>(true);
        }
        #endregion

        /// <summary>
        /// 获取SKU相关信息
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <returns></returns>
        public SkuQueryDTO GetSkuAndRule(string ownerid,string skuid)
        {
            // Builds one DTO in layers: sku fields first, then sku_rule, then sku_alias, each
            // mapped onto the same object. A field that a later layer maps replaces the earlier
            // value.
            var skuModel =_skuCrud.GetByID(ownerid,skuid);
            // Starts as an empty DTO, so the method never returns null. If none of the three
            // records exist, the result has only default values.
            var skuQueryDTO = new SkuQueryDTO();
            if (skuModel != null)
            {
                skuQueryDTO = WmsAutoMapper.Mapper.Map<sku, SkuQueryDTO>(skuModel);
            }
            var skuRuleModel = _skuRuleCrud.GetByID(ownerid, skuid);
            if (skuRuleModel != null)
            {
                skuQueryDTO=WmsAutoMapper.Mapper.Map<sku_rule, SkuQueryDTO>(skuRuleModel, skuQueryDTO);
            }
            var skuAliasModel = _skuAliasCrud.GetByID(ownerid, skuid);
            if (skuAliasModel != null)
            {
                skuQueryDTO = WmsAutoMapper.Mapper.Map<sku_alias, SkuQueryDTO>(skuAliasModel, skuQueryDTO);
            }
            return skuQueryDTO;
        }

        /// <summary>
        /// 获取SKU相关信息和供应路径
        /// </summary>
        /// <param name="whgid"></param>
        /// <param name="skuid"></param>
        /// <returns></returns>
        public List<SaleForecastSkuQueryDTO> GetSaleForecastSku(string whgid, List<string> skuid)
        {
            // SKU and rule rows are both limited to the given warehouse and ID list. Results come
            // out in the order of this SKU query, not the order of the skuid list.
            var skuList = _skuCrud.GetByQuery(q => skuid.Contains(q.SKU_ID) && q.WH_ID == whgid).ToList();
            var returnList = new List<SaleForecastSkuQueryDTO>{ };
            var ruleList = _skuRuleCrud.GetByQuery(q => skuid.Contains(q.SKU_ID) && q.WH_ID == whgid).ToList();
            // Checked once for the whole batch, not per SKU; it decides below whether SKUs without
            // a rule are dropped.
            bool haveRule = ruleList != null && ruleList.Count>0;
            foreach (var enSku in skuList)
            {
                var enReturn = new SaleForecastSkuQueryDTO();
                enReturn.SkuID = enSku.SKU_ID;
                enReturn.SkuStatus = enSku.IS_ACTIVE;
                // Only an exact empty vendor ID together with a non-empty allot-from warehouse
                // selects the transfer case (resource 000131, named by that warehouse). A null
                // vendor ID fails the == "" test and falls to the vendor case. For example, vendor
                // "" and warehouse "W2" gives 000131 with "W2", while vendor null gives 000132
                // with null.
                if (enSku.FIRST_CHOICE_VENDOR_ID == "" && enSku.FIRST_CHOICE_ALLOT_FROM_WH != "")
                {
                    enReturn.SupplyType = C.R("BaseInfoService_000131");
                    enReturn.SupplyTypeName = enSku.FIRST_CHOICE_ALLOT_FROM_WH;
                }
                else
                {
                    enReturn.SupplyType = C.R("BaseInfoService_000132");
                    enReturn.SupplyTypeName = enSku.FIRST_CHOICE_VENDOR_ID;
                }
                if (haveRule)
                {
                    // When any rule was loaded, a SKU without its own rule is left out of the
                    // result. When no rule was loaded at all, every SKU is returned without
                    // MinOrderQty and SafeInvQty.
                    var enRule = ruleList.FirstOrDefault(r=>r.SKU_ID==enSku.SKU_ID);
                    if (enRule == null)
                        continue;
                    enReturn.MinOrderQty = enRule.MIN_REORDER_QTY;
                    enReturn.SafeInvQty = enRule.SAFETY_INV_QTY;
                }
                returnList.Add(enReturn);
            }
            return returnList;
        }

        #region 一键生成SKU固定绑定货格跑批

        /// <summary>
        /// Casts the SKUs to object, groups them with MultiTask.InputObjectsGroups, runs InitRule
        /// on them through multiTask.Go and passes the collected results to BuildBigException.
        /// </summary>
        public void MultiTaskInitRule(List<SkuQueryDTO> skuList)
        {
            MultiTask multiTask = new MultiTask();
            var chunk = MultiTask.InputObjectsGroups(skuList.Cast<object>().ToList(), 10);
            var result = multiTask.Go(InitRule, chunk, 10);
            multiTask.BuildBigException(result);
        }        

        /// <summary>
        /// Generates the fixed-bound location rule (固定绑定货格) of one SKU (a SkuQueryDTO) for MultiTaskInitRule: which
        /// location a SKU is bound to and where the rule is kept is not shown in this tree.
        /// </summary>
        private void InitRule(object sku)
        {
            throw new NotSupportedException("BaseInfoService.InitRule is not in this tree.");
        }
        #endregion
    }
}
