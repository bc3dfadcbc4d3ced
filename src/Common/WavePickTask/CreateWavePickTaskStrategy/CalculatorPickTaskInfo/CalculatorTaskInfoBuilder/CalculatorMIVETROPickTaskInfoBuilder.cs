using System.Collections.Generic;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using static SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroup.CalculatorTaskWholeCaseGroup;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    /// <summary>
    /// 定制计算器构造器
    /// </summary>
    public class CalculatorMIVETROPickTaskInfoBuilder : ICalculatorTaskInfoBuilder
    {
        /// <summary>
        /// 分组标识和库存对象Map
        /// </summary>
        private Dictionary<string, List<vinventory>> groupKeyInvMap;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="groupKeyInvMap">分组标识和库存对象Map</param>
        public CalculatorMIVETROPickTaskInfoBuilder(Dictionary<string, List<vinventory>> groupKeyInvMap)
            => this.groupKeyInvMap = groupKeyInvMap;

        /// <summary>
        /// The standard calculator chain, its stock per group key taken from the map given.
        /// </summary>
        public CalculatorPickTaskInfoAbstrator CreateInstance(IWmsWorkContext unity, List<v_shipping_list> orders, wave wave, wave_template waveTemplate)
        {
            return new CalculatorPickTaskInfoBuilder().CreateInstance(unity, orders, wave, waveTemplate, groupKeyInvMap);
        }
    }
}
