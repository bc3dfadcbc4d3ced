/*
 * Serves review packing rules through lookups, edit data, filter lists, rule-set query building
 * and deletion. Most readers work on the rule held in _ruleData, so SetRuleID or SetRule must be
 * called before GetReviewPackingRuleEditData, the filter getters, GetRuleFilter or the rule-string
 * methods. Each of these fetches the rule's effect or constraint filter rows by
 * REVIEW_PACKING_RULE_ID, ordered by SEQ_NO, and turns them into DTOs through the mapper, into a
 * QueryModel, or into a SQL where string. Deletion and the owner and paged lookups take their keys
 * as arguments and do not read _ruleData.
 */
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Quantum.Applications;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 复核装箱规则服务类
    /// </summary>
    public partial class ReviewPackingRuleService : BaseService, IReviewPackingRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private CrudRepositoryBase _repo;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;
        /// <summary>
        /// The rule this instance currently works on; SetRule and SetRuleID set it, and
        /// SaveRuleData replaces it.
        /// </summary>
        private review_packing_rule _ruleData;
        private DTO_LOGIN_USER_INFO _loginUser;
        private WHConfigQueryDTO _whModel;

        /// <summary>
        /// Made by the container: the work context, its data helper, repository and unit of work.
        /// </summary>
        public ReviewPackingRuleService(IWmsWorkContext unity)
        {
            _unity = unity;
            _baseDataEx = unity.Resolve<BaseDataServiceEx>();
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        /// <summary>
        /// Fetched from UserContext on first access and then cached for the life of this service
        /// instance.
        /// </summary>
        public DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = UserContext.GetLoginUser();
                }
                return _loginUser;
            }
        }

        /// <summary>
        /// Runs the CommonMethod fill first and the base class fill second, so where both assign
        /// the same field, the value from the base call is the one left.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        /// <summary>
        /// Only the first element of each key array is used, converted to a string, as a rule ID.
        /// Constraint filters and effect filters are deleted before the rules, so no filter row is
        /// left pointing at a removed rule, and one Commit follows. An empty list matches nothing
        /// and still returns true.
        /// </summary>
        public bool DeleteReviewPackingRuleById(List<object[]> keyValues)
        {
            var ids = new List<string>();
            for (var k = 0; k < keyValues.Count; k++)
            {
                ids.Add(keyValues[k][0].ToString());
            }
            _repo.Delete<review_pack_constraint_filter>(d => ids.Contains(d.REVIEW_PACKING_RULE_ID));
            _repo.Delete<review_packing_effect_filter>(d => ids.Contains(d.REVIEW_PACKING_RULE_ID));
            _repo.Delete<review_packing_rule>(d => ids.Contains(d.REVIEW_PACKING_RULE_ID));
            _unitofWork.Commit();
            return true;
        }

        /// <summary>
        /// 获取编辑框显示的数据
        /// </summary>
        /// <returns></returns>
        public ReviewPackingRuleEditDTO GetReviewPackingRuleEditData()
        {
            // Maps the current rule to the edit DTO. Filters are attached only when the mapping
            // yields an object, so a null result is returned as it is.
            var modelDto = WmsAutoMapper.Mapper.Map<review_packing_rule, ReviewPackingRuleEditDTO>(_ruleData);
            if (modelDto != null)
            {
                modelDto.EFFECT_FILTERS = this.GetReviewPackingEffectFilters<ReviewPackingEffectFilterEditDTO>();
                modelDto.CONSTRAINT_FILTERS = this.GetReviewPackingConstraintFilters<ReviewPackingConstraintFilterEditDTO>();
            }
            return modelDto;
        }

        /// <summary>
        /// 返回复核装箱规则+复核装箱规则适用条件+DTO
        /// </summary>
        /// <returns></returns>
        public List<T> GetReviewPackingEffectFilters<T>()
        {
            // The type parameter lets one query feed both the edit DTOs and the query DTOs used by
            // the rule-string methods.
            var data = _repo.GetQueryableByQuery<review_packing_effect_filter>(q => q.REVIEW_PACKING_RULE_ID == _ruleData.REVIEW_PACKING_RULE_ID).OrderBy(o => o.SEQ_NO).ToList();
            return WmsAutoMapper.Mapper.Map<List<review_packing_effect_filter>, List<T>>(data);
        }

        /// <summary>
        /// 返回复核装箱规则+复核装箱规则约束条件+DTO
        /// </summary>
        /// <returns></returns>
        public List<T> GetReviewPackingConstraintFilters<T>()
        {
            var data = _repo.GetQueryableByQuery<review_pack_constraint_filter>(q => q.REVIEW_PACKING_RULE_ID == _ruleData.REVIEW_PACKING_RULE_ID).OrderBy(o => o.SEQ_NO).ToList();
            return WmsAutoMapper.Mapper.Map<List<review_pack_constraint_filter>, List<T>>(data);
        }

        /// <summary>
        /// 获取查询条件
        /// </summary>
        /// <returns></returns>
        public QueryModel GetRuleFilter()
        {
            // Builds the query from the effect filters and appends the constraint filters' items
            // to it, so the returned model holds both sets, with the effect items first.
            var effectRuleSet = GetPackingEffectFilters().ToRuleSetValue().ToSearchQuery();
            effectRuleSet.Items.AddRange(GetPackingConstraintFilters().ToRuleSetValue().ToSearchQuery().Items);
            return effectRuleSet;
        }

        /// <summary>
        /// Returns entity rows rather than DTOs, which GetRuleFilter converts to rule-set values.
        /// </summary>
        private List<review_packing_effect_filter> GetPackingEffectFilters()
        {
            return _repo.GetQueryableByQuery<review_packing_effect_filter>(q => q.REVIEW_PACKING_RULE_ID == _ruleData.REVIEW_PACKING_RULE_ID).OrderBy(o => o.SEQ_NO).ToList();
        }

        private List<review_pack_constraint_filter> GetPackingConstraintFilters()
        {
            return _repo.GetQueryableByQuery<review_pack_constraint_filter>(q => q.REVIEW_PACKING_RULE_ID == _ruleData.REVIEW_PACKING_RULE_ID).OrderBy(o => o.SEQ_NO).ToList();
        }

        /// <summary>
        /// Turns each effect filter into a RuleSetValue, with SEQ_NO converted to an int sort ID,
        /// and returns the where clause built from these as a string. It returns null when the rule
        /// has no effect filters.
        /// </summary>
        public string GetEffectFilterRuleStr()
        {
            var ruleList = this.GetReviewPackingEffectFilters<ReviewPackingEffectFilterQueryDTO>();
            if (ruleList != null && ruleList.Any())
            {
                return QtRuleSet.BuildSqlWhereByRule(ruleList.Select(ruleItem => new RuleSetValue()
                {
                    FiledValue = ruleItem.FILTER_FIELD,
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.SEQ_NO)
                }).ToList()).ToString();
            }
            return null;
        }
        /// <summary>
        /// Applies the same conversion as GetEffectFilterRuleStr to the constraint filters, and
        /// returns null when there are none.
        /// </summary>
        public string GetConstraintFilterRuleStr()
        {
            var ruleList = this.GetReviewPackingConstraintFilters<ReviewPackingConstraintFilterQueryDTO>();
            if (ruleList != null && ruleList.Any())
            {
                return QtRuleSet.BuildSqlWhereByRule(ruleList.Select(ruleItem => new RuleSetValue()
                {
                    FiledValue = ruleItem.FILTER_FIELD,
                    Group = ruleItem.GROUP,
                    Logic = ruleItem.LOGIC,
                    Op = ruleItem.OPERATOR,
                    Val = ruleItem.FILTER_VALUE,
                    SortId = DataConver.GetInt(ruleItem.SEQ_NO)
                }).ToList()).ToString();
            }
            return null;
        }

        /// <summary>
        /// 获得货主所有启用的数据
        /// </summary>
        /// <returns></returns>
        public List<review_packing_rule> GetReviewPackingRuleByOwnerID(string ownerid)
        {
            // Matches the owner exactly and keeps only rows whose IS_ACTIVE is "Y"; any other
            // value, including null, is left out.
            List<review_packing_rule> result = _repo.GetByQuery<review_packing_rule>(q => q.OWNER_ID == ownerid && q.IS_ACTIVE == "Y");
            return result;
        }

        /// <summary>
        /// 分页查询返回dto
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<ReviewPackingRuleQueryDTO> GetReviewPackingRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            // Delegates paging and filtering to the base data helper, which maps the rule rows to
            // query DTOs; the remaining arguments are passed as fixed values.
            return _baseDataEx.GetQueryModeList<review_packing_rule, ReviewPackingRuleQueryDTO>(seachParameters, string.Empty, null, "PC");
        }
    }
}
