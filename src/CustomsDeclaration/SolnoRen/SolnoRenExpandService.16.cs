using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.Utility;
using System.Linq.Expressions;
using System.Threading;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.TaskData;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.DTO.DataBus;
using SCM.WMS7.Service.Domain.Domain.Occupy;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Instruction;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService,IAppService
    {
        #region 方法
        /// <summary>
        /// 按动态条件查询
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="filter">是否开启库存过滤</param>
        /// <returns></returns>
        public List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(SearchParameters queryparameters, bool filter)
        {
            var result = new List<VInvLotLocLpnCaseQueryDTO>();
            // This condition is added to the caller's query model, so rows with zero or negative
            // stock are never returned and the added item stays in the passed parameters.
            queryparameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem() { Field = "INV_QTY", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThen, Value = 0 });

            var inventories = repo.GetByPage<SCM.WMS7.Model.Models.vinv_lot_loc_lpn_case>(queryparameters);

            if (filter && inventories.Any())
            {
                var locs = inventories.Select(x => x.LOC).ToList();
                // The reservation lookups below use only the owner and SKU of the first row.
                var skuid = inventories.FirstOrDefault()?.SKU_ID;
                var ownerid = inventories.FirstOrDefault()?.OWNER_ID;

                var loclist1 = repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.OWNER_ID == ownerid &&
                x.SKU_ID == skuid && new int[] { (int)StockUpStatus.WaitingStockUp, (int)StockUpStatus.Running }.Contains(x.STOCKUP_STATUS_SC) &&
                locs.Contains(x.LOC))
                    .Select(x => x.LOC).ToList();

                // Replenishments from these locations count in every status except the two listed
                // ones. The status column holds the enum's integer as a string, so each value is
                // cast to int and then formatted.
                var loclist2 = repo.GetQueryableByQuery<replenishment>(x => x.OWNER_ID == ownerid && x.SKU_ID == skuid &&
                locs.Contains(x.FROM_LOC) && !new List<string> { ((int)ReplenishmentStatusEnum.未下架).ToString(), ((int)ReplenishmentStatusEnum.下架数据已删除).ToString() }.Contains(x.REPLENISHMENT_STATUS_SC))
                    .Select(x => x.FROM_LOC).ToList();

                // Union removes locations that appear in both lists.
                var filterLocs = loclist1.Union(loclist2).ToList();
                # region 库存多拆LPN的情况下 过滤可用性为0
                inventories = inventories.Where(x => !filterLocs.Contains(x.LOC));
                // Each LPN is kept whole or dropped whole. If summed INV_QTY differs from summed
                // AVAILABLE_QTY, every row of that LPN is removed. For example, rows of 10/10 and
                // 5/3 give 15 against 13, so both rows go.
                inventories = inventories.AsEnumerable().GroupBy(x => x.LPN_ID).ToDictionary(x => x.Key, y =>
                    {
                        var invqty = y.Sum(x => x.INV_QTY);
                        var avaqty = y.Sum(x => x.AVAILABLE_QTY);

                        if (invqty != avaqty)
                        {
                            return null;
                        }
                        return y.AsQueryable();
                    })
                    .Where(x => x.Value != null)
                    .SelectMany(x => x.Value).AsQueryable();
                #endregion
            }

            foreach (var inventory in inventories)
            {
                var dto = new VInvLotLocLpnCaseQueryDTO();
                WmsAutoMapper.Mapper.Map(inventory, dto);
                dto.INV_WARNING_STATUS = dto.INV_WARNING_CODE.ToString();

                // The converted object replaces dto, so conversion has to come after the status is
                // copied.
                dto = dto.ToConvertValue<VInvLotLocLpnCaseQueryDTO>();

                result.Add(dto);
            }
            return result;
        }

        /// <summary>
        /// 生成上架任务（装置交互任务）
        /// </summary>
        /// <param name="receiptid">入库单号</param>
        /// <returns></returns>
        public string GeneratePutawayTaskDeviceInteractiveTask(string receiptid)
        {
            // The lock is keyed on the operation name and receipt id, so only one run per receipt
            // proceeds at a time. The warehouse id must be set before Lock.
            using (FunctionStatusProxyService.QuantumLockManagerProxy quantumLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GeneratePutawayTaskDeviceInteractiveTask", receiptid))
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                quantumLock.Lock();

                var taskids = new List<string>();
                var uow = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Commits are blocked until ResetCommit below. Any exception before that point
                // means the final Commit is never reached.
                uow.ProhibitCommit();

                var putawaydetails = repo.GetByQuery<putaway_detail>(n => n.RECEIPT_ID == receiptid && n.PT_STATUS_SC == PutawayStatus.New);
                // Only details in New status are picked up. A receipt without them fails here,
                // before any task is created.
                if (putawaydetails == null || !putawaydetails.Any())
                {
                    throw new BusinessException($"入库单[{receiptid}]未查询待上架的上架明细");
                }

                //按lpnid分组
                var putawaygroups = putawaydetails.GroupBy(x => x.LPN_ID);

                var service = unity.Resolve<IReceiptService>();
                var putawayprocessor = unity.Resolve<PutawayProcessor>();
                var cachereceipt = unity.Resolve<CacheReceiptRelatedData>();
                var allPutawayTaskWithSuggestLocPair = new List<putaway_task_detail>();
                // Locations are suggested separately for each LPN group.
                foreach (var putawaydetail in putawaygroups)
                {
                    //入库单
                    var receipt_ = repo.GetByID<receipt>(receiptid);
                    //建议货位
                    var detail = putawaydetail.ToList().First();
                    // No quantity is passed, so the request leaves Qty unset.
                    var SuggestLocDto = GetSuggectLocResponse(detail.OWNER_ID, detail.SKU_ID, putawaydetail.Key, detail.RECEIPT_ID, detail.FROM_GUID);
                    var suggestLocIds = SuggestLocDto.LocIds;

                    
                    #region 检查返回任务
                    this.CheckSuggestLocs(suggestLocIds, putawaydetail.Key, detail.SKU_ID);
                    #endregion

                    //缓存并处理入库单数据
                    var entitycollection = new Dictionary<List<putaway_detail>, string>();
                    // The receipt cache and processor data are set again for every group before
                    // tasks are created.
                    cachereceipt.Register(receiptid);
                    cachereceipt.SetData(receipt_);
                    putawayprocessor.SetProcessData(receiptid);
                    // Only the first suggested location is paired with this LPN's details.
                    entitycollection.Add(putawaydetail.ToList(), suggestLocIds.FirstOrDefault());
                    //建议货位与上架明细匹配生成上架任务
                    var putawayTasks = putawayprocessor.CreateTasks(entitycollection, receiptid);
                    if (SuggestLocDto?.RuleDetail != null)
                    {
                        putawayTasks.ForEach(x =>
                        {
                            x.PUTAWAY_RULE_ID = SuggestLocDto.RuleDetail.PUTAWAY_RULE_ID;
                            x.PUTAWAY_RULE_LINE_ID = SuggestLocDto.RuleDetail.LINE_ID;
                        });
                    }
                    allPutawayTaskWithSuggestLocPair.AddRange(putawayTasks);
                }
                foreach (var item in allPutawayTaskWithSuggestLocPair)
                {
                    // All tasks are flagged before merging, so the merged copies carry the flag
                    // too.
                    item.IS_CREATE_DEVICE_TASK = "Y";
                }

                #region //下发ES装置交互任务
                var diTask = new DeviceInteractiveTaskRequestDTO();
                diTask.Operation = "Putaway";

                // One merged task per LPN is built from a copy of its first task, with quantities
                // summed. For example, tasks of 4 and 6 become one task of 10. SKU id and name are
                // blanked because one LPN can hold several tasks.
                var diTasklist = allPutawayTaskWithSuggestLocPair.GroupBy(x => x.LPN_ID).ToDictionary(x => x.Key, y =>
                {
                    var task = WmsAutoMapper.Mapper.Map(y.FirstOrDefault(), new putaway_task_detail());
                    task.PUTAWAY_QTY = y.Sum(x => x.PUTAWAY_QTY);
                    task.SKU_ID = string.Empty;
                    task.SKU_NAME = string.Empty;
                    return new List<putaway_task_detail>() { task };
                });
                foreach (var task in diTasklist)
                {
                    unity.Resolve<DeviceTaskService>().LaunchDeviceTask(Module.ReceiveManage, diTask, task.Value.Cast<ITaskData>().ToList());
                    taskids.Add(task.Value.FirstOrDefault().DEVICE_INTERACTIVE_TASK_ID);
                    // The device task id and equipment code are read from the merged task after
                    // launch and copied back to every original task of that LPN.
                    allPutawayTaskWithSuggestLocPair.Where(w => w.LPN_ID == task.Key).ToList().ForEach(f =>
                    {
                        var info = task.Value.First();
                        f.DEVICE_INTERACTIVE_TASK_ID = info.DEVICE_INTERACTIVE_TASK_ID;
                        f.EQUIPMENT_CODE = info.EQUIPMENT_CODE;
                    });
                }
                #endregion
                uow.ResetCommit();
                uow.Commit();

                //发送EventLog
                new TaskContextWithWh(this.unity).RunAsync((taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
                // One id per LPN, comma separated. The result is empty only if no group produced a
                // task.
                return string.Join(",", taskids);
            }

            
        }

        /// <summary>
        /// 检查库存是否未空或者位于多个库位上
        /// </summary>
        /// <param name="inventorys"></param>
        /// <param name="lpnid"></param>
        private void CheckInventory(List<vinv_lot_loc_lpn_case> inventorys, string lpnid)
        {
            if (!inventorys.Any())
            {
                throw new BusinessException($"LPN[{lpnid}]未查询到可用库存");
            }
            // Inventory for one LPN must sit at exactly one location.
            if (inventorys.Select(x => x.LOC).Distinct().Count() > 1)
            {
                throw new BusinessException($"LPN[{lpnid}]在多个货位上");
            }
        }

        /// <summary>
        /// 计算目的地
        /// </summary>
        /// <param name="ownerid">货主</param>
        /// <param name="skuid">料号</param>
        /// <param name="lpnid">LPN</param>
        /// <param name="orderid">入库单号</param>
        /// <param name="rdhid">入库通道</param>
        /// <param name="qty">数量</param>
        /// <param name="passage">指定入库口</param>
        /// <param name="passageList">指定入库口列表</param>
        /// <returns></returns>
        public SuggectLocResponseDTO GetSuggectLocResponse(string ownerid, string skuid, string lpnid, string orderid = "", string rdhid = "", decimal qty = 0, int? passage = null, List<decimal> passageList = null)
        {
            var rceiptService = unity.Resolve<IReceiptService>();
            var suggestLocRequest = new SuggestLocRequestDTO()
            {
                OwnerId = ownerid,
                SkuId = skuid,
                LpnId = lpnid,
                ReceiptId = orderid,
                RDHGuid = rdhid,
                PriorityPassage = passage ?? 0,
                PriorityPassageList = passageList
            };
            // Qty stays unset unless a positive quantity is given.
            if (qty > 0)
            {
                suggestLocRequest.Qty = qty;
            }
            // Exactly one suggested location is requested.
            var suggestdto = rceiptService.CalcSuggestLocIds(suggestLocRequest, new
                        SuggestLocOptions { SuggestLocQty = 1 });
            return suggestdto;
        }
    

        public sys_code_detail GetSysCodeDetail(string type, string code)
        {
            var syscode = new SysCodeSetting(type, unity);
            return syscode.GetDetail(code);
            
        }
        #endregion

#if CANNOT_COMPILE // nothing in the tree calls it (only the repeated copy SolnoRen.ExpandService.cs declares it too); the JudgmentPutawayFailedAndHandling it calls is not in the tree
        /// <summary>
        /// 生成上架任务以及WCS任务
        /// </summary>
        /// <param name="lpnid"></param>
        /// <param name="passage"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public object GenPutawayTaskAndWcsTask(string lpnid, string passage, string height, bool isPutawayByPassage = false, string weight = null, string startloc = null, List<decimal> passageList = null)
        {
            string taskId = string.Empty;
            string latestLoc = string.Empty;
            // This lock is keyed per LPN, so concurrent requests for the same pallet are
            // serialised for the whole method.
            using (var qmp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GenPutawayTaskAndWcsTask", lpnid))
            {
                qmp.SetWhId(CommonMethod.GetWhGid(unity));
                qmp.Lock();

                // When this returns a non-null result, it is handed back at once and no tasks are
                // created.
                var needReturnResult = JudgmentPutawayFailedAndHandling(lpnid);
                if (needReturnResult != null)
                {
                    return needReturnResult;
                }
                //解决共享锁不生效
                UnitOfWorkWrap.ProhibitCommit();
                // Only putaway details still in New status are considered. If none have receipt
                // history, the pallet is treated as already stored.
                var putawayTaskDetails = repo.GetByQuery<putaway_detail>(x => x.LPN_ID == lpnid
                    && x.PT_STATUS_SC == PutawayStatus.New, true, false);
                var receiptDetailIds = putawayTaskDetails.Select(x => x.FROM_GUID).ToList();
                var receiptDetailHistorys = repo.GetByIDs<receipt_detail_history>(x => x.GUID, receiptDetailIds, false);
                if (receiptDetailHistorys.Any())
                {
                    LogEx.LogInfo("生成上架任务以及WCS任务");
                    var skuid = receiptDetailHistorys.FirstOrDefault().SKU_ID;
                    var ownerId = receiptDetailHistorys.FirstOrDefault().OWNER_ID;
                    // Completed quantity is reset to zero on every receipt detail history row
                    // before new tasks are built.
                    receiptDetailHistorys.ForEach(x =>
                    {
                        //已完成数量重置
                        x.COMPLETE_QTY = 0;
                        repo.Update(x, x.GUID, false);
                    });

                    IReceiptService receiptService = unity.Resolve<IReceiptService>();
                    var isPutawayByPassage_ = isPutawayByPassage;
                    // Passage is parsed only in putaway-by-passage mode, otherwise it is 0. A
                    // non-numeric passage throws a FormatException here.
                    int? passage_ = !isPutawayByPassage_ ? 0 : Convert.ToInt32(passage);
                    decimal? qty = 0;
                    List<decimal> passageList_ = null;
                    passageList_ = !isPutawayByPassage_ ? null : passageList;
                    var SuggestLocDto = GetSuggectLocResponse(ownerId, skuid, lpnid, receiptDetailHistorys.FirstOrDefault().RECEIPT_ID, receiptDetailHistorys.FirstOrDefault().GUID, (decimal)qty, passage_, passageList_);
                    var suggestLocs = SuggestLocDto.LocIds;
                    // This must run before task creation, because only the first suggested
                    // location is used as the target below.
                    CheckSuggestLocs(suggestLocs, lpnid, skuid);
                    PutawayProcessor putwayProcessor = unity.Resolve<PutawayProcessor>();
                    CacheReceiptRelatedData cache = unity.Resolve<CacheReceiptRelatedData>();
                    List<putaway_task_detail> putawayTasks = new List<putaway_task_detail>();
                    // One batch of tasks is created per receipt. The cache and processor are
                    // re-registered for each receipt, since they hold per-receipt state.
                    var putawayByOne = putawayTaskDetails.GroupBy(x => x.RECEIPT_ID);
                    var putawayByOneReceiptId = putawayByOne.Select(x => x.Key).ToList();
                    LogEx.LogInfo($"LPN【{lpnid}】查询出入库单【{string.Join(",", putawayByOneReceiptId)}】的上架明细");
                    List<receipt> receipts = repo.GetByIDs<receipt>(x => x.RECEIPT_ID, putawayByOneReceiptId, false);
                    foreach (var one in putawayByOne)
                    {
                        var oneDic = new Dictionary<List<putaway_detail>, string>();
                        var receiptId = one.Key;

                        cache.Register(receiptId);
                        var receipt = receipts.FirstOrDefault(x => x.RECEIPT_ID == receiptId);
                        cache.SetData(receipt);
                        putwayProcessor.SetProcessData(receiptId, false);
                        oneDic.Add(one.ToList(), suggestLocs.FirstOrDefault());
                        putawayTasks.AddRange(putwayProcessor.CreateTasks(oneDic, receiptId));
                    }
                    // Every created task is stamped with the rule and line that produced the
                    // suggestion.
                    if (SuggestLocDto?.RuleDetail != null)
                    {
                        putawayTasks.ForEach(x =>
                        {
                            x.PUTAWAY_RULE_ID = SuggestLocDto.RuleDetail.PUTAWAY_RULE_ID;
                            x.PUTAWAY_RULE_LINE_ID = SuggestLocDto.RuleDetail.LINE_ID;
                        });
                    }

                    // The receipt type description goes into UDF1 when a system code exists.
                    // Otherwise the raw receipt type code is used.
                    var sysCode = GetSysCodeDetail("ReceiptType", receipts.FirstOrDefault().RECEIPT_TYPE_SC);

                    DeviceTaskService service = unity.Resolve<DeviceTaskService>();
                    var req = new DeviceInteractiveTaskRequestDTO()
                    {
                        Operation = "Putaway",
                        Options = new DeviceInteractiveTaskOptions()
                        {
                            DetailUdf = new UDFSettingDTO()
                            {
                                UDF1 = sysCode == null ? receipts.FirstOrDefault().RECEIPT_TYPE_SC : sysCode.SYS_CODE_DESCR_CH,
                                UDF2 = "上架",
                                UDF3 = passage,
                                UDF4 = height
                            }
                        }
                    };
                    service.LaunchDeviceTask(Module.SimpleMode, req, putawayTasks.Cast<SCM.WMS7.Model.TaskData.ITaskData>().ToList());
                    // The task ID and target location are taken from the first task only, so one
                    // shared device task and destination are assumed for the pallet.
                    taskId = putawayTasks.FirstOrDefault().DEVICE_INTERACTIVE_TASK_ID;
                    latestLoc = putawayTasks.FirstOrDefault().TO_LOC;
                }
                else
                {
                    // This branch is for a pallet already stored: it reports the pallet's current
                    // location and generates a fresh task number instead of creating tasks.
                    List<vinv_lot_loc_lpn_case> inventories = this.repo.GetByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == lpnid && x.INV_QTY > 0, true, false);
                    CheckInventory(inventories, lpnid);
                    latestLoc = inventories.FirstOrDefault().LOC;
                    taskId = this.unity.Resolve<NextNumGenService>().GenNextNumStr("DEVICE_INTERACTIVE_TASK", 1, this.unity).FirstOrDefault();
                }
                // Commit happens inside the lock, so a competing request for the same LPN sees the
                // persisted tasks.
                AppServiceCommon.Commit(this);
                return new { LOC = latestLoc, LPNID = lpnid, TaskId = taskId };
            }
        }
#endif
    }
}
