/*
 * Applies a UDFSettingDTO to the implementing entity through UpdateUdf.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Repository
{
    public interface IUdfEntity
    {
        void UpdateUdf(UDFSettingDTO udfSetting);
    }
}
