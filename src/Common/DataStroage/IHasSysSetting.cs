/*
 * Lets an implementer receive a CacheSysSetting instance through SetSysSetting.
 */
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasSysSetting
    {
        void SetSysSetting(CacheSysSetting sysSetting);
    }
}
