/*
 * Preallocate rule headers and their detail lines are queried, loaded for editing, saved, deleted
 * and searched here. Most calls pass straight to the base-data helper, keyed by the rule id for
 * headers and by the rule id plus line id for details. Deleting whole rules goes instead through
 * the CRUD repository and unit of work, then clears both entity caches.
 */
using Quantum.Framework;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using Quantum.Common;
using SCM.WMS7.Core;
using SCM.Contract.WMS7.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    internal class PreallocateRuleService : BaseService, SCM.WMS7.Service.IService.IPreallocateRuleService
    {
        /// <summary>
        /// Helper behind queries, edit-model loads, saves and detail deletes.
        /// </summary>
        private BaseDataServiceEx _baseDataEx;
        /// <summary>
        /// Repository used for the bulk rule delete and for paged search.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _crud;
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        private IWmsWorkContext _unity;

        public PreallocateRuleService(BaseDataServiceEx baseDataEx, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase crud, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork, IWmsWorkContext unity)
        {
            _baseDataEx = baseDataEx;
            _crud = crud;
            _unitofWork = unitofWork;
            _unity = unity;
        }
        #region FillData
        /// <summary>
        /// The common fill runs first with the work context, then the base-class fill runs on the
        /// same object.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData<T>(oraModel, _unity, false, true, null);
            base.AutoFillModelData((object)oraModel);
        }
        #endregion
        #region Query
        public List<PreallocateRuleQueryDTO> GetPreallocateRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<preallocate_rule, PreallocateRuleQueryDTO>(seachParameters, "", null, "PC");
        }
        public List<PreallocateRuleDetailQueryDTO> GetPreallocateRuleDetailQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<preallocate_rule_detail, PreallocateRuleDetailQueryDTO>(seachParameters, "", null, "PC");
        }
        #endregion

        #region edit
        public PreallocateRuleEditDTO GetPreallocateRuleEditDTOById(string PreallocateRuleId)
        {
            return _baseDataEx.GetEditModel<preallocate_rule, PreallocateRuleEditDTO>(new object[] { PreallocateRuleId});
        }

        /// <summary>
        /// Only the rule id and line id of the query DTO are used, as the composite key in that
        /// order.
        /// </summary>
        public PreallocateRuleDetailEditDTO GetPreallocateRuleDetailEditDTOById(PreallocateRuleDetailQueryDTO preallocateRuleDetailQueryDTO)
        {
            return _baseDataEx.GetEditModel<preallocate_rule_detail, PreallocateRuleDetailEditDTO>(new object[] { preallocateRuleDetailQueryDTO.PREALLOCATE_RULE_ID, preallocateRuleDetailQueryDTO.LINE_ID });
        }
        public bool SavePreallocateRule(PreallocateRuleEditDTO PreallocateRuleDto)
        {
            // Return is always true; failure can only surface as an exception from the save.
            _baseDataEx.SaveModel<preallocate_rule, PreallocateRuleEditDTO>(PreallocateRuleDto, new object[] { PreallocateRuleDto.PREALLOCATE_RULE_ID });
            return true;
        }
        public bool SavePreallocateRuleDetail(PreallocateRuleDetailEditDTO PreallocateRuleDetailDTO)
        {

            _baseDataEx.SaveModel<preallocate_rule_detail, PreallocateRuleDetailEditDTO>(PreallocateRuleDetailDTO, new object[] { PreallocateRuleDetailDTO.PREALLOCATE_RULE_ID, PreallocateRuleDetailDTO.LINE_ID });

            return true;
        }
        public bool DeletePreallocateRuleDetail(List<PreallocateRuleDetailQueryDTO> list)
        {
            // One keyed delete per item, so an empty list deletes nothing and still returns true.
            foreach (var preallocateRuleDetailQueryDTO in list)
            {
                _baseDataEx.Delete<preallocate_rule_detail>( new object[] { preallocateRuleDetailQueryDTO.PREALLOCATE_RULE_ID, preallocateRuleDetailQueryDTO.LINE_ID });
            }
            return true;
        }

        public bool DeletePreallocateRuleById(List<object[]> keyValues)
        {
            List<string> ids = new List<string>();
            // Example: keys [["R1"],["R2"]] give ids ["R1","R2"]. Only the first element of each
            // key array is read, so a null element throws here.
            for (int i = 0; i < keyValues.Count; i++)
            {
                ids.Add(keyValues[i][0].ToString());
            }
            // Details matching the ids are removed along with their headers, so no detail rows are
            // left for a deleted rule.
            _crud.Delete<preallocate_rule_detail>(d => ids.Contains(d.PREALLOCATE_RULE_ID));
            _crud.Delete<preallocate_rule>(d => ids.Contains(d.PREALLOCATE_RULE_ID));
            // Both deletes above are committed together in this single commit.
            _unitofWork.Commit(true);
            // Caches are cleared only after the commit, so reads that follow do not return the
            // deleted rules.
            CacheMethod.ClearCache<preallocate_rule>(true, null);
            CacheMethod.ClearCache<preallocate_rule_detail>(true, null);
            return true;
        }

        #endregion

        #region 查询QUERY
 
        /// <summary>
        /// 动态条件搜索接口
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        public List<preallocate_rule> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // The page of rules from the repository is wrapped in a search result and returned as
            // a plain list.
            SearchResult<preallocate_rule> result = new SearchResult<preallocate_rule>(this._crud.GetByPage<preallocate_rule>(searchParameters, "", false));
            return result.ToList<preallocate_rule>();
        }


        #endregion
    }
 
}
