/*
 * Rebuilds the daily inventory snapshot for one day by carrying the previous day's daily snapshot
 * forward and applying the inventory movements recorded from the previous day up to the target
 * day. Previous-day rows get a new GUID and one more inventory day. Movements are grouped by their
 * target lot/location/LPN/case key: they update the first snapshot row of a matching key, or
 * create new rows for keys that had no snapshot. Rows whose owner and SKU already have a billed
 * snapshot for the day are dropped, as are keys whose total quantity is not positive. Occupancy
 * quantities are then refreshed from the lot/location/LPN/case table before the rows are written,
 * and exceptions in the main block come back as an IS_OK "N" result.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using AutoMapper;
using SCM.WMS7.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Bulk;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Observable;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Redis.RedisEx;
using Quantum.FrameWorkCore.CommonModels;
using Microsoft.IdentityModel.Tokens;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using Quantum.Framework.LinqExpand;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Interface;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Common.SchedulPlan;
using SCM.WMS7.Service.Common.Processor.DataProcess;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 库存服务
    /// </summary>
    public partial class InvService : SCM.WMS7.Service.IService.IInvService
    {
        /// <summary>
        /// 重新生成库存快照
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public SyncResult BuildInvHistory(InventoryHistoryCondition condition)
        {
            LogEx.LogInfo($"重新生成库存快照传入信息：{JsonConvert.SerializeObject(condition)}");
            // The target day; every snapshot row produced here carries it as a "yyyy-MM-dd"
            // string, because INV_DAY is stored as text.
            DateTime date = condition.INV_DAY;
            // Resolved once and reused for every owner group below; Init is called per owner
            // before its settings are read.
            var processor = _unity.Resolve<DataDefaultRuleInventoryHistoryProcessor>();
            // 验证数据是否已经存在msg
            try
            {
                //不等最小值
                if (condition.INV_DAY != DateTime.MinValue)
                {
                    LogEx.LogInfo($"日期断言判断是否最小日期");
                    // The logged-in user is captured here and stamped as creator and updater on
                    // the newly built rows.
                    DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
                    // 查询前一天库存快照信息
                    DateTime yesterday = date.AddDays(-1);
                    // Previous-day snapshot rows are matched by this text key, so the format must
                    // be the same one used when the rows are written.
                    string date_key = yesterday.ToString("yyyy-MM-dd");
                    List<inventory_history> datas = new List<inventory_history>();
                    SearchParameters spch = new SearchParameters();
                    spch.PageInfo.PageSize = 9999;
                    spch.PageInfo.SortField = "GUID";
                    spch.QueryModel.Items.Add(new ConditionItem(nameof(inventory_history.INV_DAY), QueryMethod.Equal, date_key));
                    // Only DailyInv rows are carried forward; snapshots made in other generation
                    // modes are ignored.
                    spch.QueryModel.Items.Add(new ConditionItem(nameof(inventory_history.STORAGE_GEN_MODE), QueryMethod.Equal, StorageGenMode.DailyInv));
                    LogEx.LogInfo($"开始查询前一天库存快照信息");
                    datas = CommonMethod.FetchAllData<inventory_history>(_unity, spch.QueryModel.Items, spch.PageInfo.SortField);
                    LogEx.LogInfo($"查询前一天库存快照信息结束");
                    // Without a previous-day snapshot there is nothing to carry forward, so the
                    // run fails with IS_OK "N" via the catch block.
                    if (!datas.Any())
                    {
                        throw new Exception(C.R("Inv_000205"));
                    }
                    LogEx.LogInfo($"修改库存快照信息赋值选择日期");
                    // Each carried row becomes a new row for the target day: new GUID, not yet
                    // billed, and its inventory day count raised by one, e.g. 4 becomes 5.
                    datas.ForEach(f =>
                    {
                        int days = 1;
                        f.INV_DAY = date.ToString("yyyy-MM-dd");
                        f.GUID = System.Guid.NewGuid().ToString("N");
                        f.IS_BILLING = "N";
                        f.INV_DAYS = f.INV_DAYS + days;
                    });
                    // 查询日期区间内交易
                    LogEx.LogInfo($"查询日期区间内交易");
                    // Assigned in both branches below; the final result uses it to report whether
                    // billed rows already existed for the day.
                    List<inventory_history> invHis = null;
                    string nowDateStr = date.ToString("yyyy-MM-dd");
                    // Movements with TRANS_DATE from yesterday (inclusive) up to the target date
                    // (exclusive), in creation order, so the first movement of each key is the
                    // earliest created.
                    var invTransDatas = _unitofWork.DataContext.inv_trans.AsNoTracking().Where(q => q.TRANS_DATE >= yesterday && q.TRANS_DATE < date).OrderBy(o => o.CREATED_DATE).ToList();
                    // With no movements the carried rows are kept as they are, apart from the
                    // billed-row exclusion.
                    if (!invTransDatas.Any())
                    {
                        LogEx.LogInfo($"不存在交易");
                        // 获取当前库存快照
                        invHis = _unitofWork.DataContext.inventory_history.AsNoTracking()
                           .Where(q => q.INV_DAY == nowDateStr &&
                                       q.STORAGE_GEN_MODE == StorageGenMode.DailyInv &&
                                       q.IS_BILLING == "Y").ToList();
                        // 排除当前已计费快照信息
                        if (invHis.Any())
                        {
                            // Billed rows are matched on day, owner and SKU only, so one billed
                            // row removes every carried row of that owner and SKU, whatever its
                            // location key.
                            var containsHis = invHis.Select(s => new
                            {
                                INV_DAY = s.INV_DAY,
                                OWNER_ID = s.OWNER_ID,
                                SKU_ID = s.SKU_ID,
                            });
                            // Anonymous types with the same property names and types compare by
                            // value, so Contains matches on the three field values.
                            datas = datas.Where(w => !containsHis.Contains(new
                            {
                                INV_DAY = w.INV_DAY,
                                OWNER_ID = w.OWNER_ID,
                                SKU_ID = w.SKU_ID,
                            })).ToList();

                        }
                        LogEx.LogInfo($"排除当前已计费快照信息");
                    }
                    else
                    {
                        LogEx.LogInfo($"交易信息根据目标库存Key值分组");
                        // Movements are keyed by their destination (TO_) fields so the keys line
                        // up with the snapshot keys built from LOT, LOC, LPN_ID and CASE_ID.
                        Dictionary<string, List<inv_trans>> invTransGrpDatas = invTransDatas.GroupBy(g => CommonMethod.GenerateUniqueKey(g.TO_LOT, g.TO_LOC, g.TO_LPN_ID, g.TO_CASE_ID)).ToDictionary(k => k.Key, v => v.ToList());
                        LogEx.LogInfo($"库存快照根据库存Key值分组");
                        // Built before new rows are added, so it holds only carried rows; its
                        // lists reference the same objects as datas, so later quantity changes
                        // show up in datas.
                        Dictionary<string, List<inventory_history>> invHistoryGrpDatas = datas.GroupBy(g => CommonMethod.GenerateUniqueKey(g.LOT, g.LOC, g.LPN_ID, g.CASE_ID)).ToDictionary(k => k.Key, v => v.ToList());
                        List<inventory_history> newInvDatas = new List<inventory_history>();
                        LogEx.LogInfo($"循环处理交易量0的交易信息，生成新的库存快照信息");
                        // 循环处理交易量0的交易信息，生成新的库存快照信息
                        foreach (var item in invTransGrpDatas.Where(w => !invHistoryGrpDatas.Keys.Contains(w.Key)))
                        {
                            // Movements for a key missing from the snapshot are summed; a key
                            // whose movements net to zero, e.g. +10 and -10, produces no row.
                            var sumQty = item.Value.Sum(s => s.TRANS_QTY);
                            // 不等0的数据
                            if (sumQty != decimal.Zero)
                            {
                                // The first movement of the key is mapped to a single row that
                                // carries the summed quantity of all its movements.
                                var newRow = AutoMapperTool.Map<inv_trans, inventory_history>(item.Value.First());
                                newRow.INV_QTY = sumQty;
                                newInvDatas.Add(newRow);
                            }
                        }
                        LogEx.LogInfo($"生成新的库存快照信息结束");
                        // 加载缓存库存快照货主货品
                        foreach (var item in newInvDatas.GroupBy(g => string.IsNullOrEmpty(g.SKU_OWNER_ID) ? g.OWNER_ID : g.SKU_OWNER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.SKU_ID).Distinct().ToList()))
                        {
                            // Loads the SKUs of each owner into the cache so the SKU lookups below
                            // and the SKU_NAME fill-in can find them; SKU_OWNER_ID is preferred
                            // over OWNER_ID when set.
                            _cacheOwnerInfo.AddSkus(item.Key, item.Value.ToArray());
                        }
                        foreach (var item in newInvDatas.GroupBy(g => g.OWNER_ID))
                        {
                            // Default-value rules are applied per owner and only when that owner
                            // has settings (HasSetting).
                            processor.Init(item.Key, null);

                            if (processor.HasSetting)
                            {
                                //inventory Data
                                foreach (var detail in item)
                                {
                                    var SkuOwnerID = detail.SKU_OWNER_ID ?? detail.OWNER_ID;
                                    processor.SetInventoryData(detail);
                                    // The SKU DTO is built from the cached SKU, its rule, UDF and
                                    // alias, so the rules can draw on SKU data as well as the row.
                                    processor.SetSkuData(SCM.WMS7.DTO.AutoMapper.BuilderDTO<SkuEditDTO>(new object[] { _cacheOwnerInfo.GetSku(SkuOwnerID, detail.SKU_ID),
                                        _cacheOwnerInfo.GetSkuRule(SkuOwnerID, detail.SKU_ID),
                                        _cacheOwnerInfo.GetSkuUdf(SkuOwnerID, detail.SKU_ID),
                                        _cacheOwnerInfo.GetSkuAlias(SkuOwnerID, detail.SKU_ID)}));
                                    processor.SetDataDefault<inventory_history>(detail);
                                }
                            }
                        }
                        LogEx.LogInfo($"加载新的库存快照货主货品信息");
                        // New rows start a fresh inventory-day count of 1 and no free storage
                        // days, unlike carried rows, which continue their count.
                        newInvDatas.ForEach(f =>
                        {
                            int days = 1;
                            f.INV_DAY = date.ToString("yyyy-MM-dd");
                            f.GUID = System.Guid.NewGuid().ToString("N");
                            f.STORAGE_GEN_MODE = StorageGenMode.DailyInv;
                            f.IS_BILLING = "N";
                            f.CREATED_BY = loginUser.UserID;
                            f.CREATED_DATE = System.DateTime.Now;
                            f.UPDATED_BY = loginUser.UserID;
                            f.UPDATED_DATE = System.DateTime.Now;
                            f.INV_DAYS = days;
                            f.FREE_STORAGE_DAYS = 0;
                            // The cached SKU name wins; the mapped name is kept only when no
                            // cached SKU is found.
                            f.SKU_NAME = _cacheOwnerInfo.GetSku(string.IsNullOrEmpty(f.SKU_OWNER_ID) ? f.OWNER_ID : f.SKU_OWNER_ID, f.SKU_ID)?.SKU_NAME ?? f.SKU_NAME;
                        });

                        LogEx.LogInfo($"循环赋值信息库存快照信息");
                        // 碰撞数据
                        datas.AddRange(newInvDatas);
                        LogEx.LogInfo($"循环修改交易大于0的库存快照库存量");
                        // 循环修改交易大于0的库存快照库存量
                        List<inventory_history> invDatas = new List<inventory_history>();
                        // For keys that had both snapshot rows and movements, only the first row
                        // is picked, so the net movement is applied once per key and not once per
                        // row.
                        foreach (var item in invHistoryGrpDatas.Where(w => invTransGrpDatas.Keys.Contains(w.Key)))
                        {
                            invDatas.Add(item.Value.First());
                        }

                        invDatas.ForEach(f =>
                        {
                            // Only the first row of each key receives the full summed movement for
                            // that key, so the movement is added once per key.
                            f.INV_QTY = f.INV_QTY + invTransGrpDatas[CommonMethod.GenerateUniqueKey(f.LOT, f.LOC, f.LPN_ID, f.CASE_ID)].Sum(s => s.TRANS_QTY);
                        });
                        LogEx.LogInfo($"循环修改交易大于0的库存快照库存量结束");
                        // All rows, carried and new, are regrouped by key so each key's total can
                        // be checked as a whole.
                        Dictionary<string, List<inventory_history>> datasGrp = datas.GroupBy(g => CommonMethod.GenerateUniqueKey(g.LOT, g.LOC, g.LPN_ID, g.CASE_ID)).ToDictionary(k => k.Key, v => v.ToList());
                        datas = new List<inventory_history>();
                        LogEx.LogInfo($"排除掉分组处理库存快照中根据交易计算为0的数据");
                        // Keys whose rows total zero or less are dropped, e.g. a carried 8 with
                        // movements of -8 leaves 0 and the key disappears.
                        foreach (var item in datasGrp.Where(w => w.Value.Sum(s => s.INV_QTY) > decimal.Zero).Select(s => s.Value))
                        {
                            if (item.Count > 1)
                            {
                                // A mix of positive and negative rows in one key is reduced by
                                // pairing rows of equal absolute quantity.
                                bool check = item.Any(a => a.INV_QTY < decimal.Zero);
                                if (check)
                                {
                                    // Rows are grouped by absolute quantity and only groups with a
                                    // positive sum survive, e.g. rows 5, -5 and 3 keep just the 3,
                                    // because 5 and -5 cancel.
                                    foreach (var it in item.GroupBy(g => Math.Abs(g.INV_QTY.Value)).Where(w => w.Sum(s => s.INV_QTY) > decimal.Zero).Select(s => s.ToList()))
                                    {
                                        datas.AddRange(it);
                                    }
                                    continue;
                                }
                            }
                            // A single row, or a group with no negative row, is kept whole.
                            datas.AddRange(item);
                        }
                        LogEx.LogInfo($"排除当前库存快照已计费的信息");
                        // 获取当前库存快照
                        invHis = _unitofWork.DataContext.inventory_history.AsNoTracking()
                            .Where(q => q.INV_DAY == nowDateStr &&
                                        q.STORAGE_GEN_MODE == StorageGenMode.DailyInv &&
                                        q.IS_BILLING == "Y").ToList();
                        // 排除当前已计费快照信息
                        if (invHis.Any())
                        {
                            var containsHis = invHis.Select(s => new
                            {
                                INV_DAY = s.INV_DAY,
                                OWNER_ID = s.OWNER_ID,
                                SKU_ID = s.SKU_ID,
                            });
                            // Same billed-row exclusion as the no-movement branch, applied after
                            // all quantity changes.
                            datas = datas.Where(w => !containsHis.Contains(new
                            {
                                INV_DAY = w.INV_DAY,
                                OWNER_ID = w.OWNER_ID,
                                SKU_ID = w.SKU_ID,
                            })).ToList();

                        }

                    }
                    LogEx.LogInfo($"库存快照整理数据结束");
                    // The deletion runs before the insert below, so removing the day's existing
                    // rows cannot touch the rows written by this call.
                    if (condition.IS_DELEATE == "Y")
                    {
                        LogEx.LogInfo($"删除当前未计费的库存快照");
                        DelInvHis(date.ToString("yyyy-MM-dd"));
                        LogEx.LogInfo($"删除当前未计费的库存快照结束");
                    }
                    LogEx.LogInfo($"循环更新库存快照其他数量信息");

                    // 库存快照 关联 库位占用表
                    List<inv_lot_loc_lpn_case> _Lot_Loc_Lpn_Cases = new List<inv_lot_loc_lpn_case>();
                    // Occupancy rows are fetched by LOT only, then matched on the full key below.
                    var LotS = datas.Select(s => s.LOT).Distinct().ToList();
                    int index = 0;
                    while (true)
                    {
                        // LOTs are queried in batches of 1000, e.g. 2500 LOTs give batches of
                        // 1000, 1000 and 500, and the fourth pass finds none and ends the loop.
                        var _LotS = LotS.Skip(index * 1000).Take(1000).ToList();
                        if (!_LotS.Any())
                        {
                            break;
                        }
                        List<ConditionItem> Items = new List<ConditionItem>()
                        {
                            new ConditionItem()
                            {
                                Field = nameof(inv_lot_loc_lpn_case.LOT) ,
                                Method = QueryMethod.InArray,
                                Value = _LotS.ToArray()
                            }
                        };
                        _Lot_Loc_Lpn_Cases.AddRange(CommonMethod.FetchAllData<inv_lot_loc_lpn_case>(_unity, Items, "LOT,LOC,LPN_ID,CASE_ID"));
                        index++;
                    }
                    // Grouping by the four key fields lets one occupancy lookup serve every row of
                    // a key.
                    var groups = datas.GroupBy(g => new
                    {
                        g.LOT,
                        g.LOC,
                        g.LPN_ID,
                        g.CASE_ID
                    });
                    foreach (var group in groups)
                    {
                        // The first occupancy row with the same LOT, LOC, LPN_ID and CASE_ID
                        // supplies the quantities for the whole group.
                        var _Lot_Loc_Lpn_Case = _Lot_Loc_Lpn_Cases.FirstOrDefault(p => p.LOC == group.Key.LOC && p.LOT == group.Key.LOT && p.LPN_ID == group.Key.LPN_ID && group.Key.CASE_ID == p.CASE_ID);
                        if (_Lot_Loc_Lpn_Case == null)
                        {
                            // Without occupancy data the whole stock counts as available, floored
                            // at zero.
                            group.ForEach(f =>
                            {
                                f.ALLOCATED_QTY = 0;
                                f.HOLD_QTY = 0;
                                f.PICKED_QTY = 0;
                                f.PUTAWAY_QTY = 0;
                                f.AVAILABLE_QTY = f.INV_QTY;
                                if (f.AVAILABLE_QTY < decimal.Zero)
                                {
                                    f.AVAILABLE_QTY = 0;
                                }
                            });
                        }
                        else
                        {
                            group.ForEach(f =>
                            {

                                f.ALLOCATED_QTY = _Lot_Loc_Lpn_Case.ALLOCATED_QTY;
                                f.HOLD_QTY = _Lot_Loc_Lpn_Case.HOLD_QTY;
                                f.PICKED_QTY = _Lot_Loc_Lpn_Case.PICKED_QTY;
                                f.PUTAWAY_QTY = _Lot_Loc_Lpn_Case.PUTAWAY_QTY;
                                // Available is stock minus allocated, picked, putaway, hold and
                                // take-up, floored at zero, e.g. 100 - 20 - 10 - 0 - 5 - 15 = 50.
                                f.AVAILABLE_QTY = (f.INV_QTY - f.ALLOCATED_QTY - f.PICKED_QTY - f.PUTAWAY_QTY - f.HOLD_QTY) - _Lot_Loc_Lpn_Case.TAKEUP_QTY;
                                if (f.AVAILABLE_QTY < decimal.Zero)
                                {
                                    f.AVAILABLE_QTY = 0;
                                }
                            });
                        }
                    }
                    LogEx.LogInfo($"循环更新库存快照其他数量信息结束");
                    LogEx.LogInfo($"批量写入库存快照信息");
                    // 插入库存快照
                    ExecSqlListByData(datas);
                    LogEx.LogInfo($"批量写入库存快照信息结束");
                    // A successful run that found billed rows for the day reports Inv_000206 in
                    // place of the plain success message.
                    if (invHis != null && invHis.Any())
                    {
                        return new SyncResult
                        {
                            DATA_ID = date.ToString("yyyy-MM-dd"),
                            IS_OK = "Y",
                            ERROR_MSG = C.R("Inv_000206")
                        };
                    }
                }
                else
                {
                    // A missing date, left at DateTime.MinValue, is turned into an "N" result by
                    // the catch block below.
                    throw new Exception(C.R("Inv_000207"));
                }
            }
            catch (Exception err)
            {
                // Every exception in the block is logged and its message returned with IS_OK "N";
                // nothing is rethrown to the caller.
                LogEx.LogError(err);
                return new SyncResult
                {
                    DATA_ID = date.ToString("yyyy-MM-dd"),
                    IS_OK = "N",
                    ERROR_MSG = err.Message
                };
            }

            // Reached after a successful write when the day had no billed rows.
            return new SyncResult
            {
                DATA_ID = date.ToString("yyyy-MM-dd"),
                IS_OK = "Y",
                ERROR_MSG = C.R("Inv_000208")
            };
        }
    }
}
