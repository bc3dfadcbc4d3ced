using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>
    /// 自定义字段
    /// </summary>
    public interface IUdfEntity
    {
        /// <summary>
        /// 添加UDF
        /// </summary>
        void UpdateUdf(UDFSettingDTO udfSetting);
    }
}
