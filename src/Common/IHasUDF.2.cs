/*
 * Exposes a read-only UDFSettingDTO through the UDF property.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common
{
    public interface IHasUDF
    {
        UDFSettingDTO UDF { get; }
    }
}
