using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit.ThreeCarrierInterface.ExpandCustomize;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.ThreeCarrierInterface.ExpandCustomize
{
    /// <summary>
    /// 自定义模块接口处理器
    /// </summary>
    public interface ICustomizeModuleProcessor
    {
        /// <summary>
        /// 处理器初始化
        /// </summary>
        /// <param name="customizeModuleInfo">模块数据</param>
        void Init(CustomizeModuleInfo customizeModuleInfo);

        /// <summary>
        /// 处理
        /// </summary>
        CustomizeAreaPrintInfo Execute();
    }
}
