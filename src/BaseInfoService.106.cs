/*
 * Builds one day's inventory snapshot for every owner whose storage mode is daily inventory. It
 * deletes today's unbilled snapshot rows and loads nonzero inventory rows in batches of 1000
 * owners, together with their lots and lot attributes. It then loads the SKUs, SKU rules and pack
 * levels 3 and 4 for the collected rows in batches of 1000 keys. The rows are split into lists
 * that BuildInvHis processes through MultiTaskFactory, and the per-list results are summed into
 * one log line. Because the Obsolete attribute passes true, any call to this method is a compile
 * error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.Contract.RoleManage.DTO;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.UserSession;
using Dapper;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using Autofac;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 每日库存快照
        /// </summary>
        /// <param name="wh">基础数据</param>
        /// <returns></returns>
        [Obsolete("此方法已废弃,建议使用InvService.AutoExecInsetInvHis", true)]
        public string AutoExecInsetInvHisOld(WHConfigQueryDTO wh)
        {
            LogEx.LogInfo(C.R("MessageService_000015:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // wh is passed by ref, so GetUnityContainer may reassign it. Every repository and the
            // unit of work below are resolved from this one container, so all reads and deletes go
            // through the same context.
            var container = UnityTool.GetUnityContainer(ref wh);
            var ownerRepository = container.Resolve<CrudRepository<owner>>();
            var invLotRepository = container.Resolve<CrudRepository<inv_lot>>();
            var invlocRepository = container.Resolve<CrudRepository<inv_lot_loc_lpn_case>>();
            var skuRepository = container.Resolve<CrudRepository<sku>>();
            var skuRuleRepository = container.Resolve<CrudRepository<sku_rule>>();
            var attrRepository = container.Resolve<CrudRepository<lot_attribute>>();
            var packRepository = container.Resolve<CrudRepository<pack_detail>>();

            var _unitofWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            // The user and session id are read once here and handed to every BuildInvHis call
            // below.
            var loginUser = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            //屏蔽EF缓存
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            //箱级和箱内件库存
            List<string> packLevel = new List<string> { "3", "4" };
            LogEx.LogInfo(C.R("MessageService_000016:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Only owners whose STORAGE_GEN_MODE equals DailyInv take part; owners are fetched
            // 1000 per page ordered by OWNER_ID.
            List<ConditionItem> conditionList = new List<ConditionItem>
            {
                 new ConditionItem { Field="STORAGE_GEN_MODE",Method= QueryMethod.Equal,Value= StorageGenMode.DailyInv }
            };
            var ownerlist = CommonMethod.FetchAllData<owner>(container, conditionList, "OWNER_ID", 1000, false);
            // With no such owner the method throws before anything is deleted or built.
            if (ownerlist.Count == 0)
            {
                throw new BusinessException("没有需要每日库存快照的货主信息");
            }
            // These distinct ids drive the owner batches and also filter SKU rules by their real
            // owner.
            List<string> ownerids = ownerlist.Select(s => s.OWNER_ID).Distinct().ToList();
            List<ConditionItem> conditions = new List<ConditionItem>();

            //是否开启头寸为0的SKU也需要生成库存快照
            bool isSysInvSetting = CommonMethod.IsSysSetting("SYS-10035", container);

            // One timestamp is taken for the whole run and passed to every BuildInvHis call. Its
            // date part selects today's existing snapshot rows.
            DateTime execDate = DateTime.Now;
            //重跑同一天，会删除之前的快照再生成
            string exceDate = execDate.ToString("yyyy-MM-dd");
            LogEx.LogInfo(C.R("MessageService_000018:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            List<ConditionItem> conditionListHisQuery = new List<ConditionItem>
            {
                 new ConditionItem { Field="INV_DAY",Method= QueryMethod.Equal,Value= exceDate },
                 new ConditionItem { Field="STORAGE_GEN_MODE",Method= QueryMethod.Equal,Value= StorageGenMode.DailyInv }
            };
            // Loads every DailyInv history row for today, 10000 per page, split below into
            // unbilled rows to delete and billed rows to keep.
            var inventoryHistoryAllData = CommonMethod.FetchAllData<inventory_history>(container, conditionListHisQuery, "GUID", 10000, false);
            LogEx.LogInfo(C.R("MessageService_000019:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Rows with IS_BILLING "Y" are never deleted; every other value, including null, is
            // deleted.
            var inventoryHistories = inventoryHistoryAllData.Where(w => w.IS_BILLING != "Y").ToList();
            if (inventoryHistories.Any())
            {
                List<Tuple<string, object[]>> deleteSql = new List<Tuple<string, object[]>>();
                // Deletes are chunked into statements of at most 500 GUID parameters. For 1200
                // rows the chunks hold 500, 500 and 200, and the loop stops because 200 is under
                // 500. For exactly 1000 rows, the third Take is empty and the loop stops there.
                if (inventoryHistories.Count > 500)
                {
                    //删除旧的数据
                    int delSkip = 0;
                    while (true)
                    {
                        var ids = inventoryHistories.Skip(delSkip * 500).Take(500).ToList();
                        if (ids.Count == 0)
                        {
                            break;
                        }
                        // The IN list is built as {0},{1},..., which ExecuteSqlRaw turns into
                        // parameters bound to the GUID array, so no GUID text is spliced into the
                        // SQL.
                        string sqlObj = $"DELETE FROM INVENTORY_HISTORY WHERE GUID IN({string.Join(",", ids.Select((s, index) => "{" + index + "}"))}) ";
                        deleteSql.Add(new Tuple<string, object[]>(sqlObj, ids.Select(s => (object)s.GUID).ToArray()));
                        if (ids.Count < 500)
                        {
                            break;
                        }
                        delSkip++;
                    }
                }
                else
                {
                    string sqlObj = $"DELETE FROM INVENTORY_HISTORY WHERE GUID IN({string.Join(",", inventoryHistories.Select((s, index) => "{" + index + "}"))}) ";
                    deleteSql.Add(new Tuple<string, object[]>(sqlObj, inventoryHistories.Select(s => (object)s.GUID).ToArray()));
                }
                LogEx.LogInfo(C.R("MessageService_000020:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                deleteSql.ForEach(f =>
                {
                    _unitofWork.DataContext.Database.ExecuteSqlRaw(f.Item1, f.Item2); //注意大数据量
                });

                // The deletes are committed before any new snapshot rows are built.
                _unitofWork.Commit(true);
                LogEx.LogInfo(C.R("MessageService_000021:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            // Billed rows for today stay in place, and their owner–SKU pairs are later kept out of
            // the rebuilt data.
            List<inventory_history> BuildInvDayHis = inventoryHistoryAllData.Where(w => w.IS_BILLING == "Y").ToList();

            var invLocList = new List<inv_lot_loc_lpn_case>();
            List<inv_lot> invLotList = new List<inv_lot>();
            List<lot_attribute> lotattrList = new List<lot_attribute>();
            int exp = 0;
            LogEx.LogInfo(C.R("MessageService_000022:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Owner ids are processed 1000 at a time; the loop ends when Skip passes the end of
            // the list.
            while (true)
            {
                List<string> tempids = ownerids.Skip(exp * 1000).Take(1000).ToList();
                if (tempids.Count == 0)
                {
                    break;
                }
                LogEx.LogInfo(C.R("MessageService_000023:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                conditions.Clear();
                conditions.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.In_String, Value = tempids.ToArray() });
                // Only locations with a nonzero INV_QTY are read; zero positions enter only
                // through the SYS-10035 branch.
                conditions.Add(new ConditionItem { Field = "INV_QTY", Method = QueryMethod.NotEqual, Value = 0 });
                var entityAllData = CommonMethod.FetchAllData<inv_lot_loc_lpn_case>(container, conditions, "LOT", 10000, false);
                // An owner batch with no stock advances the page counter and skips all lot lookups
                // for that batch.
                if (!entityAllData.Any())
                {
                    exp += 1;
                    continue;
                }
                LogEx.LogInfo(C.R("MessageService_000024:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + C.R(",MessageService_000025：") + entityAllData.Count.ToString());

                if (isSysInvSetting)
                {
                    entityAllData.AddRange(GenerateCurrentDayInv(tempids, container));
                }

                // Lot ids from the batch, including appended zero-position rows, are looked up in
                // chunks of 1000 for both inv_lot and lot_attribute.
                List<string> lotids = entityAllData.Select(s => s.LOT).Distinct().ToList();
                List<inv_lot> list_temp = new List<inv_lot>();
                List<lot_attribute> attrlist_temp = new List<lot_attribute>();
                int expTemp = 0;
                while (true)
                {
                    var templotids = lotids.Skip(expTemp * 1000).Take(1000).ToList();

                    if (templotids.Count == 0)
                    {
                        break;
                    }
                    LogEx.LogInfo(C.R("MessageService_000026:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    var invlots = invLotRepository.GetByQuery(q => templotids.Contains(q.LOT), true);
                    if (invlots.Any())
                    {
                        list_temp.AddRange(invlots);
                    }
                    LogEx.LogInfo(C.R("MessageService_000027:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + C.R(",MessageService_000025：") + list_temp.Count.ToString());
                    LogEx.LogInfo(C.R("MessageService_000028:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    var lotattrs = attrRepository.GetByQuery(q => templotids.Contains(q.LOT), true).ToList();
                    if (lotattrs.Any())
                    {
                        attrlist_temp.AddRange(lotattrs);
                    }
                    LogEx.LogInfo(C.R("MessageService_000029:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + C.R(",MessageService_000025：") + attrlist_temp.Count.ToString());
                    expTemp++;
                }
                // Inventory rows whose OWNER_ID and SKU_ID pair matches a billed history row are
                // dropped; Tuple equality compares the two strings by value. Lots loaded above for
                // dropped rows stay in the lot lists.
                if (BuildInvDayHis.Any())
                {
                    //移除掉有实时的，用实时替换
                    entityAllData = entityAllData.Where(w => !BuildInvDayHis.Select(s => new Tuple<string, string>(s.OWNER_ID, s.SKU_ID)).Contains(new Tuple<string, string>(w.OWNER_ID, w.SKU_ID))).ToList();
                }
                invLocList.AddRange(entityAllData);
                invLotList.AddRange(list_temp);
                lotattrList.AddRange(attrlist_temp);
                exp += 1;
            }

            // SKU ids are taken from the rows kept across all owner batches.
            List<string> skuids = invLocList.Select(p => p.SKU_ID).Distinct().ToList();
            //账号落实在货主维度，sku对象类带出货主别名，通过这个获取相应的SKU
            List<string> skuOwnerIds = new List<string>();
            // SKU master data is keyed by the owner's SKU_OWNER_ID when set, otherwise by
            // OWNER_ID. For example, two owners sharing one SKU owner add a single id.
            foreach (var item in ownerlist)
            {
                string ssid = null;
                if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                {
                    ssid = item.OWNER_ID;
                }
                else
                {
                    ssid = item.SKU_OWNER_ID;
                }
                if (!skuOwnerIds.Contains(ssid))
                {
                    skuOwnerIds.Add(ssid);
                }
            }
            List<sku> skuList = new List<sku>();
            // The open for loop ends when a 1000-id slice comes back empty.
            for (int i = 0; ; i++)
            {
                var tempSkuIdList = skuids.Skip(i * 1000).Take(1000).ToList();
                if (tempSkuIdList.Count == 0)
                {
                    break;
                }
                // A SKU must match both a collected SKU id and one of the SKU owner ids, so a SKU
                // id listed under several such owners yields several rows.
                var entitylist = skuRepository.GetByQuery(q => tempSkuIdList.Contains(q.SKU_ID) && skuOwnerIds.Contains(q.OWNER_ID), true);
                if (entitylist.Any())
                {
                    skuList.AddRange(entitylist);
                }
            }

            List<sku_rule> skuRuleList = new List<sku_rule>();
            for (int i = 0; ; i++)
            {
                var tempSkuIdList = skuids.Skip(i * 1000).Take(1000).ToList();
                if (tempSkuIdList.Count == 0)
                {
                    break;
                }
                // SKU rules are matched against the real owner ids, not the SKU owner aliases used
                // for the SKU master.
                var entitylist = skuRuleRepository.GetByQuery(q => tempSkuIdList.Contains(q.SKU_ID) && ownerids.Contains(q.OWNER_ID), true);
                if (entitylist.Any())
                {
                    skuRuleList.AddRange(entitylist);
                }
            }

            // Pack ids come from the SKUs found, so rows whose SKU was not found contribute no
            // pack data.
            List<string> packids = skuList.Select(p => p.PACK_ID).Distinct().ToList();
            List<pack_detail> packList = new List<pack_detail>();
            for (int i = 0; ; i++)
            {
                var tempPackIdList = packids.Skip(i * 1000).Take(1000).ToList();
                if (tempPackIdList.Count == 0)
                {
                    break;
                }
                // Only pack details at levels 3 and 4 are loaded.
                var entitylist = packRepository.GetByQuery(q => tempPackIdList.Contains(q.PACK_ID) && packLevel.Contains(q.PACK_LEVEL), true);
                if (entitylist.Any())
                {
                    packList.AddRange(entitylist);
                }
            }

            LogEx.LogInfo(C.R("MessageService_000030:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            List<BuildInvHisDelegate> delegates = new List<BuildInvHisDelegate>();
            List<object> paraContainer = new List<object>();
            foreach (var item in invLocList)
            {
                BuildInvHisDelegate d = BuildInvHis;
                // Each kept inventory row goes into paraContainer, which ThreadExecLimit splits
                // into lists for the workers.
                paraContainer.Add(item);
                delegates.Add(d);
            }
            // Each list is handed to BuildInvHis with its index and the shared lookup lists. These
            // lists are only read here, and each call returns a SyncResult whose DATA carries a
            // count.
            List<SyncResult> resTemp = MultiTaskFactory.GetResult<List<inv_lot_loc_lpn_case>, SyncResult>(CommonMethod.ThreadExecLimit<inv_lot_loc_lpn_case>(paraContainer, false, 10).Select(s => s as List<inv_lot_loc_lpn_case>).ToList(), (item, index) =>
            {
                return BuildInvHis(index, item, execDate, lotattrList, invLotList, skuList, skuRuleList, packList, loginUser, userssid, wh);
            });
            LogEx.LogInfo(C.R("MessageService_000031:") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Sum over int? returns 0 for an empty or all-null sequence, so .Value does not throw.
            // For two successful lists reporting 40 and 35, successCount is 75.
            int successCount = resTemp.Where(w => w.IS_OK == "Y").Sum(s => s.DATA as int?).Value;
            var ErrList = resTemp.Where(w => w.IS_OK == "N").ToList();
            int ErrCount = 0;
            string err = string.Empty;
            if (ErrList.Any())
            {
                // Failed lists add their DATA counts and comma-joined ERROR_MSG texts to the
                // summary.
                ErrCount = ErrList.Sum(s => s.DATA as int?).Value;
                err = string.Join(",", ErrList.Select(s => s.ERROR_MSG).ToArray());
            }
            // Logs the total row count, the success count, and either the formatted error detail
            // or "0" when nothing failed.
            LogEx.LogInfo(string.Format(C.R("MessageService_000032"), invLocList.Count, successCount, ErrCount > 0 ? string.Format(C.R("MessageService_000033"), ErrCount, err) : "0"));
            // The same resource message is returned whether or not some lists failed; failures
            // appear only in the log.
            return C.R("MessageService_000034");
        }
    }
}
