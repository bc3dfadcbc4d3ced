/*
 * Replaces the stored contract warnings of the current rule. It deletes every
 * early_warning_result_contract row with the rule's id through the repository, then inserts each
 * new result with a fresh GUID through the unit of work.
 */
using SCM.WMS7.DTO.Enum.EarlyWarning;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.SaveResult
{
    public class SaveResultContract : ISaveResult
    {
        private readonly UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private readonly CrudRepositoryBase repo;
        private readonly ICacheEarlyWarningRuleRelatedData relatedData;

        public SaveResultContract(UnitOfWorkWrap<scmwmsContext> unitOfWork,
            CrudRepositoryBase repo,
            ICacheEarlyWarningRuleRelatedData relatedData)
        {
            this.unitOfWork = unitOfWork;
            this.repo = repo;
            this.relatedData = relatedData;
        }

        public void Save(IList<IEarlyWarningResult> results)
        {
            // Runs before the inserts, so the rule's earlier results do not mix with the new set.
            // The rule comes from the cache that the analysis processor registered in Init.
            repo.Delete<early_warning_result_contract>(x => x.EARLY_WARNING_RULE_ID == relatedData.Get().EARLY_WARNING_RULE_ID);
            foreach (var result in results)
            {
                var contract = result as early_warning_result_contract;
                contract.GUID = CommonMethod.GenerateGUID();
                unitOfWork.Insert(contract);
            }
        }
    }
}
