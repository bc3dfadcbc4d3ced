/*
 * Exposes a unit of work over scmwmsContext, both directly and through a UnitOfWorkWrap.
 */
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public interface IAppService
    {
        UnitOfWork<scmwmsContext> UnitOfWork { get; }

        UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get; }
    }
}
