using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorPickTaskInfoMode
{
    public partial class CalculatorPickTaskInfoModeBuilder
    {
        /// <summary>
        /// The pick-task modes, in the order a wave's pick tasks are calculated: every mode class of the tree (the
        /// whole-LPN mode through ResolveWholeLpn, so an override type replaces it), grouped by the group each mode
        /// declares, the groups in the order of CalculatorGroup (high priority first, the piece replenishment modes
        /// last), whole-LPN before whole-case and whole-case before piece within a group.
        /// </summary>
        public static List<CalculatorPickTaskInfoGroup> GetAllPickTaskModes(IWmsWorkContext unity, List<string> skuIds, string ownerId, Dictionary<CalculatorPickTaskInfoModeType, Type> overrideTypes)
        {
            var modes = new List<CalculatorPickTaskInfoModeAbstrator>
            {
                new CalculatorPickTaskInfoHighPriorityWholeCaseMode(unity),
                new CalculatorPickTaskInfoHighPriorityPieceMode(unity),
                ResolveWholeLpn(unity, overrideTypes),
                new CalculatorPickTaskInfoWholeCaseMode(unity),
                new CalculatorPickTaskInfoUncompletedRepWholeCaseMode(unity),
                new CalculatorPickTaskInfoExcceedRepPickWholeCaseMode(unity),
                new CalculatorPickTaskInfoPieceMode(unity),
                new CalculatorPickTaskInfoUncompletedRepPieceMode(unity),
                new CalculatorPickTaskInfoExcceedRepPickPieceCaseMode(unity)
            };
            return modes.GroupBy(n => n.Group)
                .OrderBy(n => n.Key)
                .Select(n => new CalculatorPickTaskInfoGroup(n.ToList()))
                .ToList();
        }

        /// <summary>
        /// The implementation of one pick-task mode: the override type given for it (created with the work context),
        /// else the default whole-LPN mode (CalculatorPickTaskInfoWholeLpnDefaultMode; WholeLpn is the one mode type).
        /// </summary>
        static CalculatorPickTaskInfoModeAbstrator ResolvePickTaskMode(IWmsWorkContext unity, CalculatorPickTaskInfoModeType modeType, Dictionary<CalculatorPickTaskInfoModeType, Type> overrideTypes)
        {
            if (overrideTypes != null && overrideTypes.TryGetValue(modeType, out var type) && type != null)
            {
                return (CalculatorPickTaskInfoModeAbstrator)Activator.CreateInstance(type, unity);
            }
            return new CalculatorPickTaskInfoWholeLpnDefaultMode(unity);
        }
    }
}
