using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Outbound;
namespace SCM.WMS7.DTO._Core.EventTrigger
{
    /// <summary>
    /// Moves a wave on in its life cycle once its orders have changed (e.g. were shipped): the wave's
    /// status is brought up to date from its orders.
    /// </summary>
    public class WaveLifeCycleService
    {
        private readonly IWmsWorkContext _unity;

        public WaveLifeCycleService(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        public void WaveLifeCycle(string waveId, WHConfigQueryDTO wh)
        {
            _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(string.Empty, waveId, wh, _unity);
        }
    }
}
