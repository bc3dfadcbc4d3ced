/*
 * One method turns a module source description into a list of module infos.
 */
using SCM.WMS7.DTO.Api.Attachment;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Attachment.MouduleInfo
{
    public interface IMouduleInfo
    {
        List<ModuleInfo> GetMouduleInfo(ModuleSourceInfo moduleSourceInfo);
    }
}
