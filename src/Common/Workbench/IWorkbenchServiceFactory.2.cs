/*
 * Factory creating an IWorkbenchService for a module and a type string.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Workbench
{
    /// <summary>
    /// 工作台服务工厂
    /// </summary>
    public interface IWorkbenchServiceFactory
    {
        IWorkbenchService CreateService(Module module, string type);
    }
}
