/*
 * Lets an implementer receive an InboundInfoService instance through SetInboundInfoService.
 */
namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasInboundInfoService
    {
        void SetInboundInfoService(InboundInfoService inboundInfoService);
    }
}
