/*
 * Saves a review packing rule together with its effect filters and constraint filters.
 * SaveRuleData first requires a rule ID and an owner ID, then loads the stored rule by ID into the
 * shared _ruleData field through SetRuleID and updates it, or inserts a new rule when none is
 * found. Both filter sets are replaced wholesale: existing rows for the rule are deleted, and the
 * incoming DTOs are renumbered and added again. The unit of work is committed once at the end.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class ReviewPackingRuleService
    {
        /// <summary>
        /// 设置当前操作对象
        /// </summary>
        /// <param name="ruleid"></param>
        public void SetRuleID(string ruleid)
        {
            // Passes the looked-up rule to SetRule, so after this call _ruleData holds whatever
            // the lookup returned, including null.
            this.SetRule(_repo.GetByID<review_packing_rule>(new object[] { ruleid }));
        }

        public void SetRule(review_packing_rule ruleData)
        {
            _ruleData = ruleData;
        }

        private void CheckExsitRule(ReviewPackingRuleEditDTO dataDto)
        {
            // Both checks run before any lookup or write, so a missing ID or owner stops the save
            // with a BusinessException and nothing is changed.
            if (string.IsNullOrEmpty(dataDto.REVIEW_PACKING_RULE_ID))
            {
                throw new BusinessException(C.R("Setting_000673"));
            }

            if (string.IsNullOrEmpty(dataDto.OWNER_ID))
            {
                throw new BusinessException(C.R("Setting_000674"));
            }
        }

        #region 复核装箱规则维护
        /// <summary>
        /// 保存数据，主表和适用条件
        /// </summary>
        /// <param name="dataDto"></param>
        /// <returns></returns>
        public bool SaveRuleData(ReviewPackingRuleEditDTO dataDto)
        {
            CheckExsitRule(dataDto);
            var effect_filters = dataDto.EFFECT_FILTERS;
            var constraint_filters = dataDto.CONSTRAINT_FILTERS;

            #region 规则主表保存
            // Replaces any rule set earlier with the one stored under the DTO's ID; a null result
            // selects the insert branch below.
            this.SetRuleID(dataDto.REVIEW_PACKING_RULE_ID);
            if (_ruleData != null)
            {
                WmsAutoMapper.Mapper.Map(dataDto, _ruleData);
                AutoFillModelData(_ruleData);
                _repo.Update<review_packing_rule>(_ruleData);
            }
            else
            {
                _ruleData = new review_packing_rule();
                WmsAutoMapper.Mapper.Map(dataDto, _ruleData);
                AutoFillModelData(_ruleData);
                _repo.Insert<review_packing_rule>(_ruleData);
            }
            #endregion

            #region 适用条件
            // Existing effect filters are removed even when the DTO carries none, so a null or
            // empty list clears them all.
            _repo.Delete<review_packing_effect_filter>(d => d.REVIEW_PACKING_RULE_ID == _ruleData.REVIEW_PACKING_RULE_ID);
            if (effect_filters != null && effect_filters.Any())
            {
                // Numbers the incoming DTOs in list order starting at 1 and stamps the rule ID on
                // each, so three filters get SEQ_NO 1, 2 and 3. This changes the caller's DTO
                // objects before they are mapped.
                var curseq = 1m;
                effect_filters.ForEach(r =>
                {
                    r.SEQ_NO = curseq;
                    r.REVIEW_PACKING_RULE_ID = _ruleData.REVIEW_PACKING_RULE_ID;
                    curseq++;
                });
                List<review_packing_effect_filter> currentFilter = WmsAutoMapper.Mapper.Map<List<ReviewPackingEffectFilterEditDTO>, List<review_packing_effect_filter>>(effect_filters);
                _unitofWork.DataContext.review_packing_effect_filter.AddRange(currentFilter);
            }
            #endregion

            #region 约束条件
            // Uses the same replace pattern as the effect filters: delete, renumber from 1, stamp
            // the rule ID, then add.
            _repo.Delete<review_pack_constraint_filter>(d => d.REVIEW_PACKING_RULE_ID == _ruleData.REVIEW_PACKING_RULE_ID);
            if (constraint_filters != null && constraint_filters.Count > 0)
            {
                var curseq = 1m;
                constraint_filters.ForEach(r =>
                {
                    r.SEQ_NO = curseq;
                    r.REVIEW_PACKING_RULE_ID = _ruleData.REVIEW_PACKING_RULE_ID;
                    curseq++;
                });

                List<review_pack_constraint_filter> currentFilter = WmsAutoMapper.Mapper.Map<List<ReviewPackingConstraintFilterEditDTO>, List<review_pack_constraint_filter>>(constraint_filters);
                _unitofWork.DataContext.review_pack_constraint_filter.AddRange(currentFilter);
            }
            #endregion
            // The method returns true whenever no exception is thrown.
            _unitofWork.Commit();
            return true;
        }

        #endregion
    }
}
