/*
 * Picks a workbench service by module enum and type string.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Workbench
{
    public interface IWorkbenchServiceFactory
    {
        IWorkbenchService CreateService(Module module, string type);
    }
}
