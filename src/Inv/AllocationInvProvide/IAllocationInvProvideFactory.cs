using IWmsProcessInterface.V7.Outbound;
using Quantum.Framework.WebApp;
using Quantum.FrameWork;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Cache.Core;
using SCM.WMS7.Service.Common.Cache.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>
    /// 库存分配提供者工厂
    /// </summary>
    public interface IAllocationInvProvideFactory
    {

    }
}
