/*
 * Repository for consumables_match_rule_detail entities, built on RepositoryBaseExtend so all of
 * its data access comes from the base class.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;

namespace SCM.WMS7.Service.Common.Repository
{
    public class ConsumablesMatchRuleDetailRepository : RepositoryBaseExtend<consumables_match_rule_detail>,
        IConsumablesMatchRuleDetailRepository
    {
        /// <summary>
        /// Forwards all three dependencies to the base constructor unchanged and adds no setup.
        /// </summary>
        public ConsumablesMatchRuleDetailRepository(BaseService fillService, CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
