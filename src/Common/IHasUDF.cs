/*
 * Implementers expose a get-only UDFSettingDTO named UDF.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 拥有UDF属性
    /// </summary>
    public interface IHasUDF
    {
        UDFSettingDTO UDF { get; }
    }
}
