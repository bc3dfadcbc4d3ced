/*
 * Repository for consumables_match_rule_setting entities, built on RepositoryBaseExtend so all of
 * its data access comes from the base class.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;

namespace SCM.WMS7.Service.Common.Repository
{
    public class ConsumablesMatchRuleSettingRepository : RepositoryBaseExtend<consumables_match_rule_setting>,
        IConsumablesMatchRuleSettingRepository
    {
        /// <summary>
        /// Forwards all three dependencies to the base constructor unchanged and adds no setup.
        /// </summary>
        public ConsumablesMatchRuleSettingRepository(BaseService fillService, CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
