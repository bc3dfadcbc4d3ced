/*
 * Declares a provider that lists ModuleInfo entries for a ModuleSourceInfo. A factory picks the
 * provider from that same ModuleSourceInfo, so one source value both selects the provider and
 * feeds it.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api.Attachment;

namespace SCM.WMS7.Service.Common.Attachment.MouduleInfo
{
    /// <summary>
    /// 附件模块信息
    /// </summary>
    public interface IMouduleInfo
    {
        /// <summary>
        /// 获取附件模块信息
        /// </summary>
        /// <param name="moduleSourceInfo"></param>
        /// <returns></returns>
        List<ModuleInfo> GetMouduleInfo(ModuleSourceInfo moduleSourceInfo);
    }
    
    public interface IMouduleInfoFactory
    {
        IMouduleInfo CreateMouduleInfoProvide(ModuleSourceInfo moduleSourceInfo);
    }
}
