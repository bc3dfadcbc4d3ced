/*
 * Declares a single parameterless call that returns a VersionDto.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IVersionService
    {
        VersionDto GetVersion();
    }
}
