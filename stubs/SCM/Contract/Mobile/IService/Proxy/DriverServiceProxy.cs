// Stand-in for another system of the suite: the mobile service's driver proxy
// (SCM.Contract.Mobile.IService.Proxy), which can't be had. It answers from the drivers kept in
// SCM.StandIns.SuiteStore.
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.Mobile.DTO.Query;
using SCM.StandIns;

namespace SCM.Contract.Mobile.IService.Proxy
{
    public class DriverServiceProxy
    {
        private static readonly DriverServiceProxy Instance = new DriverServiceProxy();

        public static DriverServiceProxy GetInstance()
        {
            return Instance;
        }

        public List<DriverMstQueryDTO> GetAllDriverMstByQueryList(ref SearchParameters searchParameters)
        {
            return SearchFilter.Apply(SuiteStore.All<DriverMstQueryDTO>(), searchParameters);
        }
    }
}
