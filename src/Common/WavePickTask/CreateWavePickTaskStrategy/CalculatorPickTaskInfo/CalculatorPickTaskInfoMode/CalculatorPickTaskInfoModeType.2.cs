/*
 * Enum of pick task info calculation modes; its single member WholeLpn carries a Description
 * attribute.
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
