using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using FENLARIA.WMS7.DTO.Enum;
using FENLARIA.WMS7.DTO.Extensions;
using FENLARIA.WMS7.Model.Models;

namespace FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy
{
    /// <summary>
    /// 格口指派策略工厂
    /// </summary>
    public class GridPortAssignStrategyFactory : IGridPortAssignStrategyFactory
    {
        private IWmsWorkContext unity;
        public GridPortAssignStrategyFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
