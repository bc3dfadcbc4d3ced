using Quantum.Framework;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.HandingSet;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup
{
    /// <summary>
    /// 我要备货量计算
    /// </summary>
    public class CalculatorTaskNewSkuGroup : CalculatorTaskWholeCaseGroup
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">unity对象</param>
        public CalculatorTaskNewSkuGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 获取当前组的逻辑：进行匹配的逻辑
        /// </summary>
        protected override bool IsCurrentGroup(WavePickTaskInfo detail)
            => detail.Mode == WavePickTaskMode.NewSku;
    }
}
