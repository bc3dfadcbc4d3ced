/*
 * Lists an owner's positive inventory rows, optionally hiding locations with open stock-up or
 * replenishment work and LPNs whose stock is not fully available. It also starts putaway for one
 * LPN. Under a lock keyed on the LPN, it resets the LPN's receipt history quantities, asks for a
 * suggested location and builds putaway tasks per receipt. It then launches one device interactive
 * task over all of them. When the LPN has no new putaway detail with receipt history, it instead
 * returns the LPN's current location and a freshly generated task number. All data access goes
 * through the shared repo, and services are resolved from the unity container.
 */
using Autofac;
using MetaData.DynamicWebApi;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Specification;
using Quantum.FrameWorkCore.Utility;
using SCM.Common;
using SCM.Configration.Model.SystemSetting;
using SCM.Configration.Service.IServices.SystemSetting;
using SCM.Configration.Service.Services;
using SCM.Configration.Service.Services.SystemSetting;
using SCM.Configration.Service.Services.SystemSetting.Dao;
using SCM.Message.Contract.Request;
using SCM.Message.Contract.Service;
using SCM.RoleManage.DTO;
using SCM.TMS7.DTO;
using SCM.TMS7.Model.Models;
using SCM.TMS7.Service.Common.ApplicationService;
using SCM.TMS7.Service.Service;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SearchCriteria;
using SCM.WMS7.DTO.UDT;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tasker.WCS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SysCodeSetting = SCM.WMS7.Service.Common.SysCodeSetting;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        public List<VInvLotLocLpnCaseQueryDTO> GetInventoryListByQuery(SearchParameters queryparameters, bool filter)
        {
            List<VInvLotLocLpnCaseQueryDTO> resultDTOs = new List<VInvLotLocLpnCaseQueryDTO>();

            // The condition is appended to the caller's own query model, so reusing the same
            // SearchParameters for a second call adds a second INV_QTY > 0 item.
            queryparameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "INV_QTY",
                Method =  Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Greater,
                Value = 0
            });
            var vInvs = repo.GetByPage<vinv_lot_loc_lpn_case>(queryparameters, "", true);
            // The filtering runs only when asked for and when the page returned rows; with no rows
            // there is nothing to look up.
            if (filter && vInvs.Any())
            {
                List<string> locs = vInvs.Select(x => x.LOC).ToList();
                // Owner and SKU come from the first row only, so the stock-up and replenishment
                // lookups below match rows of that owner and SKU alone.
                string skuid = vInvs.FirstOrDefault()?.SKU_ID;
                string ownerid = vInvs.FirstOrDefault()?.OWNER_ID;
                // Locations among the result that have stock-up details in status 10 or 20 for
                // this owner and SKU are collected for exclusion.
                var stockupLocs = repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.OWNER_ID == ownerid && x.SKU_ID == skuid
                && new List<int>() { 10, 20 }.Contains(x.STOCKUP_STATUS_SC) && locs.Contains(x.LOC), true).Select(x => x.LOC).ToList();
                // Replenishments are matched on their source location and count while their status
                // is anything other than 40 or 150.
                var replenishLocs = repo.GetQueryableByQuery<replenishment>(x => x.OWNER_ID == ownerid && x.SKU_ID == skuid && locs.Contains(x.FROM_LOC)
                && !new List<string>() { "40", "150" }.Contains(x.REPLENISHMENT_STATUS_SC), true).Select(x => x.FROM_LOC).ToList();
                var filterLocs = stockupLocs.Union(replenishLocs).ToList();
                vInvs = vInvs.Where(x => !filterLocs.Contains(x.LOC));

                // Rows are grouped by LPN in memory, and an LPN is kept whole only if its total
                // INV_QTY equals its total AVAILABLE_QTY. For example, rows 5/5 and 3/1 give 8
                // against 6, so both rows of that LPN are dropped.
                vInvs = vInvs.AsEnumerable().GroupBy(x => x.LPN_ID)
                    .ToDictionary(x => x.Key, y => y.Sum(x => x.INV_QTY) == y.Sum(x => x.AVAILABLE_QTY) ? y.AsQueryable() : null)
                    .Where(x => x.Value != null)
                    .SelectMany(x => x.Value).AsQueryable();
            }
            foreach (var item in vInvs)
            {
                VInvLotLocLpnCaseQueryDTO resultDTO = new VInvLotLocLpnCaseQueryDTO();
                WmsAutoMapper.Mapper.Map<vinv_lot_loc_lpn_case, VInvLotLocLpnCaseQueryDTO>(item, resultDTO);
                // The numeric warning code is copied into the string status field after mapping.
                resultDTO.INV_WARNING_STATUS = resultDTO.INV_WARNING_CODE.ToString();
                resultDTO = resultDTO.ToConvertValue(true, 5);
                resultDTOs.Add(resultDTO);
            }
            return resultDTOs;
        }
        private void CheckInventory(List<vinv_lot_loc_lpn_case> inventorys, string lpnid)
        {
            // An LPN passes only with at least one inventory row, all on a single location;
            // otherwise a business exception names the LPN.
            if (!inventorys.Any()) throw new BusinessException($"LPN[{lpnid}]未查询到可用库存");
            if (inventorys.Select(x => x.LOC).Distinct().Count() > 1) throw new BusinessException($"LPN[{lpnid}]在多个货位上");
        }
        #region 公共方法
        /// <summary>
        /// 获取系统代码数据
        /// </summary>
        /// <param name="type"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public sys_code_detail GetSysCodeDetail(string type, string code)
        {
            // A new SysCodeSetting is built for the code type on each call, and the detail lookup
            // goes through it.
            var sysCodeSetting = new SysCodeSetting(type, unity);
            return sysCodeSetting.GetDetail(code);
        }
        #endregion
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
            // The lock is keyed on the operation name plus the LPN and is disposed when the using
            // block ends, including on the early return and on exceptions.
            using (var qmp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("GenPutawayTaskAndWcsTask", lpnid))
            {
                qmp.SetWhId(CommonMethod.GetWhGid(unity));
                qmp.Lock();

                // A non-null result from the failed-putaway check is returned at once, before
                // commits are prohibited and before the final commit.
                var needReturnResult = JudgmentPutawayFailedAndHandling(lpnid);
                if (needReturnResult != null)
                {
                    return needReturnResult;
                }
                //解决共享锁不生效
                UnitOfWorkWrap.ProhibitCommit();
                // Only putaway details still in New status are taken; their FROM_GUID points at
                // the receipt detail history rows loaded next.
                var putawayTaskDetails = repo.GetByQuery<putaway_detail>(x => x.LPN_ID == lpnid
                    && x.PT_STATUS_SC == PutawayStatus.New, true, false);
                var receiptDetailIds = putawayTaskDetails.Select(x => x.FROM_GUID).ToList();
                var receiptDetailHistorys = repo.GetByIDs<receipt_detail_history>(x => x.GUID, receiptDetailIds, false);
                // Having history rows decides between building real putaway tasks and only
                // reporting where the LPN currently sits.
                if (receiptDetailHistorys.Any())
                {
                    LogEx.LogInfo("生成上架任务以及WCS任务");
                    var skuid = receiptDetailHistorys.FirstOrDefault().SKU_ID;
                    var ownerId = receiptDetailHistorys.FirstOrDefault().OWNER_ID;
                    // Every linked history row gets COMPLETE_QTY reset to 0 and is queued for
                    // update before tasks are rebuilt.
                    receiptDetailHistorys.ForEach(x =>
                    {
                        //已完成数量重置
                        x.COMPLETE_QTY = 0;
                        repo.Update(x, x.GUID, false);
                    });

                    IReceiptService receiptService = unity.Resolve<IReceiptService>();
                    var isPutawayByPassage_ = isPutawayByPassage;
                    // Without passage mode the passage is 0 and the passage list is null. With it,
                    // "3" becomes 3; a null passage gives 0, while a non-numeric one throws a
                    // FormatException.
                    int? passage_ = !isPutawayByPassage_ ? 0 : Convert.ToInt32(passage);
                    decimal? qty = 0;
                    List<decimal> passageList_ = null;
                    passageList_ = !isPutawayByPassage_ ? null : passageList;
                    // The suggestion is requested with quantity 0, using the first history row's
                    // receipt and GUID for the whole LPN.
                    var SuggestLocDto = GetSuggectLocResponse(ownerId, skuid, lpnid, receiptDetailHistorys.FirstOrDefault().RECEIPT_ID, receiptDetailHistorys.FirstOrDefault().GUID, qty, passage_, passageList_);
                    var suggestLocs = SuggestLocDto.LocIds;
                    CheckSuggestLocs(suggestLocs, lpnid, skuid);
                    PutawayProcessor putwayProcessor = unity.Resolve<PutawayProcessor>();
                    CacheReceiptRelatedData cache = unity.Resolve<CacheReceiptRelatedData>();
                    List<putaway_task_detail> putawayTasks = new List<putaway_task_detail>();
                    // Details are grouped by receipt. Each group registers its receipt in the
                    // cache and prepares the processor before CreateTasks, and every group is sent
                    // to the same first suggested location.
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
                    // When the suggestion carries a rule line, every created task records that
                    // rule and line ID.
                    if (SuggestLocDto?.RuleDetail != null)
                    {
                        putawayTasks.ForEach(x =>
                        {
                            x.PUTAWAY_RULE_ID = SuggestLocDto.RuleDetail.PUTAWAY_RULE_ID;
                            x.PUTAWAY_RULE_LINE_ID = SuggestLocDto.RuleDetail.LINE_ID;
                        });
                    }

                    // The receipt type of the first receipt labels the device task. UDF1 uses the
                    // code's Chinese description, or the raw type code when no detail is found.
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
                    // One device task call covers all putaway tasks. The returned task ID and
                    // location are read from the first task, so they assume at least one task was
                    // created.
                    service.LaunchDeviceTask(module: Module.SimpleMode, req, putawayTasks.Cast<TaskData.ITaskData>().ToList());
                    taskId = putawayTasks.FirstOrDefault().DEVICE_INTERACTIVE_TASK_ID;
                    latestLoc = putawayTasks.FirstOrDefault().TO_LOC;
                }
                else
                {
                    // With no history rows, the LPN's positive inventory must exist on exactly one
                    // location, which becomes the returned location.
                    List<vinv_lot_loc_lpn_case> inventories = this.repo.GetByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == lpnid && x.INV_QTY > 0, true, false);
                    CheckInventory(inventories, lpnid);
                    latestLoc = inventories.FirstOrDefault().LOC;
                    // A single new number from the DEVICE_INTERACTIVE_TASK sequence serves as the
                    // task ID, though no device task is launched here.
                    taskId = this.unity.Resolve<NextNumGenService>().GenNextNumStr("DEVICE_INTERACTIVE_TASK", 1, this.unity).FirstOrDefault();
                }
                // Both branches commit here, still inside the lock, and return the location, LPN
                // and task ID as an anonymous object.
                AppServiceCommon.Commit(this);
                return new { LOC = latestLoc, LPNID = lpnid, TaskId = taskId };
            }
        }
    }
}
