/*
 * Declares a single call that returns a VersionDto.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    public interface IVersionService
    {
        VersionDto GetVersion();
    }
}
