/*
 * Handles grid port assignment for wave pick tasks. A task's WAVE_PICK_TASK_UDF1 holds its
 * assigned port, and empty means unassigned. SearchNoAssignGridPortTask finds the oldest
 * unassigned task in a port's areas, and BuildAssignGridPortData turns it into assignment rows.
 * ReleaseGridPort frees a port under a per-wave lock once no task of the wave still holds it.
 * CreateWavePickTask builds a wave's tasks, then runs pick and port assignment. Picked quantities
 * for a set of tasks can also be summarized.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Multi;



using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models.SP;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using Quantum.Framework;
using Quantum.Applications;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 获取未指派格口的任务
        /// </summary>
        /// <param name="gridPortId"></param>
        /// <returns></returns>
        wave_pick_task SearchNoAssignGridPortTask(string gridPortId)
        {
            // Collects the distinct area ids configured for this port; an unknown port id yields
            // an empty list and the method returns null.
            var pickAreas = repo.GetByQuery<grid_port>(x => x.GRID_PORT_ID == gridPortId).Select(c => { return c.GRID_PORT_AREA_ID; }).Distinct().ToList();
            if (pickAreas.IsEmpty()) { return null; }
            // Only tasks with a null or empty UDF1 in one of those areas qualify, and the earliest
            // CREATED_DATE wins; null when none match.
            return repo.GetQueryableByQuery<wave_pick_task>(c => string.IsNullOrEmpty(c.WAVE_PICK_TASK_UDF1) && pickAreas.Contains(c.PICK_AREA)).OrderBy(x => x.CREATED_DATE).FirstOrDefault();
        }

        /// <summary>
        /// Null task gives an empty list, otherwise one row pairing the task's wave and area with
        /// the port, so the search result can be passed straight in.
        /// </summary>
        System.Collections.Generic.List<WareHouseAndPlatformDTO> BuildAssignGridPortData(wave_pick_task task, string gridPortId)
        {
            var list = new System.Collections.Generic.List<WareHouseAndPlatformDTO>();
            if (task == null)
                return list;
            list.Add(new WareHouseAndPlatformDTO
            {
                WAVE_ID = task.WAVE_ID,
                AREA_ID = task.PICK_AREA,
                GRID_PORT_ID = gridPortId
            });
            return list;
        }
        

        /// <summary>
        /// 释放格口
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="gridPortId"></param>
        public void ReleaseGridPort(string waveId, string gridPortId)
        {
            // The lock is keyed by wave id, so releases for the same wave run one at a time; the
            // using declaration frees it when the method ends.
            using var @lock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
            functionName: nameof(ReleaseGridPort),
            relationId: waveId);
            // The warehouse id is set before Lock is called.
            @lock.SetWhId(CommonMethod.GetWhGid(Unity));
            @lock.Lock();

            // The port is released only when no task of this wave still has it in UDF1; otherwise
            // nothing changes.
            if (!repo.GetQueryableByQuery<wave_pick_task>(x => x.WAVE_ID == waveId && x.WAVE_PICK_TASK_UDF1 == gridPortId).Any())
            {
                var sp = repo.Get<wave_pick_task_customer_split>(x => x.WAVE_ID == waveId && x.GRID_PORT_ID == gridPortId);
                //修改波次拣选任务客户拆分规则条件
                if (sp != null)
                {
                    // Marks the wave's customer split row for this port with "Y"; a missing row is
                    // skipped.
                    sp.WPTCS_UDF1 = "Y";
                }

                var grid = repo.Get<grid_port>(x => x.GRID_PORT_ID == gridPortId);

                if (grid != null)
                {
                    // The port goes back to New status so it can be assigned again.
                    grid.STATUS = (int)GridPortStatus.New;
                }

                // Both changes are committed together, even if neither row was found.
                this.Commit();
            }
        }


        /// <summary>
        /// 生成波次拣选任务
        /// </summary>
        /// <param name="waveId">波次号</param>
        /// <param name="detailFilter">任务明细行的过滤委托</param>
        public void CreateWavePickTask(string waveId, Func<WavePickTaskReturn, bool> detailFilter = null)
        {
            #region 生成波次拣选任务 & 指派拣选/格口
            var waveAppServic = Unity.Resolve<WaveAppService>();
            var wavePIckTaskDetailSetProcess = Unity.Resolve<WavePickTaskDetailDataSetProcess>();
            // Tasks are generated first; the returned rule details feed both assignment steps
            // below.
            var generateTaskRuleDetailList = waveAppServic.CreateWavePickTask(waveId, detailFilter, wavePIckTaskDetailSetProcess);

            string msg = string.Empty;
            // Each step has its own try, so a failed pick assignment does not stop the port
            // assignment, and the messages are appended.
            try
            {
                // 指派拣选
                waveAppServic.AssignWavePickTask(waveId, generateTaskRuleDetailList);
            }
            catch (Exception ex)
            {
                msg = "指派任务失败:" + ex.Message;
            }

            try
            {
                // 指派格口
                waveAppServic.AssignWaveGridPort(waveId, generateTaskRuleDetailList);
            }
            catch (Exception ex)
            {
                msg += " 指派格口失败:" + ex.Message;
            }

            if (!string.IsNullOrEmpty(msg))
            {
                // Thrown only after both steps have run; if only the port step fails, the message
                // starts with a space.
                throw new  BusinessException(msg);
            }
            #endregion
        }

        public object SearchWavePickedTaskByTaskIds(List<string> taskIds)
        {
            // Takes only Picked rows of the given tasks and groups them by SKU, produce date, lot
            // attribute, location and LPN. Quantities are summed, and Min picks one name per
            // group.
            return repo.GetQueryableByQuery<v_wave_pick_task_detail_list>(t => taskIds.Contains(t.TASK_ID) && t.PICK_STATUS == (decimal)OrderStatus.Picked)
                            .GroupBy(g => new { g.SKU_ID, g.PRODUCE_DATE, g.LOT_ATTR01, g.PICK_LOC, g.LPN_ID })
                            .Select(s => new
                            {
                                SKU_ID = s.Key.SKU_ID,
                                SKU_NAME = s.Min(m => m.SKU_NAME),
                                PRODUCE_DATE = s.Key.PRODUCE_DATE,
                                LOT_ATTR01 = s.Key.LOT_ATTR01,
                                PICK_LOC = s.Key.PICK_LOC,
                                LPN_ID = s.Key.LPN_ID,
                                PICKED_QTY = s.Sum(x => x.PICKED_QTY)
                            }).ToList();
        }

        /// <summary>
        /// Carries one task's pick key with an IsCompleted flag.
        /// </summary>
        public class PickInfo: IsDataCompleted
        {
            public string TASK_ID { get;set; }
            public string CUSTOMER_ID { get; set; }
            public string PICK_LOC { get; set; }
            public string SKU_ID { get; set; }
            public string OWNER_ID { get; set; }

            public bool IsCompleted {get; set;}
        }
        /// <summary>
        /// All quantities are nullable, so callers must handle missing values.
        /// </summary>
        public class PickLotInfo
        {
            public LotAttributeEditDTO Lot { get; set; }
            public decimal? StockupQty { get; set; }
            public decimal? PickedQty { get; set; }
            public decimal? UnPickQty { get; set; }
        }
    }
}
