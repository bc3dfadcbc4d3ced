/*
 * Splits incoming data objects by their semicolon-separated warehouse ids and pushes each
 * warehouse's share through a sync delegate chosen by the objects' runtime type. The collected
 * SyncResult entries are returned as JSON, and deletion sync uses the same split with the
 * warehouse ids carried in each row's last column. The other methods resolve a container for one
 * warehouse through UnityTool.GetUnityContainer and work inside it. They cancel receipt
 * completion, read customers under the user's authority conditions, and fetch print data from a
 * template, summing its columns and marking the record printed. Automatic inventory holds gather
 * stock by reason, filter it, and commit each hold in its own read-committed transaction.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
//增加扩展字段时需要使用此命名空间
using Extra;
using SCM.WMS7.DTO.Other.Page;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// WMS7.0 基础信息服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 同步数据
        /// </summary>
        /// <param name="objList">数据对象列表</param>
        /// <returns>处理结果</returns>
        public string SyncData(List<object> objList)
        {
            // Results from every warehouse are gathered here, and only this list is serialized and
            // returned, so a null or empty input returns the serialized empty list.
            var batchSyncResult = new List<SyncResult>();
            var result = new ConcurrentDictionary<int, List<SyncResult>>();

            if (objList != null && objList.Count > 0)
            {
                DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
                string userSessionID = UserContext.GetUserSessionID();
                SearchParameters searchParameters = new SearchParameters();
                searchParameters.PageInfo.PageSize = 9999;
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "IS_ACTIVE",
                    Method = QueryMethod.EqualsTo,
                    Value = "Y"
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "TTID",
                    Method = QueryMethod.EqualsTo,
                    Value = loginUser.TTID
                });
                // Warehouse configurations are matched to each warehouse key by WH_GID below.
                var whConfigs = CommonMethod.GetWhconfigs();//简化错误判断数据
                CommonMethod.CheckExtRight(loginUser);

                // Maps each warehouse id to the objects that belong to it. An object whose WH_ID
                // is "A;B" is added to both lists, so it is synced once for each warehouse.
                Dictionary<string, List<object>> whData = new Dictionary<string, List<object>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (var vo in objList)
                    {
                        // WH_ID is looked up by reflection on the type of the first element, and
                        // that property is then read from every object; if the type has no WH_ID,
                        // nothing is grouped and nothing is synced.
                        PropertyInfo prop = objList[0].GetType().GetProperties().Where(w => w.Name == "WH_ID").FirstOrDefault();
                        if (prop != null)
                        {
                            string whStr = prop.GetValue(vo, null)?.ToString();
                            // A null WH_ID becomes an empty string. The empty segments produced by
                            // it, by ";;" or by a trailing ";" are skipped by the check below.
                            var whIds = (whStr ?? "").Split(';').ToList();
                            foreach (var whId in whIds)
                            {
                                if (whId != null && !whId.Equals(""))
                                {
                                    if (whData.ContainsKey(whId))
                                    {
                                        whData[whId].Add(vo);
                                    }
                                    else
                                    {
                                        whData.Add(whId, new List<object>() { vo });
                                    }
                                }
                            }
                        }
                    }
                }

                //多线程执行ThreadCount 和 LimitCount
                List<SyncDelegate> delegate_arr = new List<SyncDelegate> { };
                List<List<object>> parameter_arr = new List<List<object>> { };
                List<WHConfigQueryDTO> listPara = new List<WHConfigQueryDTO> { };

                List<IAsyncResult> iAsyncResultList = new List<IAsyncResult> { };

                foreach (var item in whData)
                {
                    // The number of parts is the warehouse's item count divided by its thread
                    // setting, using integer division, and only when the count exceeds that
                    // setting. With 2500 objects and a setting of 1000 this gives 2 parts; with
                    // 800 objects it stays at 1.
                    int MaxThreadCount = 1;
                    if (item.Value.Count > CacheMethod.GetWhThreadCount(item.Key))
                    {
                        MaxThreadCount = item.Value.Count / CacheMethod.GetWhThreadCount(item.Key);
                    }
                    // When no configuration matches the key, null is passed on to the delegate as
                    // the warehouse configuration.
                    WHConfigQueryDTO WhConfigDto = whConfigs.Where(w => w.WH_GID == item.Key).FirstOrDefault();
                    List<object> objListThread = new List<object>();
                    BatchProcess<object> batchProcess = new BatchProcess<object>(null, item.Value.Count);
                    // Loads this warehouse's objects, divides them into MaxThreadCount parts and
                    // collects each part that GetProcessData hands out until IsProcessEnd reports
                    // the end.
                    batchProcess.Reset(item.Value);
                    batchProcess.DivideEqually(MaxThreadCount);
                    while (!batchProcess.IsProcessEnd)
                    {
                        objListThread.Add(batchProcess.GetProcessData());
                    }
                    List<object> objects = CommonMethod.ThreadExecLimit<object>(objListThread);
                    // The delegate is chosen from the full type name of this warehouse's first
                    // object, with an empty operation; deletion uses "DELETE" instead.
                    SyncDelegate dele = GetDelegate(item.Value[0].GetType().ToString(), "");
                    // Each work item is cast to List<object> and passed to the delegate. The login
                    // user and session id are read again inside the lambda for every call rather
                    // than captured from the outer variables.
                    List<SyncResult> syncResults = MultiTaskFactory.GetResult<object, SyncResult>(objects, (k, index) =>
                     {
                         return dele(k as List<object>, WhConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                     });
                    batchSyncResult.AddRange(syncResults);
                }
            }
            return JsonConvert.JsonSerializer(batchSyncResult);
        }

#pragma warning disable CA1305
        /// <summary>
        /// 批量同步
        /// </summary>
        /// <param name="data"></param>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<SyncResult> BatchSyncData(List<object> data, WHConfigQueryDTO whConfigDto)
        {
            // Logs the incoming count, or 0 when data is null.
            LogEx.LogInfo(String.Format(C.R("BaseInfoService_000133"), data?.Count ?? 0));
            List<SyncResult> syncResults = new List<SyncResult>();
            // Although named a thread count, this value is used below as the number of objects in
            // each slice.
            var threadCount = CommonMethod.GetSubModuleThreadsCount(unity, "BatchSyncData", 500);
            if (data != null && data.Count > 0)
            {
                #region 多线程执行
                int index = 0;
                // The batch delegate is picked from the first object's type name. When there is
                // none, an empty list is returned before the closing log line is written.
                var BatchSyncDelegate = GetBatchSynDelegate(data[0].GetType().ToString(), "");
                if (BatchSyncDelegate == null)
                {
                    return syncResults;
                }
                // Slices are processed one after another on this thread. With 1200 items and a
                // size of 500, the slices hold 500, 500 and 200, and the loop stops after the
                // short one. With exactly 1000 items, a third, empty slice ends the loop. A size
                // of zero gives an empty first slice, so nothing is processed.
                while (true)
                {
                    var dataItem = data.Skip(threadCount * index).Take(threadCount).ToList();
                    if (dataItem.Count == 0)
                    {
                        break;
                    }
                    // Results from every slice are appended in order; the final argument is always
                    // true here.
                    syncResults.AddRange(BatchSyncDelegate(dataItem, whConfigDto, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), true));
                    if (dataItem.Count < threadCount)
                    {
                        break;
                    }
                    index++;
                }

                #endregion
            }
            LogEx.LogInfo(C.R("BaseInfoService_000134"));
            return syncResults;
        }
#pragma warning restore CA1305

        /// <summary>
        /// 同步删除信息
        /// </summary>
        /// <param name="TypeStr">类型</param>
        /// <param name="objList">需要删除的项</param>
        /// <returns>删除结果</returns>
        public string SyncDeleteData(string TypeStr, List<List<string>> objList)
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            if (objList != null && objList.Count > 0)
            {
                var whConfigs = CommonMethod.GetWhconfigs();

                Dictionary<string, List<object>> whData = new Dictionary<string, List<object>>();
                if (objList != null && objList.Count > 0)
                {
                    foreach (var vo in objList)
                    {
                        // The last string of each row holds the warehouse ids separated by ';',
                        // with empty segments dropped. It is removed from the caller's list before
                        // the remaining key values are copied to an array, one copy per warehouse.
                        // Each row therefore needs at least one element.
                        var whIds = vo[vo.Count - 1].Split(';').Where(w => w != "").ToList();
                        vo.RemoveAt(vo.Count - 1);
                        foreach (var whId in whIds)
                        {
                            if (whData.ContainsKey(whId))
                            {
                                whData[whId].Add(vo.ToArray());
                            }
                            else
                            {
                                whData.Add(whId, new List<object>() { vo.ToArray() });
                            }
                        }
                    }
                }

                List<List<object>> objData = new List<List<object>>();
                // Delete rows go to the delegate in fixed slices of 10 per warehouse.
                int threadCount = 10;
                List<WHConfigQueryDTO> listPara = new List<WHConfigQueryDTO>();
                foreach (var item in whData)
                {
                    int index = 0;
                    while (true)
                    {
                        // For example, 23 rows for one warehouse give slices of 10, 10 and 3, and
                        // the next, empty slice ends the loop.
                        var _nowItem = item.Value.Skip(index * threadCount).Take(threadCount).ToList();
                        if (_nowItem.Count == 0)
                        {
                            break;
                        }
                        objData.Add(_nowItem);
                        WHConfigQueryDTO WhConfigDto = whConfigs.Where(w => w.WH_GID == item.Key).FirstOrDefault();
                        // listPara is filled in step with objData, so listPara[i] is the warehouse
                        // configuration for slice i. That entry is null when no configuration has
                        // a matching WH_GID.
                        listPara.Add(WhConfigDto);
                        index++;
                    }
                }
                // The "DELETE" delegate for TypeStr runs on each slice. Its configuration is found
                // through the index passed by GetResult, which must be the slice's position in
                // objData.
                syncResults = MultiTaskFactory.GetResult<List<object>, SyncResult>(objData, (item, index) =>
                 {
                     return GetDelegate(TypeStr, "DELETE")(item, listPara[index], UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                 });
            }
            return JsonConvert.JsonSerializer(syncResults);
        }

        #region 入库单取消关闭
        /// <summary>
        /// 入库取消完成
        /// </summary>
        /// <param name="receiptid">入库单号</param>
        /// <param name="whid">仓库id</param>
        /// <param name="status">状态</param>
        /// <param name="lineids">明细编号</param>
        /// <param name="receivingqtys">入库数量</param>
        /// <param name="receiptDate">入库日期</param>
        public void UpdateShippingIntransitStatus(string receiptid, string whid, string status, string lineids, string receivingqtys, string receiptDate)
        {
            // The warehouse is looked up by its GID, and an unknown id raises a BusinessException
            // before any work is done.
            var whConfig = CommonMethod.GetWHConfigByWHGID(whid);
            if (whConfig == null)
            {
                throw new BusinessException(C.R("BaseInfoService_000191"));
            }
            var unity = UnityTool.GetUnityContainer(ref whConfig);
            var result = unity.Resolve<OutboundInfoService>().UpdateShippingIntransitStatus(unity, receiptid, status, lineids, receivingqtys, receiptDate);
            // If any line reports IS_OK "N", one BusinessException is thrown whose message joins
            // the ERROR_MSG of every returned line with ';'.
            if (result.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                throw new BusinessException(string.Join(";", result.Select(s => s.ERROR_MSG).ToArray()));
            }
        }
        #endregion

        /// <summary>
        /// 获取打印模板
        /// </summary>
        /// <param name="printId">打印模板ID</param>
        /// <returns>打印模板</returns>
        public UdfPrintQueryDTO? GetWmsUdfPrintSetting(string printId)
        {
            // Uses the container obtained without a warehouse configuration, unlike the
            // warehouse-specific methods around it.
            var unity = UnityTool.GetUnityContainer();
            unity.Resolve<UnitOfWork<scmwmsContext>>();
            var model = unity.Resolve<CrudRepository<udf_print>>().GetByID(printId);
            UdfPrintQueryDTO dto = new UdfPrintQueryDTO();
            if (dto != null)
            {
                dto = SCM.WMS7.DTO.WmsAutoMapper.Mapper.Map<udf_print, UdfPrintQueryDTO>(model);
            }
            return dto;
        }

        /// <summary>
        /// 查询业主
        /// </summary>
        /// <param name="queryparameters">查询参数</param>
        /// <param name="wh">仓库</param>
        /// <returns>客户列表</returns>
        public List<CustomerEditDTO> GetCustomerData(SearchParameters queryparameters, WHConfigQueryDTO wh)
        {
            string sqlStr = string.Empty;
            List<CustomerEditDTO> listCustomerEditDTO = new List<CustomerEditDTO>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var customerRepository = unity.Resolve<CrudRepository<customer>>();
            // The authority conditions are appended to the caller's SearchParameters object, so
            // reusing that object for another call adds them again.
            queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unity, "CUSTOMER"));
            // Only the page described by queryparameters is read, and each entity is mapped into a
            // new CustomerEditDTO.
            List<customer> listCustomer = customerRepository.GetByPage(queryparameters).ToList();
            if (listCustomer != null && listCustomer.Count > 0)
            {
                foreach (customer obj in listCustomer)
                {
                    CustomerEditDTO CustomerEditDTO = new CustomerEditDTO();
                    SCM.WMS7.DTO.WmsAutoMapper.Mapper.Map(obj, CustomerEditDTO);
                    listCustomerEditDTO.Add(CustomerEditDTO);
                }
            }
            return listCustomerEditDTO;
        }

        /// <summary>
        /// 打印单据查询
        /// </summary>
        /// <param name="whconfig">仓库配置</param>
        /// <param name="templateId">打印模板ID</param>
        /// <returns>打印数据Id列表</returns>
        public List<string>? GetPrintDataIds(WHConfigQueryDTO whconfig, string templateId)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig);
            // An unknown template id returns null rather than an empty list.
            var template = GetPrintTemplate(unity, templateId);
            if (template == null)
            {
                return null;
            }
            var repo = unity.Resolve<CrudRepository>();
            // The template's SQL_CONTENT is run as stored, and its result is returned as the list
            // of printable record ids.
            return repo.SqlQuery(template.SQL_CONTENT);
        }

        /// <summary>
        /// 打印数据查询
        /// </summary>
        /// <param name="whconfig">仓库配置</param>
        /// <param name="templateId">打印模板ID</param>
        /// <param name="id">打印数据ID</param>
        /// <returns>打印数据</returns>
        public PrintDataQueryDTO? GetPrintData(WHConfigQueryDTO whconfig, string templateId, string id)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig);
            var template = GetPrintTemplate(unity, templateId);
            if (template == null)
            {
                return null;
            }
            CrudRepository repo = unity.Resolve<CrudRepository>();
            // Header and details are both queried with the same record id, and the header layout
            // comes from UDF4 split on '|'.
            var dto = new PrintDataQueryDTO()
            {
                Header = repo.SqlPrintData(template.HEADER_CONTENT, id),
                Details = repo.SqlPrintData(template.DETAIL_CONTENT, id),
                HeaderLayout = template.UDF4.Split('|').ToList()
            };
            // SUM_FIELD is a comma-separated list of detail column names, and one summary entry is
            // produced per name, in the same order.
            if (!string.IsNullOrEmpty(template.SUM_FIELD))
            {
                dto.DetailSummary = new List<PrintData>();
                string[] sum_fields = template.SUM_FIELD.Split(',');
                for (int i = 0; i < sum_fields.Length; i++)
                {
                    var field = sum_fields[i];
                    var summary = new PrintData()
                    {
                        Name = field,
                        Data = new List<string>()
                    };
                    // A name that matches no detail column yields a single empty string rather
                    // than a zero.
                    var d = dto.Details.FirstOrDefault(n => n.Name == field);
                    if (d == null)
                    {
                        summary.Data.Add("");
                    }
                    else
                    {
                        // Empty values count as 0 and the rest go through Convert.ToDecimal, so a
                        // non-numeric value raises a FormatException. For example, "1.5", "" and
                        // "2" sum to 3.5, which is then formatted with decimal.ToString().
                        summary.Data.Add(d.Data.Select(n => string.IsNullOrEmpty(n) ? 0.00m : Convert.ToDecimal(n)).Sum().ToString());
                    }
                    dto.DetailSummary.Add(summary);
                }
            }
            return dto;
        }

        /// <summary>
        /// 修改打印次数
        /// </summary>
        /// <param name="whconfig">仓库配置</param>
        /// <param name="templateId">打印模板ID</param>
        /// <param name="id">打印数据ID</param>
        public void UpdatePrintDataId(WHConfigQueryDTO whconfig, string templateId, string id)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig);
            var template = GetPrintTemplate(unity, templateId);
            if (template == null)
            {
                return;
            }
            // Writes directly through the database of the container's unit of work, outside the
            // repository layer.
            var database = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database;
            // The table name comes from UDF1, the flag column from UDF2 and the key column from
            // UDF3, each passed through ReplaceSpecialCharacter. The record id is bound as
            // parameter {0}, written as {{0}} so the interpolated string keeps the placeholder.
            var sql = $"UPDATE {StringUtil.ReplaceSpecialCharacter(template.UDF1)} SET {StringUtil.ReplaceSpecialCharacter(template.UDF2)}='Y' WHERE {StringUtil.ReplaceSpecialCharacter(template.UDF3)}={{0}}";
            // When no existing row was updated, a row holding the key and 'Y' is inserted instead,
            // so the record ends up flagged either way.
            if (database.ExecuteSqlRaw(sql, id) == 0)
            {
                sql = $"INSERT INTO {StringUtil.ReplaceSpecialCharacter(template.UDF1)}({StringUtil.ReplaceSpecialCharacter(template.UDF3)},{StringUtil.ReplaceSpecialCharacter(template.UDF2)}) VALUES ({{0}},'Y')";
                database.ExecuteSqlRaw(sql, id);
            }
        }

        /// <summary>
        /// Reads a print template by id from the given container. Every caller treats a null result
        /// as a missing template and stops.
        /// </summary>
        private print_template? GetPrintTemplate(IWmsWorkContext unity, string templateId)
        {
            var PrintTemplateRepository = unity.Resolve<CrudRepository<print_template>>();
            return PrintTemplateRepository.GetByID(templateId);
        }

        #region
        /// <summary>
        /// 自动库存冻结
        /// </summary>
        /// <param name="holdReasons">冻结原因列表</param>
        /// <param name="wh">仓库配置实体</param>
        /// <param name="receiptType">任务类型</param>
        public void AutoInvHold(List<string> holdReasons, WHConfigQueryDTO wh, List<string>? receiptType = null)
        {
            // A null or empty reason list is replaced by every InvHoldReason code that
            // GetNoIgnoreEnumItems returns.
            if (holdReasons == null || holdReasons.Count == 0)
            {
                holdReasons = CommonMethod.GetNoIgnoreEnumItems<InvHoldReason>().Select(e => e.Code).ToList();
            }
            var unity = UnityTool.GetUnityContainer(ref wh);
            var repo = unity.Resolve<CrudRepositoryBase>();
            var loginUser = UserContext.GetLoginUser();
            var holdService = unity.Resolve<IInvHoldService>();
            var f = unity.Resolve<InvFunction>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var holds = new List<InvHoldEditDTO>();
            //插入一个标识，同批次同原因对应的任务把sku放在一起，方便工作人员根据同一类sku分区拣货（方便拣货）
            string identity = String.IsNullOrWhiteSpace(Identity) ?
                    DateTime.Now.ToString("yyyyMMddHHmmss") : Identity;
            //自动冻结
            foreach (var reason in holdReasons)
            {
                List<vinventory> invs = new List<vinventory>();
                //根据原因获取待冻结库存
                var _inv = holdService.GetNeedHoldInvsByReason(reason);
                //根据QueryModel查找与冻结库存的交集
                _inv = FilterHoldInvByQueryModel(_inv);
                //如果receiptType不为空，需要跟据指定的任务类型过过滤
                if (receiptType != null && receiptType.Any())
                {
                    // Loads the receipt detail rows of the candidate receipts whose type is in
                    // receiptType. Inventory is kept only when its receipt id and line id match
                    // one of those rows.
                    var receiptIds = _inv.Select(a => a.RECEIPT_ID).Distinct().ToList();
                    var details = repo.GetByQuery<v_receipt_detail_list>(x => receiptIds.Contains(x.RECEIPT_ID) && receiptType.Contains(x.RECEIPT_TYPE_SC)).ToList();
                    foreach (var inv in _inv)
                    {
                        if (details.Where(a => a.RECEIPT_ID == inv.RECEIPT_ID && a.LINE_ID == inv.RECEIPT_LINE_ID).FirstOrDefault() != null)
                        {
                            invs.Add(inv);
                        }
                    }
                }
                else
                {
                    // Without a receipt-type filter, invs is the same list object as the candidate
                    // list.
                    invs = _inv;
                }

                // The return value, if any, is not assigned, so only changes made to invs itself
                // affect which holds are created.
                FilterHoldInvBySkuShelfLife(invs, unity);
                if (invs.Count > 0)
                {
                    // One hold command is built per remaining inventory row, holding that row's
                    // whole available quantity under the current reason.
                    holds.AddRange(invs.Select(n => new InvHoldEditDTO()
                    {
                        HOLD_REASON_SC = reason,
                        SKU_ID = n.SKU_ID,
                        SKU_NAME = n.SKU_NAME,
                        LOC = n.LOC,
                        LOT = n.LOT,
                        KEY_LOT = n.KEY_LOT,
                        LPN_ID = n.LPN_ID,
                        CASE_ID = n.CASE_ID,
                        OWNER_ID = n.OWNER_ID,
                        SKU_OWNER_ID = n.SKU_OWNER_ID,
                        HOLD_QTY = n.AVAILABLE_QTY
                    }));
                }
            }
            // Each hold runs in its own transaction, so a failed hold is rolled back alone and the
            // loop continues with the next one. Failures are logged and not rethrown, so the
            // caller gets no error.
            foreach (InvHoldEditDTO holdCommand in holds)
            {
                // 在Snapshot隔离级下，同一BinNo的SKU同一时间被不同线程调用ExecuteInvHold，
                // 使用Read Committed级别以后 不会因为其他线程未提交的数据而出现冲突
                using var transaction = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    holdCommand.HOLD_IDENTITY = identity;
                    f.ExecuteInvHold(unity, unitOfWork, holdCommand, loginUser.UserID);
                    // The unit of work is committed first, so its changes are saved inside the
                    // open transaction, and the transaction is committed after that.
                    unitOfWork.Commit();
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        LogEx.LogError("AutoInvHold", ex);
                        // Resetting the unit of work discards the failed hold's pending changes so
                        // they are not carried into the next hold's commit. An error during
                        // rollback is only logged at debug level.
                        unitOfWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception rollbackexception)
                    {
                        LogEx.LogDebug(rollbackexception.Message);
                    }
                }
            }
        }

        #region private

        private List<vinventory> FilterHoldInvByQueryModel(List<vinventory> invs)
        {
            // Query is applied as a predicate to the in-memory list through AsQueryable, and an
            // empty input gives an empty result.
            invs = invs.AsQueryable().Where(Query).ToList();
            return invs;
        }
        #endregion
        #endregion
    }
}
