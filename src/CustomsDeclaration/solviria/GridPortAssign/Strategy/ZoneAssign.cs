/*
 * Assigns a grid port to each area's result row in a wave and writes that port onto the wave's
 * pick tasks. Calculator runs a fixed sequence. It marks each row's UDF1 as "N" and collects the
 * rows' area ids. It loads and sorts every port in those areas once into allPorts, then gives each
 * row the first port of its own area. Next it applies the rule's ASSIGN_PORT_RESULT check, and
 * finally it copies each assigned port onto the matching wave_pick_task rows. The areaIds and
 * allPorts fields carry state between these steps, and subclasses that override CalculatorPortId
 * or GetPorts read them.
 */
using FENLARIA.WMS7.Service.Common.GridPortAssign.Strategy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Wms7 = SCM.WMS7;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.GridPortAssign.Strategy;
using SCM.WMS7.Service.Common.GridPortAssign;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.GridPortAssign.Strategy
{
    public class ZoneAssign : GridPortAssignSequenceStrategy
    {
        /// <summary>
        /// Area ids of the current rows, set by SetAreaIds; SetAllPorts filters ports by this list.
        /// </summary>
        protected List<string> areaIds;
        /// <summary>
        /// Sorted ports of all current areas, loaded once per Calculator call; GetPorts filters
        /// this list instead of querying again.
        /// </summary>
        protected List<grid_port> allPorts;

        public ZoneAssign(CrudRepositoryBase repo) : base(repo)
        {
        }

        protected void SetAreaIds(List<AssignGridPortResult> data)
        {
            areaIds = data.Select(n => n.AreaId).ToList();
        }

        public override void Calculator(List<AssignGridPortResult> data)
        {
            FillGroupField(data);
            // SetAreaIds must come before SetAllPorts, whose filter reads areaIds, and SetAllPorts
            // must come before CalculatorPortId, whose GetPorts reads allPorts.
            SetAreaIds(data);
            SetAllPorts();
            CalculatorPortId(data);
            CheckPortQtyEnough(data);
            SetTaskGridPort(data);
        }

        private void FillGroupField(List<AssignGridPortResult> data)
        {
            foreach (var task in data)
            {
                if (task.UDF == null)
                {
                    task.UDF = new UDFSettingDTO();
                }
                task.UDF.UDF1 = "N";
            }
        }

        /// <summary>
        /// Each row is handled alone as a one-element list, so GetPorts sees only that row's area.
        /// </summary>
        protected virtual void CalculatorPortId(List<AssignGridPortResult> data)
        {
            foreach (var task in data)
            {
                var tempData = new List<AssignGridPortResult> { task };
                var ports = GetPorts(tempData);
                DoCalculator(tempData,ports);
            }
        }

        protected override void DoCalculator(List<AssignGridPortResult> data, List<grid_port> ports)
        {
            // With no ports the row's GridPortId is left unchanged, and CheckPortQtyEnough then
            // judges whether that is allowed.
            if(ports.Count == 0)
            {
                return;
            }
            // index stays 0, so every row in data gets the first port of the sorted list; with
            // ports [P1, P2] and two rows, both rows get P1.
            var index = 0;
            foreach (var task in data)
            {
                task.GridPortId = ports[index].GRID_PORT_ID;
            }
        }

        private void SetAllPorts()
        {
            allPorts = Sort(GetPorts(n=>areaIds.Contains(n.GRID_PORT_AREA_ID)));
        }

        protected override List<grid_port> GetPorts(List<AssignGridPortResult> data)
        {
            // First throws on an empty list; CalculatorPortId always passes exactly one row.
            var areaId = data.First().AreaId;
            return allPorts.Where(n => areaId == n.GRID_PORT_AREA_ID).ToList();
        }

        protected void CheckPortQtyEnough(List<AssignGridPortResult> data)
        {
            // Under 强制放行 the check fails only when no row got a port at all.
            if(Rule.ASSIGN_PORT_RESULT == EnumExtensions.OrdinalCode(Wms7.DTO.Enum.AssignPortResult.强制放行))
            {
                if (!data.Any(n => !string.IsNullOrEmpty(n.GridPortId)))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                        string.Format(
                            C.R("{0}[{1}]行号[{2}]符合条件的格口数量为0"),
                            C.R("GRID_PORT_RULE_ID"),
                            Rule.GRID_PORT_RULE_ID,
                            Rule.LINE_ID));
                }
            }
            // Under 阻断 the check fails when any row lacks a port; for example, 3 rows with 2
            // ported report 2 against 3.
            if (Rule.ASSIGN_PORT_RESULT == EnumExtensions.OrdinalCode(Wms7.DTO.Enum.AssignPortResult.阻断))
            {
                if (data.Any(n => string.IsNullOrEmpty(n.GridPortId)))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(
                        string.Format(
                            C.R("{0}[{1}]行号[{2}]符合条件的格口数量[{3}]不足[{4}]"),
                            C.R("GRID_PORT_RULE_ID"),
                            Rule.GRID_PORT_RULE_ID,
                            Rule.LINE_ID,
                            data.Count(n => !string.IsNullOrEmpty(n.GridPortId)),
                            data.Count));
                }
            }
        }

        protected void SetTaskGridPort(List<AssignGridPortResult> data)
        {
            var waveId = data.First().WaveId;
            // ToDictionary throws if two rows share an AreaId, so each area must appear only once
            // in data.
            Dictionary<string, AssignGridPortResult> dataAreaGroups = data.ToDictionary(n => n.AreaId, n => n);
            // Only areas that received a port are written back; this local list shadows the
            // areaIds field.
            var areaIds = data.Where(n => !string.IsNullOrEmpty(n.GridPortId)).Select(n => n.AreaId).ToList();
            // Only the first row's WaveId is used, and tasks whose UDF1 is already filled keep
            // their value.
            foreach (var task in Repo.GetByQuery<wave_pick_task>(n => n.WAVE_ID == waveId && areaIds.Contains(n.PICK_AREA) && string.IsNullOrEmpty(n.WAVE_PICK_TASK_UDF1), true, false))
            {
                task.WAVE_PICK_TASK_UDF1 = dataAreaGroups[task.PICK_AREA].GridPortId;
            }
        }
    }
}
