/*
 * Deletes warehouse rule records and owner settings, and saves one allocation-rule detail line
 * together with its order and SKU filters. The delete methods turn the first element of each key
 * array into a string id, call Delete on the detail or child repositories before the header
 * repository, commit once through the unit of work, and most then clear the cached entity sets so
 * later reads reload them. The two owner-setting deletes first ask CheckOwnereFlowDelete for an
 * error message and throw it before touching any row. SaveAllocateRuleDetail upserts the detail,
 * rebuilds the filter rows when their JSON is given, and commits everything in one call before
 * clearing caches.
 */
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common;
using SCM.Contract.Common;
using SCM.WMS7.Model.EFRepository;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Mapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Save;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 策略规则管理
        #region 轮转规则
        /// <summary>
        /// 删除轮转规则
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteRotationRule(List<object[]> keyValues)
        {
            // Only the first element of each key array is used as the rule id; a null first
            // element makes ToString throw, and an empty keyValues list gives an empty id list
            // that matches no rows.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // Detail rows are removed before their header rows, both by the same id list.
            _rotationRuleDetailCrud.Delete(d => ids.Contains(d.ROTATION_RULE_ID));
            _rotationRuleCrud.Delete(d => ids.Contains(d.ROTATION_RULE_ID));
            // One Commit call covers both deletes, so the detail and header removals are committed
            // together.
            _unitofWork.Commit(true);

            // Caches are cleared only after the commit returns, so an exception during commit
            // leaves the cached rules in place.
            CacheMethod.ClearCache<rotation_rule>(true);
            CacheMethod.ClearCache<rotation_rule_detail>(true);
        }
        #endregion

        #region 预配规则
        /// <summary>
        /// 删除预配规则
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeletePreallocateRule(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            _preallocateRuleDetailCrud.Delete(d => ids.Contains(d.PREALLOCATE_RULE_ID));
            _preallocateRuleCrud.Delete(d => ids.Contains(d.PREALLOCATE_RULE_ID));
            _unitofWork.Commit(true);

            CacheMethod.ClearCache<preallocate_rule>(true);
            CacheMethod.ClearCache<preallocate_rule_detail>(true);
        }
        #endregion

        #region 分配规则
        /// <summary>
        /// 删除分配规则
        /// </summary>
        /// <param name="keyValues"></param>
        public void DeleteAllocateRule(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            _allocateRuleDetailCrud.Delete(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _allocateRuleCrud.Delete(d => ids.Contains(d.ALLOCATE_RULE_ID));
            _unitofWork.Commit(true);

            CacheMethod.ClearCache<allocate_rule>(true);
            CacheMethod.ClearCache<allocate_rule_detail>(true);
        }
        #endregion

        #region 按照出库单序时分配规则
        /// <summary>
        /// Removes the order-sequence allocation rules whose id is the first element of each key
        /// array, details first, then headers, in one commit; no cache is cleared here.
        /// </summary>
        public void DeleteValidationOtRule(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            _validationOtRuleDetailCrud.Delete(d => ids.Contains(d.VALIDATION_OT_RULE_ID));
            _validationOtRuleCrud.Delete(d => ids.Contains(d.VALIDATION_OT_RULE_ID));
            _unitofWork.Commit(true);
        }
        #endregion

        #region 抽检规则
        /// <summary>
        /// Removes QC sampling rules and their detail rows by the first element of each key array,
        /// commits once, then clears both cached sets.
        /// </summary>
        public void DeleteQcRule(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            _qcRuleDetailCrud.Delete(d => ids.Contains(d.QC_RULE_ID));
            _qcRuleCrud.Delete(d => ids.Contains(d.QC_RULE_ID));
            _unitofWork.Commit(true);

            CacheMethod.ClearCache<qc_rule>(true);
            CacheMethod.ClearCache<qc_rule_detail>(true);
        }
        #endregion
        #endregion

        #region 仓库权限
        /// <summary>
        /// Deletes owner RP settings, their list rows and their udf rows by ORPS_GUID, but only
        /// after the flow check passes.
        /// </summary>
        private void OwnerDelRpSetting(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            // The check runs before any Delete call; a non-empty message aborts with an Exception
            // carrying that text, so no row is removed.
            string errMsg = CheckOwnereFlowDelete("RP", ids);
            if (!string.IsNullOrEmpty(errMsg))
            {
                throw new Exception(errMsg);
            }
            // The udf repository is obtained through unity.CR from the field rather than used
            // directly.
            CrudRepository<owner_rp_setting_udf> crudownerRpSettingudfCrud = unity.CR(_ownerRpSettingudfCrud);
            _ownerRpSettingListCrud.Delete(d => ids.Contains(d.ORPS_GUID));
            _ownerRpSettingCrud.Delete(d => ids.Contains(d.ORPS_GUID));
            // Udf rows share the ORPS_GUID key with the setting and list rows, so all three sets
            // are removed for the same ids before the single commit.
            crudownerRpSettingudfCrud.Delete(d => ids.Contains(d.ORPS_GUID));
            _unitofWork.Commit(true);

            CacheMethod.ClearCache<owner_rp_setting>(true);
            CacheMethod.ClearCache<owner_rp_setting_list>(true);
        }
        #endregion
        #region 货主作业设置
        /// <summary>
        /// 删除货主作业设置
        /// </summary>
        /// <param name="keyValues"></param>
        private void OwnerDelOpSetting(List<object[]> keyValues)
        {
            // Same id extraction as the other deletes: only the first key value of each array
            // counts.
            List<string> ids = new List<string>();

            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }

            // A non-empty message from the "OP" flow check stops the delete before any repository
            // is touched.
            string errMsg = CheckOwnereFlowDelete("OP", ids);
            if (!string.IsNullOrEmpty(errMsg))
            {
                throw new Exception(errMsg);
            }
            CrudRepository<owner_op_setting_udf> crudownerOpSettingudfCrud = unity.CR(_ownerOpSettingudfCrud);

            _ownerOpSettingListCrud.Delete(d => ids.Contains(d.OOPS_GUID));
            _ownerOpSettingCrud.Delete(d => ids.Contains(d.OOPS_GUID));

            // Udf rows are matched on the same OOPS_GUID values as the setting and list rows.
            crudownerOpSettingudfCrud.Delete(d => ids.Contains(d.OOPS_GUID));

            _unitofWork.Commit(true);

            CacheMethod.ClearCache<owner_op_setting>(true);
            CacheMethod.ClearCache<owner_op_setting_list>(true);
        }
        #endregion


        #region 分配规则明细
        /// <summary>
        /// 保存分配规则明细
        /// </summary>
        /// <param name="DetailDto"></param>
        /// <param name="orderfilter"></param>
        /// <param name="skufilter"></param>
        public void SaveAllocateRuleDetail(AllocateRuleDetailEditDTO DetailDto, string orderfilter, string skufilter)
        {
            #region
            // Container, cache, repositories and a local _unitofWork are resolved here and shadow
            // the class fields, so the Commit below goes through this resolved instance.
            var unity = UnityTool.GetUnityContainer();
            var cache = CacheManager.GetCache();
            // May be null; every new filter row then gets an empty WH_ID.
            var wareHouseInfo = CommonHelper.GetWarehouseFromSession();
            var allocateruledetailcrud = unity.Resolve<CrudRepository<allocate_rule_detail>>();
            var _unitofWork = unity.Resolve<global::Quantum.FrameWorkCore.EFEx.UnitOfWork<global::SCM.WMS7.Model.Models.scmwmsContext>>();
            var allocateruleorderfiltercrud = unity.Resolve<CrudRepository<allocate_rule_order_filter>>();
            var allocateruleskufiltercrud = unity.Resolve<CrudRepository<allocate_rule_sku_filter>>();
            #endregion

            // The detail is keyed by ALLOCATE_RULE_ID plus LINE_ID; a hit is mapped over and
            // updated, a miss is mapped into a new entity and inserted.
            allocate_rule_detail model = allocateruledetailcrud.GetByID(DetailDto.ALLOCATE_RULE_ID, DetailDto.LINE_ID);
            if (model != null)
            {
                // AutoFillModelData runs after mapping, so the values it fills are not overwritten
                // by the DTO.
                WmsAutoMapper.Mapper.Map(DetailDto, model);
                AutoFillModelData(model);
                allocateruledetailcrud.Update(model);
            }
            else
            {
                model = new allocate_rule_detail();
                WmsAutoMapper.Mapper.Map(DetailDto, model);
                AutoFillModelData(model);
                allocateruledetailcrud.Insert(model);
            }
            var userinfo = UserContext.GetLoginUser();


            #region 保存 List<allocate_rule_order_filter>

            // A null or empty string skips filter handling and keeps the existing order filters;
            // any non-empty string first deletes all order filters of this detail line, so "[]"
            // clears them without adding any.
            if (!string.IsNullOrEmpty(orderfilter))
            {

                allocateruleorderfiltercrud.Delete(d => d.ALLOCATE_RULE_ID == DetailDto.ALLOCATE_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);
                // Deserialization happens after the delete call; invalid JSON throws before
                // Commit, so nothing in this call is committed.
                List<ConstraintSetValue> OrderFilter = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(orderfilter);
                if (OrderFilter != null && OrderFilter.Count > 0)
                {
                    List<allocate_rule_order_filter> _List = new List<allocate_rule_order_filter>();
                    // Sequence numbers restart at 1 on every save and follow input order: three
                    // conditions get SEQ_NO 1, 2 and 3.
                    decimal _SEQNO = 1;
                    foreach (ConstraintSetValue _model in OrderFilter)
                    {
                        allocate_rule_order_filter _AllocateRuleOrderFilter = new allocate_rule_order_filter();
                        _AllocateRuleOrderFilter.WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                        // Format "N" gives 32 hex digits without hyphens.
                        _AllocateRuleOrderFilter.GUID = Guid.NewGuid().ToString("N");
                        _AllocateRuleOrderFilter.ALLOCATE_RULE_ID = DetailDto.ALLOCATE_RULE_ID;
                        _AllocateRuleOrderFilter.LINE_ID = DetailDto.LINE_ID;
                        _AllocateRuleOrderFilter.SEQ_NO = _SEQNO;
                        _AllocateRuleOrderFilter.OPERATOR = _model.op;
                        _AllocateRuleOrderFilter.FILTER_TABLE = _model.tableValueSC;
                        _AllocateRuleOrderFilter.FILTER_FIELD = _model.filedValue;
                        _AllocateRuleOrderFilter.GROUP = _model.group;
                        _AllocateRuleOrderFilter.LOGIC = _model.logic;
                        _AllocateRuleOrderFilter.FILTER_VALUE = _model.val;
                        // Audit fields are filled and nulls converted before the row is queued, so
                        // each row is complete when added.
                        AutoFillModelData(_AllocateRuleOrderFilter);
                        CommonMethod.ConvertNULL(_AllocateRuleOrderFilter, true);
                        _List.Add(_AllocateRuleOrderFilter);
                        _SEQNO++;
                    }
                    // Rows go straight into the context's set instead of the repository; they are
                    // written by the Commit at the end.
                    _unitofWork.DataContext.allocate_rule_order_filter.AddRange(_List);
                }
            }

            #endregion
            #region 保存 List<allocate_rule_sku_filter>
            // Same replace rule as the order filters: an empty string keeps the SKU filters, a
            // non-empty one replaces all of them for this line.
            if (!string.IsNullOrEmpty(skufilter))
            {

                allocateruleskufiltercrud.Delete(d => d.ALLOCATE_RULE_ID == DetailDto.ALLOCATE_RULE_ID && d.LINE_ID == DetailDto.LINE_ID);

                List<ConstraintSetValue> SkuFilter = JsonConvert.DeserializeObject<List<ConstraintSetValue>>(skufilter);
                if (SkuFilter != null && SkuFilter.Count > 0)
                {
                    List<allocate_rule_sku_filter> _List = new List<allocate_rule_sku_filter>();
                    // Numbering is independent of the order filters and also starts at 1.
                    decimal _SEQNO = 1;
                    foreach (ConstraintSetValue _model in SkuFilter)
                    {
                        allocate_rule_sku_filter _AllocateRuleSkuFilter = new allocate_rule_sku_filter();
                        _AllocateRuleSkuFilter.WH_ID = wareHouseInfo != null ? wareHouseInfo.WH_GID : string.Empty;
                        _AllocateRuleSkuFilter.GUID = Guid.NewGuid().ToString("N");
                        _AllocateRuleSkuFilter.ALLOCATE_RULE_ID = DetailDto.ALLOCATE_RULE_ID;
                        _AllocateRuleSkuFilter.LINE_ID = DetailDto.LINE_ID;
                        _AllocateRuleSkuFilter.SEQ_NO = _SEQNO;
                        _AllocateRuleSkuFilter.OPERATOR = _model.op;
                        _AllocateRuleSkuFilter.FILTER_TABLE = _model.tableValueSC;
                        _AllocateRuleSkuFilter.FILTER_FIELD = _model.filedValue;
                        _AllocateRuleSkuFilter.GROUP = _model.group;
                        _AllocateRuleSkuFilter.LOGIC = _model.logic;
                        _AllocateRuleSkuFilter.FILTER_VALUE = _model.val;
                        AutoFillModelData(_AllocateRuleSkuFilter);
                        CommonMethod.ConvertNULL(_AllocateRuleSkuFilter, true);
                        _List.Add(_AllocateRuleSkuFilter);
                        _SEQNO++;
                    }
                    // Queued in the context like the order filters and written by the single
                    // Commit below.
                    _unitofWork.DataContext.allocate_rule_sku_filter.AddRange(_List);
                }
            }

            #endregion
            // One commit writes the detail upsert, both filter deletions and all new filter rows
            // together.
            _unitofWork.Commit(true);

            // Caches for the detail and both filter tables are cleared only after a successful
            // commit.
            CacheMethod.ClearCache<allocate_rule_detail>(true);
            CacheMethod.ClearCache<allocate_rule_order_filter>(true);
            CacheMethod.ClearCache<allocate_rule_sku_filter>(true);
        }
        #endregion
    }
}
