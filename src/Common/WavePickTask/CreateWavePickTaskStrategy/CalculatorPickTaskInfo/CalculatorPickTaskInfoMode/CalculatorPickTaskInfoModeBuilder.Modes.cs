using System;
using System.Collections.Generic;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public partial class CalculatorPickTaskInfoModeBuilder
    {
        /// <summary>
        /// The pick-task modes, in the order a wave's pick tasks are calculated, for the SKUs and owner given. The
        /// mode table (which modes, in which order, for which owner) is not in the tree, so a call refuses.
        /// </summary>
        public static List<CalculatorPickTaskInfoGroup> GetAllPickTaskModes(IWmsWorkContext unity, List<string> skuIds, string ownerId, Dictionary<CalculatorPickTaskInfoModeType, Type> overrideTypes)
        {
            throw new NotSupportedException("CalculatorPickTaskInfoModeBuilder.GetAllPickTaskModes is not in this tree.");
        }

        /// <summary>
        /// The implementation of one pick-task mode (an override type when one is given). Which class serves each mode
        /// by default is not in the tree, so a call refuses.
        /// </summary>
        static CalculatorPickTaskInfoModeAbstrator ResolvePickTaskMode(IWmsWorkContext unity, CalculatorPickTaskInfoModeType modeType, Dictionary<CalculatorPickTaskInfoModeType, Type> overrideTypes)
        {
            throw new NotSupportedException("CalculatorPickTaskInfoModeBuilder.ResolvePickTaskMode is not in this tree.");
        }
    }
}
