/*
 * Releases dock platforms (grid ports) that are held by wave pick work. ReleasePlatform locks each
 * input area and WAVE_UDF1 pair and looks up the platform rows not yet marked released. It resets
 * their grid ports to New, clears WAVE_PICK_TASK_UDF1 on the matching wave pick tasks, flags the
 * customer split rows "Y" and commits. Only after the lock scope ends does it call
 * ReAssignGirdPortToWavePickTask. The two helpers at the end match DTOs against tasks through
 * comma-separated WAVE_ID and AREA_ID lists.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        /// <summary>
        /// 释放月台
        /// </summary>
        public void ReleasePlatform(List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> datas)
        {
            // Empty input is rejected before any lock is taken.
            if (!datas.Any())
            {
                throw new BusinessException("参数为空");
            }
            // Everything up to the commit runs inside this using scope; the reassignment at the
            // end of the method runs after the lock manager is disposed.
            using (var fun = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdatePlatform", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                fun.SetWhId((SCM.WMS7.Service.Common.CommonMethod.GetWhGid(Unity)));

                // Locks are taken once per distinct pair, so inputs (A1,W1), (A1,W1), (A2,W1) give
                // two Init/Lock calls, each allowed the retry-three-times condition.
                foreach (var g in datas.GroupBy(g => new { g.AREA_ID, g.WAVE_UDF1 }))
                {
                    fun.Init(g.Key.AREA_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, g.Key.WAVE_UDF1);
                    fun.Lock();
                }

                //判断相应的月台信息
                var areaId = datas.Select(s => s.AREA_ID).Distinct().ToList();
                var waveUDF1 = datas.Select(s => s.WAVE_UDF1).Distinct().ToList();
                SearchParameters para = new SearchParameters();
                para.PageInfo.PageSize = 10000;
                para.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "AREA_ID",
                    Method = QueryMethod.IN,
                    Value = areaId.ToArray()
                });
                para.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "WAVE_UDF1",
                    Method = QueryMethod.IN,
                    Value = waveUDF1.ToArray()
                });
                // These three conditions share one OrGroup, so a row matches when WPTCS_UDF1 is
                // null, empty or "N". Rows already set to "Y" by ReleaseWavePickTaskCustomerSplit
                // drop out of later releases.
                para.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "WPTCS_UDF1",
                    Method = QueryMethod.equal,
                    Value = null,
                    OrGroup = "WPTCS_UDF1"
                });
                para.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "WPTCS_UDF1",
                    Method = QueryMethod.equal,
                    Value = string.Empty,
                    OrGroup = "WPTCS_UDF1"
                });
                para.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "WPTCS_UDF1",
                    Method = QueryMethod.equal,
                    Value = "N",
                    OrGroup = "WPTCS_UDF1"
                });
                var renDatas = this.GetWareHouseAndPlatformDatas(para);
                // No matching unreleased rows means nothing is updated or committed.
                if (!renDatas.Any())
                {
                    throw new BusinessException("没有可释放的月台信息");
                }
                // For each input row this takes the distinct ports of its exact pair. Ports are
                // not de-duplicated across input rows, so two identical input rows list each port
                // twice in the IN list.
                var gridPortIds = datas.SelectMany(w => renDatas.Where(w1 => w1.AREA_ID == w.AREA_ID && w1.WAVE_UDF1 == w.WAVE_UDF1)
                .Select(s => s.GRID_PORT_ID).Distinct().ToList()).ToList();
                UpdateGridPort(gridPortIds, SCM.WMS7.DTO.Enum.GridPortStatus.New);
                this.ReleaseWavePickTask(datas, renDatas);
                this.ReleaseWavePickTaskCustomerSplit(datas, renDatas);
                // The commit follows all three updates and still runs inside the lock scope.
                AppServiceCommon.Commit(this);
            }
            // Reassignment uses the GRID_PORT_ID values of the caller's rows, not those found by
            // the query.
            this.ReAssignGirdPortToWavePickTask(datas.Select(c => c.GRID_PORT_ID).Distinct().ToList());
        }

        private void UpdateGridPort(List<string> gridPortIds, int status)
        {
            // A null or empty list returns before the user is read or any update is issued.
            if (gridPortIds == null || !gridPortIds.Any())
            {
                return;
            }
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            UnitOfWorkWrap.BatchUpdate<grid_port>(new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field = "GRID_PORT_ID",
                        Method = QueryMethod.IN,
                        Value = gridPortIds.ToArray()
                    }
                }
            }, a => new grid_port()
            {
                STATUS = status,
                UPDATED_BY = user.UserID,
                UPDATED_DATE = DateTime.Now,
            });
        }

        /// <summary>
        /// Clears the platform assignment that AssignGirdPortToWavePickTask writes into
        /// WAVE_PICK_TASK_UDF1.
        /// </summary>
        private void ReleaseWavePickTask(List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> datas, List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> renDatas)
        {
            // All tasks of every returned wave are loaded in one query and then filtered in memory
            // for each pair.
            var waveIds = renDatas.Select(w => w.WAVE_ID).Distinct().ToList();
            var wavePickTaskDatas = repo.GetByQuery<wave_pick_task>(q => waveIds.Contains(q.WAVE_ID), true, false).ToList();

            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            foreach (var ditem in datas)
            {
                // Rows are grouped by wave and area, so one batch update is issued per wave and
                // area pair. A repeated input pair updates the same tasks again.
                var waveIdswithPickArea = renDatas.Where(w => w.AREA_ID == ditem.AREA_ID
                   && w.WAVE_UDF1 == ditem.WAVE_UDF1).GroupBy(g => new { g.WAVE_ID, g.AREA_ID });
                foreach (var item in waveIdswithPickArea)
                {
                    // A task belongs to the group when its PICK_AREA equals the row's AREA_ID.
                    var taskIds = wavePickTaskDatas.Where(f => f.WAVE_ID == item.Key.WAVE_ID && f.PICK_AREA == item.Key.AREA_ID).Select(s => s.TASK_ID)
                        .ToArray();
                    UnitOfWorkWrap.BatchUpdate<wave_pick_task>(new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem()
                            {
                                Field = "TASK_ID",
                                Method = QueryMethod.IN,
                                Value = taskIds
                            }
                        }
                    }, a => new wave_pick_task()
                    {
                        WAVE_PICK_TASK_UDF1 = null,
                        UPDATED_BY = user.UserID,
                        UPDATED_DATE = DateTime.Now,
                    });
                }
            }
        }

        private void ReleaseWavePickTaskCustomerSplit(List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> datas, List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> renDatas)
        {
            var guids = renDatas.Select(w => w.GUID).Distinct().ToList();
            var wavePickTaskCustomerSplitDatas = repo.GetByQuery<wave_pick_task_customer_split>(q => guids.Contains(q.GUID), true, false).ToList();

            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            foreach (var ditem in datas)
            {
                // These are the GUIDs of the customer split rows for this exact pair. Setting them
                // to "Y" keeps them out of the null/empty/"N" filter used by ReleasePlatform.
                var ids = renDatas.Where(w => w.AREA_ID == ditem.AREA_ID
                 && w.WAVE_UDF1 == ditem.WAVE_UDF1).Select(s => s.GUID).ToArray();
                UnitOfWorkWrap.BatchUpdate<wave_pick_task_customer_split>(new QueryModel()
                {
                    Items = new List<ConditionItem>()
                            {
                                new ConditionItem()
                                {
                                    Field = "GUID",
                                    Method = QueryMethod.IN,
                                    Value = ids
                                }
                            }
                }, a => new wave_pick_task_customer_split()
                {
                    WPTCS_UDF1 = "Y",
                    UPDATED_BY = user.UserID,
                    UPDATED_DATE = DateTime.Now,
                });
            }
        }


        /// <summary>
        /// Throws when a customer split row already carries a port that a DTO is about to assign.
        /// For example, a DTO with WAVE_ID "W1,W2", AREA_ID "A1" and GRID_PORT_ID "P1" matches a
        /// split row with W2, A1 and P1.
        /// </summary>
        private void CheckWavePickTaskCustomerSplit(List<SCM.WMS7.Model.Models.wave> waveDatas, List<SCM.WMS7.Model.Models.wave_pick_task_customer_split> wavePickTaskCustomerSplitDatas, List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> datas)
        {
            var check = wavePickTaskCustomerSplitDatas.Where(w => datas.Any(
                      a => a.WAVE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Contains(w.WAVE_ID)
                      && a.AREA_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Contains(w.AREA_ID)
                      && a.GRID_PORT_ID == w.GRID_PORT_ID)).ToList();
            if (check.Any())
            {
                // Each hit becomes "label:WAVE_UDF1 value,label,port", and all hits are joined
                // with commas. First throws if waveDatas lacks the hit's wave, so waveDatas must
                // cover every matched wave.
                throw new BusinessException(string.Join(",", check.Select(s =>
                string.Format("{0}:{1},{2},{3}", C.R("WAVE_UDF1"), waveDatas.First(f => f.WAVE_ID == s.WAVE_ID).WAVE_UDF1, C.R("已指派月台"), s.GRID_PORT_ID)
                ).ToArray()));
            }
        }

        private void AssignGirdPortToWavePickTask(List<SCM.WMS7.Model.Models.wave_pick_task> wavePickTaskDatas, List<SCM.WMS7.DTO.CustomsDeclaration.Solviria.WareHouseAndPlatformDTO> datas)
        {
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            // Tasks are grouped by wave and pick area. A DTO applies to a group when its comma
            // lists contain both the group's wave and its area.
            foreach (var gitem in wavePickTaskDatas.GroupBy(g => new { g.WAVE_ID, g.PICK_AREA }))
            {
                var renDatas = datas.Where(w => w.WAVE_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Contains(gitem.Key.WAVE_ID)
                && w.AREA_ID.Split(",", StringSplitOptions.RemoveEmptyEntries).Contains(gitem.Key.PICK_AREA)).ToList();
                // Groups matched by no DTO keep their current WAVE_PICK_TASK_UDF1.
                if (renDatas.Any())
                {
                    foreach (var item in gitem)
                    {
                        // All matching DTOs' distinct ports are joined, for example "P1,P2". The
                        // value is the same for every task in the group, and each task is then
                        // updated alone by TASK_ID.
                        var saveGridPortIds = string.Join(",", renDatas.Select(w => w.GRID_PORT_ID).Distinct().ToArray());
                        UnitOfWorkWrap.BatchUpdate<wave_pick_task>(new QueryModel()
                        {
                            Items = new List<ConditionItem>()
                            {
                                new ConditionItem()
                                {
                                    Field = "TASK_ID",
                                    Method = QueryMethod.equal,
                                    Value = item.TASK_ID}
                            }
                        }, a => new wave_pick_task()
                        {
                            WAVE_PICK_TASK_UDF1 = saveGridPortIds,
                            UPDATED_BY = user.UserID,
                            UPDATED_DATE = DateTime.Now,
                        });
                    }
                }
            }
        }
    }
}
