/*
 * SetUdf passes a UDFSettingDTO into the implementer and returns nothing.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 拥有UDF系统设置
    /// </summary>
    public interface IHasUdfSetting
    {
        void SetUdf(UDFSettingDTO udf);
    }
}
