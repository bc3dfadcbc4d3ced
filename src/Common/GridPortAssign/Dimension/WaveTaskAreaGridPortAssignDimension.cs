/*
 * Assigns grid ports per task area of one wave, producing one result for each distinct PICK_AREA
 * among the wave's pick tasks. Group validates the input first: if assignType is set it must be a
 * wave task, otherwise the rows must carry a wave id and all belong to one wave. It then reads the
 * area ids from wave_pick_task, loads them into the area cache, and throws a BusinessException for
 * any area the cache cannot return. RemoveAssinged drops results whose wave and area already have
 * an assignment. rule, assignType and repo come from GridPortAssignDimensionBaseNew.
 */
using FENLARIA.WMS7.Service.Common.GridPortAssign.Dimension;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions; 

namespace SCM.WMS7.Service.Common.GridPortAssign.Dimension
{
    /// <summary>
    /// 波次任务区维度播种墙&分配笼车 指派
    /// </summary>
    public partial class WaveTaskAreaGridPortAssignDimension : GridPortAssignDimensionBaseNew
    {
        private Cache.ILocationAreaRelatedData areaRelatedData;
        private Cache.ILocationAreaFillData areaFillData;

        public WaveTaskAreaGridPortAssignDimension(CrudRepositoryBase repo, Cache.ILocationAreaRelatedData areaRelatedData, Cache.ILocationAreaFillData areaFillData) : base(repo)
        {
            this.areaRelatedData = areaRelatedData;
            this.areaFillData = areaFillData;
        }
         

        protected override SCM.WMS7.DTO.Enum.GridPortAssignDimension Dimension => SCM.WMS7.DTO.Enum.GridPortAssignDimension.WAVE_TASK_AREA;
         

        /// <summary> 
        /// 通过订单装载波次和任务区，使用任务区匹配
        /// </summary>
        /// <param name="vorders"></param>
        /// <returns></returns>
        public override List<AssignGridPortResult> Group(List<v_shipping_list> vorders)
        {
            List<AssignGridPortResult> results = new List<AssignGridPortResult>();
            //1. 检查AssignType，如果有，只能处理波次级别，否则按照规则出组
            //2. 初始化，此时应关联出PICK_AREA
            //3. 检查PICK_AREA，如果存在，处理
            //5. 检查分区存在
            if (vorders.Count == 0)
            {
                return results;
            }
            // With assignType set, the single-wave checks are skipped and the first row's wave is
            // used as it is.
            if (assignType.HasValue)
            {
                CheckAssignType();
            }
            else
            {
                CheckHasWave(vorders);
                CheckWaveUnique(vorders);
            } 
            // Only the first row's wave matters. Orders of wave W1 whose pick tasks use areas A
            // and B give two results, (W1, A) and (W1, B), however many orders there are.
            var shippingOrder = vorders.First();
            var areaIds = GetAreaIds(shippingOrder.WAVE_ID);
            // The fill happens before CheckAreaExist looks the areas up one by one.
            PrepareData(areaIds); // 5. 检查分区存在
            CheckAreaExist(areaIds);
            foreach (var areaId in areaIds)
            {
                // FillGroupField adds only the area id to a result that already carries the wave,
                // dimension, port type and rule line. A wave with no task areas yields an empty
                // list.
                results.Add(FillGroupField(shippingOrder, areaId, new AssignGridPortResult() { WaveId = shippingOrder.WAVE_ID, Dimension = Dimension, GridPortType = rule.GRID_PORT_TYPE, GridRuleLineId = rule.LINE_ID }));
            }
            return results;
        }
         

        /// <summary>The task areas of the wave: the distinct PICK_AREA of its pick tasks.</summary>
        private List<string> GetAreaIds(string waveId)
        {
            // Null and empty PICK_AREA values are excluded in the query, so tasks without an area
            // add no result.
            return repo.GetQueryableByQuery<wave_pick_task>(n => n.WAVE_ID == waveId && n.PICK_AREA != null && n.PICK_AREA != "", false)
                .Select(n => n.PICK_AREA).Distinct().ToList();
        }

        /// <summary>
        /// Loads all area ids into the area cache in one call.
        /// </summary>
        private void PrepareData(List<string> areaIds)
        {
            areaFillData.Fill(areaIds, new List<area>());
        }

        /// <summary>
        /// 检查分区存在
        /// </summary>
        /// <param name="areaIds"></param>
        private void CheckAreaExist(List<string> areaIds)
        {
            foreach (var id in areaIds)
            {
                // Register selects the area that Get returns; null means the area is missing, and
                // the first missing area aborts the whole grouping.
                areaRelatedData.Register(id);
                if (areaRelatedData.Get() == null)
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("AREA_ID"), id));
                }
            }
        }
        protected AssignGridPortResult FillGroupField(v_shipping_list order, string areaId, AssignGridPortResult data)
        {
            // Only AreaId is set, because Group has already filled in the wave and rule fields.
            data.AreaId = areaId;
            return data;

        }

        /// <summary>
        /// 检查 AssignType不能为空 （目前自动分配作业，不需要按波次任务区维度级别分配）
        /// </summary>
        private void CheckAssignType()
        {
            // A null assignType would fail this test too, but Group calls this only when
            // assignType has a value.
            if (assignType != AssignGridPortType.WaveTask)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]行号[{2}]指派维度只能按波次处理"), C.R("GRID_PORT_RULE_ID"), rule.GRID_PORT_RULE_ID, rule.LINE_ID));
            }
        }

        /// <summary>
        /// 检查订单维度，只能来源于波次，不能来源于其他
        /// </summary>
        /// <param name="vorders"></param>
        private void CheckHasWave(List<v_shipping_list> vorders)
        {
            // FirstOrDefault would be null for no rows, but Group has already returned for an
            // empty list.
            if (string.IsNullOrEmpty(vorders.FirstOrDefault().WAVE_ID))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]行号[{2}]指派维度需要有波次单号"), C.R("GRID_PORT_RULE_ID"), rule.GRID_PORT_RULE_ID, rule.LINE_ID));
            }
        }

        /// <summary>
        /// 只能针对一个波次处理
        /// </summary>
        /// <param name="vorders"></param>
        private void CheckWaveUnique(List<v_shipping_list> vorders)
        {
            // Rows from waves W1 and W2 give a distinct count of 2 and throw.
            if (vorders.Select(n => n.WAVE_ID).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]行号[{2}]指派维度只能针对一个波次处理"), C.R("GRID_PORT_RULE_ID"), rule.GRID_PORT_RULE_ID, rule.LINE_ID));
            }
        }
        /// <summary>
        /// 取得并已分配过订单信息
        /// </summary>
        /// <param name="results"></param>
        /// <param name="type">AssignGridPortType 如果波次级别，使用双匹配，否则单匹配</param>
        /// <returns></returns>
        public override List<AssignGridPortResult> RemoveAssinged(List<AssignGridPortResult> results, AssignGridPortType type)
        {
            // Areas are matched only within the first result's wave, so an area assigned under
            // another wave stays. An empty list throws at First().
            var waveId = results.First().WaveId;
            List<string> areaIds = results.Select(n => n.AreaId).ToList();
            var assignResult = GetAssigned(n => n.WAVE_ID == waveId && areaIds.Contains(n.AREA_ID));
            if (assignResult.Count > 0)
            {
                var assignedAreaIds = assignResult.Select(n => n.AREA_ID).ToList();
                results = results.Where(n => !assignedAreaIds.Contains(n.AreaId)).ToList();
            }  
            return results;

        }
    }


}
