/*
 * Extends ZoneAssign so that areas of the same AREA_TYPE share one port decision, driven by
 * per-type quantity thresholds. CalculatorPortId checks that every area has a type and groups the
 * areas by type. Each group is paired with its threshold, taken from SCD_UDF1 of the "AreaType"
 * system code, and with the wave's summed pick quantity over its areas. Groups at or above their
 * threshold each get the first port among their areas' ports, and the first of these becomes
 * firstPortId. Groups below their threshold reuse firstPortId, or compute their own port when none
 * exists yet. For example, with threshold 100, type A at 150 and type B at 40, A gets its port P1
 * and B's rows also get P1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.GridPortAssign.Strategy
{
    public partial class ZoneGroupAssign : ZoneAssign
    {
        private ILocationAreaRelatedData areaRelatedData;
        private SysCodeSetting sysCodeSetting;
        /// <summary>
        /// Port of the first group to receive one in the current CalculatorPortId call; it is reset
        /// at the start of that call so a previous call's port is not carried over.
        /// </summary>
        private string firstPortId;

        public ZoneGroupAssign(CrudRepositoryBase repo,
            ILocationAreaRelatedData areaRelatedData,
            SysCodeSetting sysCodeSetting) : base(repo)
        {
            this.areaRelatedData = areaRelatedData;
            this.sysCodeSetting = sysCodeSetting;
        }

        protected override List<grid_port> GetPorts(List<AssignGridPortResult> data)
        {
            // Unlike the base version, this collects ports from every area in the group, not just
            // the first row's area.
            var areaIds = data.Select(n => n.AreaId).ToList();
            return allPorts.Where(n => areaIds.Contains(n.GRID_PORT_AREA_ID)).ToList();
        }

        protected override void CalculatorPortId(List<AssignGridPortResult> data)
        {
            firstPortId = null;
            // Reads the areaIds field, which Calculator fills before calling this method.
            CheckAreaTypeEmpty(areaIds);
            // Tuples are (threshold, quantity, rows). Sorting by quantity descending before the
            // split keeps each bucket in descending order, so the largest over-threshold group
            // sets firstPortId.
            var result = GroupArea(data).OrderByDescending(n => n.Item2).GroupBy(n => n.Item2 >= n.Item1).ToDictionary(n => n.Key, n => n.ToList());
            var isContanisBigBoundary = result.ContainsKey(true);
            if (isContanisBigBoundary)
            {
                foreach (var areaGroup in result[true])
                {
                    CalculatorPortIdByAreaGroup(areaGroup.Item3);
                }
            }
            // Below-threshold groups run after all over-threshold ones so they can reuse the port
            // those groups recorded.
            if (result.ContainsKey(false))
            {
                foreach (var areaGroup in result[false])
                {
                    CalculatorPortIdUsingFirstPort(areaGroup.Item3, isContanisBigBoundary);
                }
            }
        }

        private void CheckAreaTypeEmpty(List<string> areaIds)
        {
            foreach(var areaId in areaIds)
            {
                // Register precedes each Get so that the record read belongs to this area id.
                areaRelatedData.Register(areaId);
                if (string.IsNullOrEmpty(areaRelatedData.Get().AREA_TYPE))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                         string.Format(
                             C.R("{0}[{1}]{2}不能为空"),
                             C.R("AREA_ID"),
                             areaId,
                             C.R("AREA_TYPE")));
                }
            }
        }

        private List<Tuple<decimal, decimal, List<AssignGridPortResult>>> GroupArea(List<AssignGridPortResult> data)
        {
            var areaGroups = areaIds.Select(n =>
            {
                areaRelatedData.Register(n);
                return areaRelatedData.Get();
            }).ToList().GroupBy(n => n.AREA_TYPE).ToDictionary(n => n.Key, n => n.ToList());
            var areaTypeIds = areaGroups.Keys.ToList();
            sysCodeSetting.SetType("AreaType");
            // Keeps only the AreaType code details whose SYS_CODE matches an area type present in
            // this wave.
            var boundaries = sysCodeSetting.Details.Where(n => areaTypeIds.Contains(n.SYS_CODE)).ToList();
            CheckAreaTypeSettingExists(boundaries, areaTypeIds);
            CheckBoundariesQtyValid(boundaries);
            Dictionary<string, AssignGridPortResult> dataAreaGroups = data.ToDictionary(n => n.AreaId, n => n);
            Dictionary<string, decimal> areaTaskQtys = GetAreaTaskQtys(data.First().WaveId);
            // decimal.Parse depends on CheckBoundariesQtyValid having rejected empty and
            // non-numeric thresholds. Indexing areaTaskQtys throws KeyNotFoundException for an
            // area that has no pick tasks in this wave.
            return areaGroups.Select(n => new Tuple<decimal, decimal, List<AssignGridPortResult>>(
                decimal.Parse(boundaries.First(m => m.SYS_CODE == n.Key).SCD_UDF1),
                n.Value.Sum(m=>areaTaskQtys[m.AREA_ID]),
                n.Value.Select(m => dataAreaGroups[m.AREA_ID]).ToList())).ToList();
        }

        /// <summary>
        /// The wave's pick-task quantity per area: SUM_QTY of its wave_pick_task rows, by PICK_AREA.
        /// </summary>
        private Dictionary<string, decimal> GetAreaTaskQtys(string waveId)
        {
            // Grouping and summing are part of the query; ToList materializes the sums before
            // ToDictionary builds the map in memory.
            return Repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == waveId, false)
                .GroupBy(n => n.PICK_AREA)
                .Select(n => new { AREA_ID = n.Key, QTY = n.Sum(m => m.SUM_QTY) })
                .ToList()
                .ToDictionary(n => n.AREA_ID, n => n.QTY);
        }

        private void CheckAreaTypeSettingExists(List<sys_code_detail> boundaries,List<string > areaTypeIds)
        {
            // Fewer matching details than types means at least one type has no threshold, and the
            // missing types are named in the message.
            if (boundaries.Count < areaTypeIds.Count)
            {
                var unExist = areaTypeIds.Except(boundaries.Select(n => n.SYS_CODE)).ToList();
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                         string.Format(
                             C.R("{0}[{1}]未设置阈值"),
                             C.R("AREA_TYPE"),
                             unExist.Plain()));
            }
        }

        private void CheckBoundariesQtyValid(List<sys_code_detail> boundaries)
        {
            decimal num;
            foreach (var boundary in boundaries)
            {
                if (string.IsNullOrEmpty(boundary.SCD_UDF1))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                         string.Format(
                             C.R("{0}[{1}]阈值设置为空"),
                             C.R("AREA_TYPE"),
                             boundary.SYS_CODE));
                }
                // num serves only as the parse target; the value is parsed again in GroupArea.
                if (!decimal.TryParse(boundary.SCD_UDF1,out num))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                         string.Format(
                             C.R("{0}[{1}]阈值[{2}]设置不是数字"),
                             C.R("AREA_TYPE"),
                             boundary.SYS_CODE,
                             boundary.SCD_UDF1));
                }
            }
        }

        private void CalculatorPortIdByAreaGroup(List<AssignGridPortResult> data)
        {
            var ports = GetPorts(data);
            DoCalculator(data, ports);
            // Records this group's port as the shared one when no port has been recorded yet.
            SetFirstPortId(data);
        }

        private void CalculatorPortIdUsingFirstPort(List<AssignGridPortResult> data, bool hasBigBoundary)
        {
            // With a recorded port, every row here takes it. Otherwise this group computes its own
            // port, and through SetFirstPortId that port becomes the one later below-threshold
            // groups reuse.
            if (!string.IsNullOrEmpty(firstPortId))
            {
                foreach (var task in data)
                {
                    task.GridPortId = firstPortId;
                }
            }
            else
            {
                CalculatorPortIdByAreaGroup(data);
            }
        }

        private void SetFirstPortId(List<AssignGridPortResult> data)
        {
            if (string.IsNullOrEmpty(firstPortId))
            {
                // If DoCalculator found no ports, the first row keeps its previous GridPortId; an
                // empty value leaves firstPortId unset, so the next group sets it.
                firstPortId = data.First().GridPortId;
            }
        }
    }
}
