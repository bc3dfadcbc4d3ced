/*
 * Lets a type be handed a UDFSettingDTO through SetUdf.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common
{
    public interface IHasUdfSetting
    {
        void SetUdf(UDFSettingDTO udf);
    }
}
