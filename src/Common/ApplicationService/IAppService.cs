/*
 * Exposes a UnitOfWork and a UnitOfWorkWrap, both over scmwmsContext and both get-only.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 简单应用服务
    /// </summary>
    public interface IAppService
    {
        UnitOfWork<scmwmsContext> UnitOfWork { get; }
        UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get; }
    }
}
