/*
 * Picks the whole-LPN calculator mode by handing its mode type and the caller's override map to
 * the shared ResolvePickTaskMode lookup.
 */
using System;
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Other;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public partial class CalculatorPickTaskInfoModeBuilder
    {
        /// <summary>
        /// 解析整箱拣摘模式
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="overrideTypes"></param>
        /// <returns></returns>
        static CalculatorPickTaskInfoModeAbstrator ResolveWholeLpn(IWmsWorkContext unity, Dictionary<CalculatorPickTaskInfoModeType, Type> overrideTypes)
        {
            // Passing overrideTypes through lets a caller swap in its own class for the WholeLpn
            // type.
            return ResolvePickTaskMode(unity, CalculatorPickTaskInfoModeType.WholeLpn, overrideTypes);
        }
    }
}
