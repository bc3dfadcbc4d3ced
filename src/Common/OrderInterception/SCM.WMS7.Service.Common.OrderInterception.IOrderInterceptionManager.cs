/*
 * Extends IOrderInterception with Init, which takes a Module value.
 */
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.OrderInterception
{
    public interface IOrderInterceptionManager : IOrderInterception
    {
        void Init(Module module);
    }
}
