/*
 * Reports the system name and version string, using an empty string when the environment gives no
 * version, so SysVersion is never null.
 */
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Version
{
    public class VersionService : IVersionService
    {
        public VersionService()
        {

        }

        public VersionDto GetVersion()
        {
            var version = new VersionDto
            {
                SysName = "WMS",
                SysVersion = ServiceEnvironment.GetVersionString() ?? ""
            };
            return version;
        }
    }
}
