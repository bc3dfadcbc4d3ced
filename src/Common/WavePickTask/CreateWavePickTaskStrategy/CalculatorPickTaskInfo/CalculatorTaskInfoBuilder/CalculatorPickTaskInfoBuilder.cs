using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    /// <summary>
    /// 计算器类型构造
    /// </summary>
    public class CalculatorPickTaskInfoBuilder : ICalculatorTaskInfoBuilder
    {
        /// <summary>
        /// 按客户代配
        /// </summary>
        private bool IsDistributionByCustomer(wave_template template)
            => template.DISTRIBUTION_MODE == "20";
    }

}
