/*
 * Provides create, read, update and delete operations for inventory count difference rule records
 * (inv_count_difference_rule). Each call is delegated to BaseDataServiceEx with the matching edit
 * or query DTO type. Saving first runs a required-field check and only then hands the DTO to the
 * shared save routine.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;


namespace SCM.WMS7.Service
{
    public class InvCountDiffRuleService : BaseService, IInvCountDiffRuleService
    {
        private BaseDataServiceEx _baseDataEx;
        private Quantum.Framework.IWmsWorkContext _unity;

        public InvCountDiffRuleService(BaseDataServiceEx baseDataEx, Quantum.Framework.IWmsWorkContext unity)
        {
            this._baseDataEx = baseDataEx;
            this._unity = unity;
        }

        /// <summary>
        /// Fills common model fields in two steps. The shared helper runs first with the injected
        /// work context, then the base service's own implementation runs on the already-filled
        /// model.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity);

            base.AutoFillModelData(oraModel);
        }

        public bool DeleteInvCountDiffRuleById(List<object[]> InvCountDiffRuleIDs)
        {
            // Each list element is one key given as an object array. The method returns true
            // whenever Delete returns without throwing, so failures surface only as exceptions.
            _baseDataEx.Delete<inv_count_difference_rule>(InvCountDiffRuleIDs);

            return true;
        }

        public InvCountDiffRuleEditDTO GetInvCountDiffRuleEditDTOById(string InvCountDiffRuleId)
        {
            return _baseDataEx.GetEditModel<inv_count_difference_rule, InvCountDiffRuleEditDTO>(InvCountDiffRuleId);
        }

        public List<InvCountDiffRuleQueryDTO> GetInvCountDiffRuleQueryDTOByParam(SearchParameters seachParameters)
        {
            return _baseDataEx.GetQueryModeList<inv_count_difference_rule, InvCountDiffRuleQueryDTO>(seachParameters);
        }

        public bool SaveInvCountDiffRule(InvCountDiffRuleEditDTO InvCountDiffRuleDto)
        {
            // Validation runs before SaveModel, so a DTO without a lot match dimension throws a
            // BusinessException and nothing is written.
            CheckRequired(InvCountDiffRuleDto);

            _baseDataEx.SaveModel<inv_count_difference_rule, InvCountDiffRuleEditDTO>(InvCountDiffRuleDto, InvCountDiffRuleDto.INVCOUNT_DIFF_RULE_ID);
            return true;
        }

        private void CheckRequired(InvCountDiffRuleEditDTO invCountDiffRuleDto)
        {
            if (string.IsNullOrEmpty(invCountDiffRuleDto.OVERAGE_LOT_MATCH_DIMENSION))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                    string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}不能为空"),
                    Quantum.FrameWorkCore.WebUI.C.R("OVERAGE_LOT_MATCH_DIMENSION")));
            }
        }
    }
}
