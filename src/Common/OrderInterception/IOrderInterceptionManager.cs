/*
 * Order interception extended with an Init that takes a Module.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.OrderInterception
{
    public interface IOrderInterceptionManager : IOrderInterception
    {
        void Init(Module module);
    }
}
