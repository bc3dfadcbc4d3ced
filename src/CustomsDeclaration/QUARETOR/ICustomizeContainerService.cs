/*
 * Extends IContainerService for one container id, adding calls that begin receiving and begin
 * picking.
 */
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.QUARETOR
{
    public interface ICustomizeContainerService : IContainerService
    {
        void Init(string containerId);

        void BeginReceving();

        void BeginPick();
    }
}
