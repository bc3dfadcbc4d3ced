/*
 * Setter contract through which an implementer is handed an InboundInfoService; the parameter type
 * is that concrete class, not an interface.
 */
using Quantum.Infrastructure.Unity;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.GenerateLot;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasInboundInfoService
    {
        /// <summary>
        /// 设置数据
        /// </summary>
        /// <param name="inboundInfoService"></param>
        void SetInboundInfoService(InboundInfoService inboundInfoService);
    }
}
