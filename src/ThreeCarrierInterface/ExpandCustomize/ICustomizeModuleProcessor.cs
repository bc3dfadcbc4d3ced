/*
 * Init takes CustomizeModuleInfo and the parameterless Execute returns CustomizeAreaPrintInfo, so
 * Execute depends on what Init set.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.ThreeCarrierInterface.ExpandCustomize
{
    /// <summary>
    /// 定制模块处理接口
    /// </summary>
    public interface ICustomizeModuleProcessor
    {
        void Init(CustomizeModuleInfo customizeModuleInfo);

        CustomizeAreaPrintInfo Execute();
    }
}
