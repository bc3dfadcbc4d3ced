/*
 * Lists pick task calculation modes. WholeLpn is the only one, and it is described as whole
 * pallet.
 */
using System.ComponentModel;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public enum CalculatorPickTaskInfoModeType
    {
        [Description("整托")]
        WholeLpn
    }
}
