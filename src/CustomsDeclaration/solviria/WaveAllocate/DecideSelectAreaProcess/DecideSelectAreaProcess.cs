/*
 * Chooses which set of areas to allocate from. Area infos go through three steps. First,
 * SelectAreaProcessor lists the smallest area combinations that cover every SKU. Next,
 * CalcSelectAreaInfosProcessor fills in each combination's data. Finally, WeigtsSelect scores the
 * combinations with AreaWeightProcessor and picks one. The overload that takes append infos also
 * groups and calculates those, then lets AppendAreaProcessor combine them with the first choice,
 * using WeigtsSelect as its selector. Priority areas are kept in a field, so they carry over into
 * later calls that do not set them.
 */
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.DecideSelectAreaProcess
{
    /// <summary>
    /// 选区过程
    /// </summary>
    public class DecideSelectAreaProcess
    {
        SelectAreaProcessor selectAreaProcessor;
        CalcSelectAreaInfosProcessor calcAreaInfoProcessor;
        AreaWeightProcessor areaWeightProcessor;
        AppendAreaProcessor appendAreaProcessor;

        /// <summary>
        /// 优先的库区
        /// </summary>
        List<string> priorityAreaIds = new List<string>();

        public DecideSelectAreaProcess(SelectAreaProcessor selectAreaProcessor, CalcSelectAreaInfosProcessor calcAreaInfoProcessor
            , AreaWeightProcessor areaWeightProcessor, AppendAreaProcessor appendAreaProcessor)
        {
            this.selectAreaProcessor = selectAreaProcessor;
            this.calcAreaInfoProcessor = calcAreaInfoProcessor;
            this.areaWeightProcessor = areaWeightProcessor;
            this.appendAreaProcessor = appendAreaProcessor;
        }

        /// <summary>
        /// 选区
        /// </summary>
        /// <param name="areaInfos"></param>
        /// <param name="appendAreaInfos"></param>
        /// <returns></returns>
        public AreaGroupResult SelectArea(List<AreaAllocateInfo> areaInfos
            , List<AreaAllocateInfo> appendAreaInfos)
        {
            var areaResults = SelectArea(areaInfos);
            return SelectAppendArea(areaResults, appendAreaInfos);
        }

        /// <summary>
        /// 选区
        /// </summary>
        /// <param name="areaInfos"></param>
        /// <param name="priorityAreaIds"></param>
        /// <returns></returns>
        public AreaGroupResult SelectArea(List<AreaAllocateInfo> areaInfos, List<string> priorityAreaIds)
        {
            // Stored on the instance, so the other public overload keeps using the last stored
            // list.
            this.priorityAreaIds = priorityAreaIds ?? new List<string>();
            return SelectArea(areaInfos);
        }

        /// <summary>
        /// 选区
        /// </summary>
        /// <param name="areaInfos"></param>
        /// <returns></returns>
        private AreaGroupResult SelectArea(List<AreaAllocateInfo> areaInfos)
        {
            var areaResults = selectAreaProcessor.Group(areaInfos);
            calcAreaInfoProcessor.Calcuator(areaResults);
            return WeigtsSelect(areaResults);
        }

        /// <summary>
        /// 选取结果
        /// </summary>
        /// <param name="areaResult"></param>
        /// <returns></returns>
        private AreaGroupResult WeigtsSelect(SelectAreaResult areaResult)
        {
            //没有库区
            if (areaResult.Groups.Count <= 0)
            {
                // With no groups, FirstOrDefault returns null, so an empty result with an empty
                // AreaIds list is returned.
                var areaId = areaResult.Groups.FirstOrDefault();
                if (areaId == null)
                {
                    areaId = new AreaGroupResult();
                    areaId.AreaIds = new List<string>();
                }

                return areaId;
            }

            for (int i = 0; i < areaResult.Groups.Count; i++)
            {
                //计算库区的分数
                areaWeightProcessor.Calcuator(areaResult.Groups[i]);
            }

            // OrderBy is stable, so the later sort by Weights decides the choice and the count of
            // priority areas only breaks ties. For example, if two groups both weigh 5, the one
            // containing more priority areas is chosen.
            return areaResult.Groups.OrderByDescending(n => n.AreaIds.Intersect(priorityAreaIds).Count()).OrderByDescending(n => n.Weights).First();
        }

        /// <summary>
        /// 选区结果，新增库区
        /// </summary>
        /// <param name="areaResults"></param>
        /// <param name="appendAreaInfos"></param>
        /// <returns></returns>
        private AreaGroupResult SelectAppendArea(AreaGroupResult areaResults, List<AreaAllocateInfo> appendAreaInfos)
        {
            var appendAreaResult = selectAreaProcessor.Group(appendAreaInfos);
            calcAreaInfoProcessor.Calcuator(appendAreaResult);
            // WeigtsSelect is passed in so that appended groups are weighed with the same
            // priority-aware rule.
            return appendAreaProcessor.Append(areaResults, appendAreaResult, WeigtsSelect);
        }
    }
}
