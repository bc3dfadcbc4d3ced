// Stand-in for another system of the suite: the cloud tenant service's proxy
// (SCM.Contract.Cloud.IService.Proxy), which can't be had. It answers from the tenants that the host's
// settings list (SCM.StandIns.SuiteSettings): one workstation per tenant and system it works with.
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Cloud.DTO;
using SCM.StandIns;

namespace SCM.Contract.Cloud.IService.Proxy
{
    public class TenantServiceProxy
    {
        private static readonly TenantServiceProxy Instance = new TenantServiceProxy();

        public static TenantServiceProxy GetInstance()
        {
            return Instance;
        }

        public List<DTO_USER_WORKSTATIONS_INFO> GetWorkStations(SearchParameters searchParameters)
        {
            var stations = SuiteSettings.Tenants.SelectMany(t => (t.Systems != null && t.Systems.Count > 0 ? t.Systems : new List<string> { "WMS" }).Select(s => new DTO_USER_WORKSTATIONS_INFO
            {
                TT_ID = t.TTID,
                TT_NAME = t.Name,
                SYS_ID = s
            }));
            return SearchFilter.Apply(stations, searchParameters);
        }
    }
}
