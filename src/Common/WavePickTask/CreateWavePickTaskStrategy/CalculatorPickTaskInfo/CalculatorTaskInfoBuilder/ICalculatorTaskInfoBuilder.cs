/*
 * Declares a builder that returns a CalculatorPickTaskInfoAbstrator for one wave. It is given the
 * work context, the shipping list rows, the wave and its wave_template. The calculation object it
 * returns can therefore depend on any of these inputs.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    public interface ICalculatorTaskInfoBuilder
    {
        /// <summary>
        /// 创建算法实例
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="orders"></param>
        /// <param name="wave"></param>
        /// <param name="waveTemplate"></param>
        /// <returns></returns>
        CalculatorPickTaskInfoAbstrator CreateInstance(IWmsWorkContext unity, List<v_shipping_list> orders, wave wave, wave_template waveTemplate);
    }
}
