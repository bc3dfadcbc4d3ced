/*
 * Holds the work context and the two unit-of-work objects passed to the constructor, and hands the
 * unit-of-work pair out through read-only getters. No other members are declared, so any query or
 * save made with this service goes through those two properties.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Setting.ABC;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ABCRuleAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public ABCRuleAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return unitOfWork;
            }
        }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }
    }
}
