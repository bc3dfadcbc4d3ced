/*
 * Setter contract through which an implementer is handed a CacheSysSetting.
 */
using Quantum.Infrastructure.Unity;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    /// <summary>
    /// 系统设置
    /// </summary>
    public interface IHasSysSetting
    {
        void SetSysSetting(CacheSysSetting sysSetting);
    }
}
