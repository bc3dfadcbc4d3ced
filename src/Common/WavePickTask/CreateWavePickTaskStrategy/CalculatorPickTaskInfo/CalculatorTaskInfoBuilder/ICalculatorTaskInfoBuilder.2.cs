/*
 * Builder returning a CalculatorPickTaskInfoAbstrator from the work context, shipping list rows, a
 * wave and a wave template.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    public interface ICalculatorTaskInfoBuilder
    {
        CalculatorPickTaskInfoAbstrator CreateInstance(IWmsWorkContext unity, List<v_shipping_list> orders, wave wave, wave_template waveTemplate);
    }
}
