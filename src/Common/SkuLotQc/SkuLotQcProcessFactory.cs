/*
 * Keeps the IWmsWorkContext passed to its constructor in a private field and has no other member,
 * so constructing it only stores that context and nothing reads the field.
 */
using Nest;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Infrastructure;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Qc;
using SCM.WMS7.Service.Outbounds.WaveAndAllocatePick;

namespace SCM.WMS7.Service.Common.SkuLotQc
{
    /// <summary>
    /// 按sku批次入库工厂
    /// </summary>
    public  class SkuLotQcProcessFactory
    {
        IWmsWorkContext _unity;
        public SkuLotQcProcessFactory(IWmsWorkContext unity)
        {
            _unity = unity;
        }
    }
}
