/*
 * Serves warehouse operations for the Solviria customs flow: listing stock transfers for a day,
 * checking whether a location is full of containers, flagging waves whose SKUs span several
 * orders, generating wave pick tasks, and assigning or releasing grid ports for those tasks. Every
 * method reads and writes through the repo resolved in the constructor and the shared UnitOfWork,
 * which the write paths commit at their end. Grid-port reassignment runs from
 * ReAssignGirdPortToWavePickTask to SearchNoAssignGridPortTask, then BuildAssignGridPortData, then
 * AssignPlatform, which locks each area and wave pair before it validates and writes.
 * ReleaseGridPort works the other way: it marks a customer split with Y and reopens the port, and
 * AssignPlatform's split query leaves out splits marked Y.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.SqlUtility;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.General;
using SCM.WMS7.DTO.Interact.CustomsDeclarations.Solviria;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Extension;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CacheService;
using SCM.WMS7.Service.Common.ModelInterface;
using SCM.WMS7.Service.Common.ServiceBase;
using SCM.WMS7.Service.DomainService.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SCM.WMS7.Service.CustomsDeclaration.solviria;
using SCM.WMS7.DTO.Other;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// Resolves the CrudRepositoryBase into repo, which every query and update below depends
        /// on.
        /// </summary>
        public SolviriaService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        #region 移库

        /// <summary>
        /// 分页获取调拨单列表
        /// </summary>
        public List<InvTransferResponseDTO> GetInvTransferQuery(string loc, DateTime date, int status, PageInfo pageInfo = null)
        {
            scmwmsContext dbContext = UnitOfWork.DataContext;
            // Compares only the calendar day, so any time on the requested date matches; transfers
            // with no TRANSFER_DATE are always excluded.
            IQueryable<inv_transfer> transferIQueryable = dbContext.inv_transfer.AsNoTracking().Where(x => x.TRANSFER_DATE.HasValue && x.TRANSFER_DATE.Value.Date == date.Date);
            //根据调拨单状态过滤
            if (status > 0)
            {
                // A status of zero or less applies no status filter.
                transferIQueryable = transferIQueryable.Where(x => x.TRANSFER_STATUS_SC == status);
            }
            //根据目标库位过滤
            IQueryable<inv_transfer_detail> transferDetailIQuery = dbContext.inv_transfer_detail.AsNoTracking();
            // An empty or null loc keeps detail rows for every destination location.
            if (loc.IsNotNullOrEmpty())
            {
                transferDetailIQuery = transferDetailIQuery.Where(x => x.TO_LOC == loc);
            }
            //获取数据
            var data = transferIQueryable
                     .Join(transferDetailIQuery, it => it.TRANSFER_ID, itpd => itpd.TRANSFER_ID, (it, itpd) => new { it, itpd })
                     .Select(it => new
                     {
                         it.it.TRANSFER_ID,
                         it.it.TRANSFER_DATE,
                         it.it.TRANSFER_STATUS_SC,
                         it.it.TRANSFER_CONFIRM_BY,
                         it.itpd.TO_LOC,
                         EXTERNAL_TRANSFER_ID = it.it.EXTERNAL_TRANSFER_ID
                     })
                     .GroupBy(x => new { x.TRANSFER_ID, x.TRANSFER_DATE, x.TRANSFER_STATUS_SC, x.TRANSFER_CONFIRM_BY, x.TO_LOC, x.EXTERNAL_TRANSFER_ID })
                     .Select(x => new InvTransferResponseDTO
                     {
                         //调拨单号
                         TRANSFER_ID = x.Key.TRANSFER_ID,
                         //调拨日期
                         TRANSFER_DATE = x.Key.TRANSFER_DATE,
                         //调拨状态
                         TRANSFER_STATUS_SC = x.Key.TRANSFER_STATUS_SC.ToString(),
                         //确认人
                         TRANSFER_CONFIRM_BY = x.Key.TRANSFER_CONFIRM_BY,
                         //目标库位
                         TO_LOC = x.Key.TO_LOC,
                         //合作方订单编号
                         EXTERNAL_TRANSFER_ID = x.Key.EXTERNAL_TRANSFER_ID
                     });
            // Paging is applied to the query before ToList, so only the requested page is read.
            List<InvTransferResponseDTO> dtos = data.Page(pageInfo).ToList();
            return dtos.ToConvertValue<List<InvTransferResponseDTO>>();
        }

        #endregion

        #region solviria 满LPN
        /// <summary>
        /// Returns true when the number of distinct containers at the location has reached its
        /// MAX_LPN_QTY; a location with no limit is never full, and a missing or inactive location
        /// throws.
        /// </summary>
        private bool IsLocFullLpn(string loc)
        {
            location model = repo.GetByID<location>(loc);
            if (model == null || model.IS_ACTIVE != GlobalConstant.String.Y)
            {
                throw new BusinessException("建议货位在系统中不存在");
            }
            //比对库位中当前容器数量是否大等于货位容器数上限
            if (model.MAX_LPN_QTY.HasValue)
            {
                // Rows whose LPN_ID is "N/A" are not counted, and each container counts once
                // however many inventory rows it has; with limit 3 and rows for A, A, B, C the
                // count is 3, so the location is full.
                var lpnQty = repo.GetQueryableByQuery<vinventory>(c => c.LOC == loc && c.LPN_ID != "N/A", false).Select(c => c.LPN_ID).Distinct().Count();
                if (model.MAX_LPN_QTY.Value <= lpnQty)
                {
                    return true;
                }
            }
            return false;
        }

        public void UpdateWaveUdf3(string waveId)
        {
            // Runs inside a lock manager scope keyed by the wave id, which is disposed once the
            // flag is committed.
            using (var clm = QuantumLockManagerProxy.GetQuantumLockManager("UpdateWaveUdf3", waveId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                // The inner query collapses repeated lines of one SKU in one order into one row,
                // and the outer query returns a row for each SKU found in more than one shipping
                // order of the wave; SKU X in orders O1 and O2 yields one row.
                string sql = @"SELECT COUNT(1) FROM (SELECT a.SKU_ID,a.SHIPPING_ORDER_ID FROM shipping_order_detail a,shipping_order b 
                                    WHERE a.SHIPPING_ORDER_ID = b.SHIPPING_ORDER_ID AND b.WAVE_ID = @waveId GROUP BY a.SKU_ID, a.SHIPPING_ORDER_ID) AA 
                            GROUP BY AA.SKU_ID  HAVING COUNT( AA.SHIPPING_ORDER_ID ) > 1;";
                IEnumerable<int> result = UnitOfWork.DataContext.Database.SqlQuery<int>(sql, new { waveId });
                // Any returned row marks the wave "合车"; otherwise the flag is reset to empty, so
                // rerunning after orders change clears a stale mark.
                repo.GetByID<wave>(waveId).WAVE_UDF3 = result.Any() ? "合车" : string.Empty; //批次标志为 空:正常，合车
                UnitOfWork.Commit(true);
            }
        }
        #endregion

        #region 格口重新指派
        /// <summary>
        /// 重新指派拣货订单
        /// </summary>
        /// <param name="gridPortIds">格口ids</param>
        public void ReAssignGirdPortToWavePickTask(List<string> gridPortIds)
        {
            // Each port is handled on its own: an error is logged and the loop moves on, so one
            // failing port does not stop the others.
            foreach (var gridPortId in gridPortIds)
            {
                try
                {
                    using (var clm = QuantumLockManagerProxy.GetQuantumLockManager("ReAssignPlatform", gridPortId, null, QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        var task = SearchNoAssignGridPortTask(gridPortId);
                        if (task == null)
                        {
                            // A port with no waiting task is skipped; leaving the using block
                            // still disposes the lock manager.
                            continue;
                        }
                        List<WareHouseAndPlatformDTO> datas = BuildAssignGridPortData(task, gridPortId);
                        this.AssignPlatform(datas);
                    }
                }
                catch (Exception e)
                {
                    LogEx.LogError("格口" + gridPortId + "重新指派出现错误:" + e);
                }
            }

        }

        /// <summary>
        /// 查询格口所属拣货区中最早创建且未指派格口的拣货任务
        /// </summary>
        private wave_pick_task SearchNoAssignGridPortTask(string gridPortId)
        {

            // The port's pick areas come from its grid_port rows, so an unknown port id gives no
            // areas and no task.
            List<string> pickAreas = repo.GetByQuery<grid_port>(x => x.GRID_PORT_ID == gridPortId, true).Select(c => c.GRID_PORT_AREA_ID).Distinct().ToList();

            if (pickAreas.IsEmpty())
            {
                return null;
            }
            // A task counts as unassigned while WAVE_PICK_TASK_UDF1 is null or empty; the oldest
            // by CREATED_DATE is chosen, so ports go to waves in creation order.
            wave_pick_task task = repo.GetQueryableByQuery<wave_pick_task>(c => string.IsNullOrEmpty(c.WAVE_PICK_TASK_UDF1) && pickAreas.Contains(c.PICK_AREA), false).OrderBy(x => x.CREATED_DATE)
                .FirstOrDefault();
            return task;
        }

        /// <summary>
        /// 指派月台: the inverse of ReleasePlatform. Under the same lock (per area and wave) the ports must be open,
        /// no split of the wave and area may hold them yet; then the customer splits are added, the wave's pick tasks
        /// of those areas take the ports and the ports are held, all committed together.
        /// </summary>
        private void AssignPlatform(List<WareHouseAndPlatformDTO> datas)
        {
            if (!datas.Any())
            {
                throw new BusinessException("参数为空");
            }
            // One lock manager covers the whole assignment; each distinct area and wave pair is
            // initialised and locked with three retries before any data is read.
            using (var fun = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdatePlatform", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                fun.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var g in datas.GroupBy(g => new { g.AREA_ID, g.WAVE_ID }))
                {
                    fun.Init(g.Key.AREA_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, g.Key.WAVE_ID);
                    fun.Lock();
                }

                // GRID_PORT_ID may hold a comma-separated list: entries "P1,P2" and "P2" give the
                // distinct ports P1 and P2, with empty pieces dropped.
                var gridPortIds = datas.SelectMany(s => s.GRID_PORT_ID.Split(",", StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();
                CheckGridPort(gridPortIds);
                // WAVE_ID is split the same way, so one entry may name several waves.
                var waveIds = datas.SelectMany(s => s.WAVE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();
                var waveDatas = repo.GetByQuery<wave>(q => waveIds.Contains(q.WAVE_ID), true, false).ToList();
                var wavePickTaskDatas = repo.GetByQuery<wave_pick_task>(q => waveIds.Contains(q.WAVE_ID), true, false).ToList();
                // Only splits whose WPTCS_UDF1 is null, empty or "N" are loaded; ReleaseGridPort
                // sets it to Y, which removes released splits from this check.
                var wavePickTaskCustomerSplitDatas = repo.GetByQuery<wave_pick_task_customer_split>(q => waveIds.Contains(q.WAVE_ID)
                    && (q.WPTCS_UDF1 == null || q.WPTCS_UDF1 == "" || q.WPTCS_UDF1 == "N"), true, false).ToList();
                // Validation runs before any change, so a rejected request leaves the splits,
                // tasks and ports untouched.
                CheckWavePickTaskCustomerSplit(waveDatas, wavePickTaskCustomerSplitDatas, datas);

                AssignWavePickTaskCustomerSplit(gridPortIds, wavePickTaskDatas, waveDatas, wavePickTaskCustomerSplitDatas, datas);
                AssignGirdPortToWavePickTask(wavePickTaskDatas, datas);
                UpdateGridPort(gridPortIds, GridPortStatus.Hold);
                // All changes from the three steps above are committed together in one call.
                AppServiceCommon.Commit(this);
            }
        }


        /// <summary>
        /// 重新指派格口拣货订单实体构造
        /// </summary>
        private List<WareHouseAndPlatformDTO> BuildAssignGridPortData(wave_pick_task task, string newGridPortId)
        {
            List<WareHouseAndPlatformDTO> datas = new List<WareHouseAndPlatformDTO>();
            // A null task gives an empty list, which AssignPlatform would reject;
            // ReAssignGirdPortToWavePickTask checks for null before calling, so that path never
            // passes one.
            if (task == null)
            {
                return datas;
            }
            datas.Add(new WareHouseAndPlatformDTO
            {
                WAVE_ID = task.WAVE_ID,
                AREA_ID = task.PICK_AREA,
                GRID_PORT_ID = newGridPortId
            });
            return datas;
        }


        /// <summary>
        /// 释放原订单格口
        /// </summary>
        public void ReleaseGridPort(string waveId, string gridPortId)
        {
            // Locks on the wave id with one retry, so two releases for the same wave do not run
            // their check and update together.
            using (var clm = QuantumLockManagerProxy.GetQuantumLockManager("ReleaseGridPort", waveId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                clm.SetWhId(CommonMethod.GetWhGid(Unity));
                clm.Lock();
                // If any pick task of the wave already carries this port in UDF1, the port is in
                // use and nothing is changed or committed.
                bool isAssignGridPort = repo.GetQueryableByQuery<wave_pick_task>(x => x.WAVE_ID == waveId && x.WAVE_PICK_TASK_UDF1 == gridPortId, false).Any();//检查是否已经指后
                if (!isAssignGridPort)
                {
                    var waveUdf3 = repo.Get<wave_pick_task_customer_split>(x => x.WAVE_ID == waveId && x.GRID_PORT_ID == gridPortId, false);
                    if (waveUdf3 != null)
                    {
                        // Setting Y marks the split as released, and AssignPlatform's split query
                        // then leaves it out.
                        waveUdf3.WPTCS_UDF1 = GlobalConstant.String.Y;
                    }

                    var gridPort = repo.Get<grid_port>(x => x.GRID_PORT_ID == gridPortId, false);
                    if (gridPort != null)
                    {
                        // Returning the port to New makes it available for assignment again.
                        gridPort.STATUS = GridPortStatus.New;
                    }

                    this.Commit();
                }
            }
        }

        #endregion

        public partial class PickInfo : IsDataCompleted
        {
            public string TASK_ID { get; set; }

            public string CUSTOMER_ID { get; set; }

            public string PICK_LOC { get; set; }

            public string SKU_ID { get; set; }

            public string OWNER_ID { get; set; }

            public bool IsCompleted { get; set; }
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
            // The rule detail list returned here feeds both assignment steps below, so task
            // creation must finish first; an exception from creation is not caught and propagates
            // as is.
            var generateTaskRuleDetailList = waveAppServic.CreateWavePickTask(waveId, detailFilter, wavePIckTaskDetailSetProcess);

            // Both assignment steps are always attempted and their failures are collected in msg;
            // if picking fails with X and ports succeed, the thrown message is "指派任务失败:X".
            string msg = string.Empty;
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

            // Any collected failure is raised as a single BusinessException after both steps have
            // run.
            if (!string.IsNullOrEmpty(msg))
            {
                throw new  BusinessException(msg);
            }
            #endregion
        }

        public class PickLotInfo
        {
            public LotAttributeEditDTO Lot { get; set; }
            public decimal? StockupQty { get; set; }
            public decimal? PickedQty { get; set; }
            public decimal? UnPickQty { get; set; }
        }

        /// <summary>
        /// Only picked lines of the given tasks are returned, grouped by SKU, production date,
        /// LOT_ATTR01, pick location and LPN, with quantities summed; picked lines of 2 and 3 for
        /// one SKU at one location with the same LPN and lot give one row of 5. SKU_NAME takes the
        /// minimum name within the group.
        /// </summary>
        public object SearchWavePickedTaskByTaskIds(List<string> taskIds)
        {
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
    }
}
