/*
 * Re-allocates warehouse grid ports for wave pick tasks and checks ports before they are used.
 * UpdateWavePickTaskCustomerSplit compares the new allocation in datas with the existing
 * customer-split rows in renDatas for each area and wave. For each port it deletes, retargets or
 * inserts split rows. SearchUpdateWavePickTask writes the combined port list onto each matching
 * pick task. CheckGridPort rejects any listed port whose ledger status is not 10, so it fits
 * before either update.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Mutilple;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.AttributeEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.CustomsDeclaration.Dalbezo;
using SCM.WMS7.Model.Models;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO.Query.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.UserSession;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolviriaService : AppServiceBase
    {
        #region 仓口分配相关

        /// <summary>
        /// 修改拣货任务客户分拣数量
        /// </summary>
        /// <param name="datas">关联数据</param>
        /// <param name="renDatas">仓口重新分配数据</param>
        private void UpdateWavePickTaskCustomerSplit(List<WareHouseAndPlatformDTO> datas, List<WareHouseAndPlatformDTO> renDatas)
        {
            var user = UserContext.GetLoginUser();
            // datas rows are grouped by area and by WAVE_UDF1, and WAVE_UDF1 is then matched
            // against the WAVE_ID of the existing rows in renDatas.
            foreach (var item in datas.GroupBy(g => new { AREA_ID = g.AREA_ID, waveId = g.WAVE_UDF1 }))
            {
                //新分配仓口
                var gridPortIds = item.SelectMany(s => s.GRID_PORT_ID.Split(',', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();
                // Only the first row's WPTCS_UDF3 is used, and it is stamped on every updated and
                // inserted row of the group.
                var udf3 = item.First().WPTCS_UDF3;
                // Grouping by WAVE_ID after filtering on a single wave yields at most one group.
                foreach (var gr in renDatas.Where(w => w.WAVE_ID == item.Key.waveId && w.AREA_ID == item.Key.AREA_ID).GroupBy(g => g.WAVE_ID))
                {
                    // Works on a copy so that removing handled ports does not change gridPortIds,
                    // which the Contains check still reads. Example: new ports [P1,P2,P3] and
                    // existing [P2,P4] delete P4, update P2 and leave [P1,P3] to insert.
                    var waveGids = new List<string>(gridPortIds);
                    //该拣货规则下堆栈仓口排除已分配仓口
                    var gs = gr.Select(s => s.GRID_PORT_ID).Distinct().ToList();
                    // Only split rows whose WPTCS_UDF1 is null, empty or "N" are deleted or
                    // updated. Rows with any other flag are kept as they are.
                    foreach (var waveGid in gs)
                    {
                        //没有重新分配的仓口，清理拣货任务客户分拣表数据，避免出现历史仓口有剩余数据，导致工单层无法选仓口和疏导车道
                        if (!gridPortIds.Contains(waveGid))
                        {
                            // Backslashes and single quotes in each GUID are doubled so the value
                            // stays inside its SQL string literal.
                            UnitOfWorkWrap.ExecuteBeforeSqlRaw($@"DELETE FROM wave_pick_task_customer_split WHERE GUID IN ('{string.Join("','", gr.Where(s=>s.GRID_PORT_ID == waveGid && (s.WPTCS_UDF1 == null || s.WPTCS_UDF1=="" || s.WPTCS_UDF1=="N"))
                                .Select(s => s.GUID?.Replace("\\", "\\\\").Replace("'", "''")).ToArray())}');");
                        }
                        else
                        {
                            //更新数据
                            UnitOfWorkWrap.BatchUpdate<wave_pick_task_customer_split>(new QueryModel()
                            {
                                Items = new List<ConditionItem>()
                                {
                                    new ConditionItem(){Field = "GUID", Method = QueryMethod.StdIn, Value = gr.Where(g=>g.GRID_PORT_ID == waveGid && (g.WPTCS_UDF1 == null || g.WPTCS_UDF1 == "" || g.WPTCS_UDF1 == "N")).Select(s => s.GUID).ToArray()}
                                }
                            }, a => new wave_pick_task_customer_split()
                            {
                                GRID_PORT_ID_50 = waveGid,
                                WPTCS_UDF3 = udf3,
                                UPDATED_BY = user.UserID,
                                UPDATED_DATE = DateTime.Now
                            });
                            // After this loop, the ports left are new ports that have no split row
                            // yet.
                            waveGids.Remove(waveGid);
                        }
                    }
                    //清理多余的堆栈仓口
                    if (waveGids.Any())
                    {
                        //以第一条数据为模板  避免数据没生成AutoFillModelData
                        var first = gr.First();
                        var utDatas = new List<wave_pick_task_customer_split>();
                        foreach (var s in waveGids)
                        {
                            // Each new row copies the first existing row and then overrides its
                            // key, port, customer and user fields.
                            var update = new wave_pick_task_customer_split();
                            update.Extend(first);
                            // A new GUID without hyphens gives each inserted row its own key.
                            update.GUID = Guid.NewGuid().ToString("N");
                            update.GRID_PORT_ID = s;
                            // GRID_PORT_ID_50 keeps the port of the template row, while
                            // GRID_PORT_ID takes the new port.
                            update.GRID_PORT_ID_50 = first.GRID_PORT_ID;
                            update.CUSTOMER_ID = "";
                            update.WPTCS_UDF3 = udf3;
                            update.ClearInDtoUserInfo();
                            // Copied user info is cleared before the model data is filled again
                            // for the current context.
                            update.AutoFillModelData(this.Unity, true);
                            utDatas.Add(update);
                        }
                        // The generated SQL uses WAVE_ID, AREA_ID and GRID_PORT_ID as its key
                        // columns. It applies the same flag filter on WPTCS_UDF1 as the delete and
                        // update above.
                        CommonMethod.EntityConvertToIgnoreKeyInsertSqlStr<wave_pick_task_customer_split>(false, utDatas, false, new List<string>() { "(WPTCS_UDF1 IS NULL OR WPTCS_UDF1 = '' OR WPTCS_UDF1 = 'N')" }, "WAVE_ID", "AREA_ID", "GRID_PORT_ID")
                                .ForEach(str => UnitOfWorkWrap.ExecuteBeforeSqlRaw(str));
                    }
                }
            }            
        }
        /// <summary>
        /// 修改拣货任务表
        /// </summary>
        /// <param name="wavePickTaskDatas"></param>
        /// <param name="datas"></param>
        /// <param name="renDatas"></param>
        private void SearchUpdateWavePickTask(List<wave_pick_task> wavePickTaskDatas, List<WareHouseAndPlatformDTO> datas, List<WareHouseAndPlatformDTO> renDatas)
        {
            var user = UserContext.GetLoginUser();
            foreach (var item in wavePickTaskDatas)
            {
                // A task is updated only when renDatas holds a row for the same wave and for the
                // task's pick area.
                var pickTaskCustomerData = renDatas.FirstOrDefault(f => f.WAVE_ID == item.WAVE_ID&&f.AREA_ID==item.PICK_AREA);
                if (pickTaskCustomerData != null)
                {
                    // Distinct is applied to whole GRID_PORT_ID strings, which may themselves be
                    // lists. Example: "P1,P2" and "P3" give "P1,P2,P3".
                    var saveGridPortIds = string.Join(",",datas.Where(w=>w.AREA_ID==pickTaskCustomerData.AREA_ID&&w.WAVE_UDF1==pickTaskCustomerData.WAVE_UDF1).Select(s=>s.GRID_PORT_ID).Distinct().ToArray());
                    UnitOfWorkWrap.BatchUpdate<wave_pick_task>(new QueryModel()
                    {
                        Items = new List<ConditionItem>()
                        {
                            new ConditionItem(){Field = "TASK_ID", Method = QueryMethod.Equal, Value = item.TASK_ID}
                        }
                    }, a => new wave_pick_task()
                    {
                        WAVE_PICK_TASK_UDF1 = saveGridPortIds,
                        UPDATED_BY = user.UserID,
                        UPDATED_DATE = DateTime.Now
                    });
                }
            }
        }
        /// <summary>
        /// 检查预选的仓口在仓口台账中是否为开放状态
        /// </summary>
        /// <param name="gridPortIds"></param>
        private void CheckGridPort(List<string> gridPortIds)
        {
            // A null or empty list passes without a query.
            if (gridPortIds == null||!gridPortIds.Any())
                return;

            // An ID with no grid_port row returns nothing and therefore raises no error.
            var gridPorts = repo.GetByQuery<grid_port>(q => gridPortIds.Contains(q.GRID_PORT_ID), true, true);
            // Status 10 is treated as open. All ports with any other status are gathered into a
            // single BusinessException message.
            if (gridPorts.Any(a => a.STATUS != 10))
            {
                throw new BusinessException(string.Join(",", gridPorts.Where(a => a.STATUS != 10)
                    .Select(s => $"{R("GRID_PORT_ID")}:{s.GRID_PORT_ID},{R("非开放状态")}").ToArray()));
            }
        }
        #endregion
    }

}
