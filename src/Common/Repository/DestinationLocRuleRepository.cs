/*
 * Repository for destination_loc_rule entities, built on RepositoryBaseExtend so all of its data
 * access comes from the base class.
 */
using SCM.WMS7.Service.Common.Cache.Rule;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;

namespace SCM.WMS7.Service.Common.Repository
{
    public class DestinationLocRuleRepository : RepositoryBaseExtend<destination_loc_rule>, IDestinationLocRuleRepository
    {
        /// <summary>
        /// Forwards all three dependencies to the base constructor unchanged and adds no setup.
        /// </summary>
        public DestinationLocRuleRepository(BaseService fillService, CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
