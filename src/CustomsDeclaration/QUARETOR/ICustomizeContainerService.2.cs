/*
 * Extends IContainerService with Init by container id and with start hooks for receiving and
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
