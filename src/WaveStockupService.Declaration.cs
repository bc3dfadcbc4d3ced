using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{

    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
    }
}
