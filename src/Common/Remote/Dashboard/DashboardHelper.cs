using System;
using Quantum.FrameWorkCore.JsonEx;
using SCM.StandIns;

namespace SCM.WMS7.Service.Common.Remote.Dashboard
{
    /// <summary>
    /// Pushes data to the dashboard (the front end's display), which is outside this service: each push is kept,
    /// in order, in SCM.StandIns.SuiteStore (System "Dashboard").
    /// </summary>
    public static class DashboardHelper
    {
        /// <summary>Pushes the outbound dashboard data; log gets a line with what was sent.</summary>
        public static void SendWmsDashboardOutBound(object data, Action<string> log)
        {
            SuiteStore.Put(new SuiteSentData { System = "Dashboard", Action = nameof(SendWmsDashboardOutBound), Data = data, Time = DateTime.Now });
            log?.Invoke("Dashboard outbound data sent: " + JsonConvert.JsonSerializer(data));
        }
    }
}
