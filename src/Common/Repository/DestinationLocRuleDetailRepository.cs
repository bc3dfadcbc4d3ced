/*
 * Repository for destination_loc_rule_detail entities, built on RepositoryBaseExtend so all of its
 * data access comes from the base class.
 */
using SCM.WMS7.Service.Common.Cache.Rule;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;

namespace SCM.WMS7.Service.Common.Repository
{
    public class DestinationLocRuleDetailRepository : RepositoryBaseExtend<destination_loc_rule_detail>,
        IDestinationLocRuleDetailRepository
    {
        /// <summary>
        /// Forwards the fill service, CRUD repository and unit of work to the base constructor
        /// unchanged and adds no setup.
        /// </summary>
        public DestinationLocRuleDetailRepository(BaseService fillService, CrudRepositoryBase repo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(fillService, repo, unitOfWork)
        {
        }
    }
}
