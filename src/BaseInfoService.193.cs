/*
 * Builds the list of open putaway lines for one or more receipts and, for each receipt, hands the
 * lines to the inbound task generator, then writes the suggested locations and quantities back
 * onto the returned lines. The request's fields become dynamic query conditions for a paged read
 * of putaway_detail. The rows can be narrowed by lot attributes and by receipts that still hold
 * inventory. Receipt headers and replenishment settings then fill in external ids and pick
 * locations. Null means nothing matched; an "N" result carries an error message. The container and
 * warehouse resolved at the start are written back onto putawayInfo, and the task parameters read
 * them from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Dapper;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Inbound;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using System.Security.Cryptography;
using System.Net.Http;
using SCM.WMS7.Model.CloudModels;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.Core.Configuration;
using ServiceReferenceWCFBasicHttp;
using Newtonsoft.Json.Linq;
using ServiceReferenceWCFAuthMessage;
using System.ServiceModel;
using System.Xml.Serialization;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Services;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework.Storage;
using Quantum.Framework.WebApp;
using Microsoft.AspNetCore.Http.Features;
using SCM.WMS7.Service.Common.Entity;
using System.Data;
using SCM.WMS7.Service.TMS;
using SCM.WMS7.Service.Mobile;
using SCM.WMS7.Service.AutoTask.QueueAutoTask;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enum;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.RoleManage.DTO;
using SCM.WMS7.Service.SmallBill;
using SCM.WMS7.Model.Models.FinacialModels;
using SCM.WMS7.Service.Bill;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 获取上架信息
        /// </summary>
        /// <returns>The putawaydetail.</returns>
        /// <param name="putawayInfo">上架参数</param>
        /// <param name="queryparameters">查询条件</param>
        public PutawayQueryResult GetPutawaydetail(PutawayInfo putawayInfo, SearchParameters queryparameters = null)
        {
            // Stays empty unless both a SKU and lot attributes are given, and an empty list later
            // means no lot filter is applied.
            List<string> lotList = new List<string>();

            // Every log line below measures from this single start point, so the logged times add
            // up step by step and are not per-step durations.
            var starttime = DateTime.Now;
            var unitycontainer = putawayInfo.UnityContainer;
            var wh = putawayInfo.WH;
            // wh is passed by ref and may be replaced while the container is resolved, so both
            // values are copied back onto putawayInfo before anything else reads them.
            if (unitycontainer == null)
            {
                unitycontainer = UnityTool.GetUnityContainer(ref wh);
                putawayInfo.UnityContainer = unitycontainer;
                putawayInfo.WH = wh;
            }

            var result = new PutawayQueryResult();
            var putawaydetaildtoList = new List<PutawayDetailQueryDTO>();
            var receiptRepo = unitycontainer.Resolve<CrudRepository<receipt>>();
            var putawaydetailRepo = unitycontainer.Resolve<CrudRepository<putaway_detail>>();
            var repo = unitycontainer.Resolve<CrudRepositoryBase>();
            var ownerRepo = unitycontainer.Resolve<CrudRepository<owner>>();
            var skurepRepo = unitycontainer.Resolve<CrudRepository<sku_replenishment>>();
            var inboundFunction = unitycontainer.Resolve<InboundFunction>();

            // With no caller paging, a page size of 99999 puts effectively all matching rows on
            // one page.
            if (queryparameters == null)
            {
                queryparameters = new SearchParameters();
                queryparameters.PageInfo.PageSize = 99999;
            }

            // The external id is used only when no receipt id is given, and only its first
            // matching id is kept. If nothing matches, the method returns null, the same as an
            // empty search.
            if (string.IsNullOrEmpty(putawayInfo.Receipt_Id) && !string.IsNullOrEmpty(putawayInfo.External_Id))
            {
                putawayInfo.Receipt_Id = _inboundInfoService.GetIdByExtID(unitycontainer, putawayInfo.External_Id).FirstOrDefault();
                if (string.IsNullOrEmpty(putawayInfo.Receipt_Id))
                {
                    return null;
                }
            }
            // ReceiptIds and Receipt_Id are independent, so both conditions go into the same query
            // when both are supplied.
            if (putawayInfo.ReceiptIds != null)
            {
                queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.Contained, Value = putawayInfo.ReceiptIds });
            }
            if (!string.IsNullOrEmpty(putawayInfo.Receipt_Id))
            {
                queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.Equal, Value = putawayInfo.Receipt_Id });
            }
            if (!string.IsNullOrEmpty(putawayInfo.Case_Id))
            {
                queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "CASE_ID", Method = QueryMethod.Equal, Value = putawayInfo.Case_Id });
            }
            if (!string.IsNullOrEmpty(putawayInfo.LPN_Id))
            {
                queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.Equal, Value = putawayInfo.LPN_Id });
            }
            // Without an explicit owner, the query is limited to the owners the logged-in user is
            // authorised for.
            if (!string.IsNullOrEmpty(putawayInfo.Owner_Id))
            {
                queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = putawayInfo.Owner_Id });
            }
            else
            {
                //加载用户货主权限
                queryparameters.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unitycontainer, "OWNER"));
            }

            // SKU_Id is resolved through GetSkuIDBySkuBarcode together with the receipt and owner.
            // This runs after the external-id lookup so that a Receipt_Id found there is used.
            if (!string.IsNullOrEmpty(putawayInfo.SKU_Id))
            {
                var skuid = CommonMethod.GetSkuIDBySkuBarcode("IN", putawayInfo.Receipt_Id, putawayInfo.Owner_Id, putawayInfo.SKU_Id, null, wh);
                queryparameters.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuid });

                //根据扩展属性查询lot
                if (putawayInfo.SKU_Lot != null && CommonMethod.CheckModelIsNull<LotAttributeDTO>(putawayInfo.SKU_Lot))
                {
                    lotList = CommonMethod.GetLotListByLotAttribute<LotAttributeDTO>(new List<string>() { skuid }, putawayInfo.SKU_Lot, unitycontainer);

                    if (lotList.Count == 0)
                    {
                        result.EXEC_RESULT = "N";
                        result.ERROR_MSG = C.R("BaseInfoService_000034");
                        return result;
                    }
                }
            }

            // Completed and closed putaway lines are excluded, so only work still outstanding is
            // returned.
            queryparameters.QueryModel.Items.Add(new ConditionItem
            {
                Field = "PT_STATUS_SC",
                Method = QueryMethod.NotContained,
                Value = new int[] { PutawayStatus.Complete, PutawayStatus.Closed }
            });
            //查询上架明细列表
            var putawaydetaillist = putawaydetailRepo.GetByPage(queryparameters, "").ToList();

            LogEx.LogInfo($"GetPutawayDetail-GetByPage:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");

            // The lot filter runs in memory after the paged query, so a page can hold fewer rows
            // than its page size.
            if (lotList.Count > 0)
            {
                putawaydetaillist = putawaydetaillist.Where(q => lotList.Contains(q.LOT)).ToList();
            }


            // No rows is reported as null, not as an "N" result.
            if (putawaydetaillist.Count == 0)
            {
                return null;
            }

            //查询pickreceiptids
            var receiptids = putawaydetaillist.Select(s => s.RECEIPT_ID).Distinct().ToList();

            // Unless IsNotFilterEmptyInv is set, receiptids is replaced by the receipts that still
            // have positive inventory in vinventory, optionally on the same case or pallet. Only
            // these receipts are looked up and passed to task generation. The detail rows of
            // dropped receipts still appear in the returned list.
            if (!putawayInfo.IsNotFilterEmptyInv)
            {
                var qm = new QueryModel();
                if (!string.IsNullOrEmpty(putawayInfo.Case_Id))
                {
                    qm.Items.Add(new ConditionItem { Field = "CASE_ID", Method = QueryMethod.Equal, Value = putawayInfo.Case_Id });
                }
                if (!string.IsNullOrEmpty(putawayInfo.LPN_Id))
                {
                    qm.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.Equal, Value = putawayInfo.LPN_Id });
                }
                receiptids = repo.GetQueryableByQuery<vinventory>(q => q.INV_QTY > 0 && receiptids.Contains(q.RECEIPT_ID)).Where(qm, "").AsNoTracking().Select(s => s.RECEIPT_ID).Distinct().ToList();
                LogEx.LogInfo($"GetPutawayDetail-查询库存:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");
                if (!receiptids.Any())
                {
                    return null;
                }
            }
            // These headers supply external ids for the lines and are reused when receipt status
            // is updated.
            var receiptlist = receiptRepo.GetByQuery(q => receiptids.Contains(q.RECEIPT_ID)).ToList();

            //货主ID
            var pickownerids = putawaydetaillist.Select(s => s.SKU_OWNER_ID).Distinct().ToList();
            //物料ID
            var pickskuids = putawaydetaillist.Select(s => s.SKU_ID).Distinct().ToList();
            //查询补货配置信息
            var skurep = skurepRepo.GetByQuery(q => pickownerids.Contains(q.OWNER_ID) && pickskuids.Contains(q.SKU_ID)).ToList();

            //查询上架任务
            var pttdlist = repo.GetByQuery<putaway_task_detail>(q => receiptids.Contains(q.RECEIPT_ID));
            LogEx.LogInfo($"GetPutawayDetail-查询补货任务/上架任务明细:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");

            foreach (var item in putawaydetaillist)
            {
                var putawaydetaildto = new PutawayDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(item, putawaydetaildto);
                // Keeps the stored putaway quantity, because the DTO's PUTAWAY_QTY may later be
                // replaced by a task quantity.
                putawaydetaildto.ALREADY_PUTAWAY_QTY = item.PUTAWAY_QTY;
                putawaydetaildto = putawaydetaildto.ToConvertValue<PutawayDetailQueryDTO>(true, 5);
                var receiptset = receiptlist.FirstOrDefault(f => f.RECEIPT_ID == putawaydetaildto.RECEIPT_ID);
                if (receiptset != null)
                {
                    // EXTERNAL_RECEIPT_ID2 is used when the first external id is empty. Rows whose
                    // receipt was dropped by the inventory filter keep whatever the mapper copied.
                    putawaydetaildto.EXTERNAL_RECEIPT_ID = !string.IsNullOrEmpty(receiptset.EXTERNAL_RECEIPT_ID) ? receiptset.EXTERNAL_RECEIPT_ID : receiptset.EXTERNAL_RECEIPT_ID2;
                    putawaydetaildto.EXTERNAL_RECEIPT_ID2 = receiptset.EXTERNAL_RECEIPT_ID2;
                }
                //物料货主+物料
                var firstowner = skurep.Where(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID).OrderBy(o => o.LINE_ID).FirstOrDefault();
                if (firstowner != null)
                {
                    putawaydetaildto.PICK_LOC = firstowner.LOC;
                }
                putawaydetaildtoList.Add(putawaydetaildto);
            }

            LogEx.LogInfo($"GetPutawayDetail-map-putaway_detail:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");

            //无PKD策略
            if (putawayInfo.PutawayMethodType == PutawayMethodType.Random)
            {
                // Under the random method, lines covering more than one distinct SKU are rejected
                // unless system setting SYS-10057 is switched on.
                if (putawaydetaildtoList.Select(p => p.SKU_ID).Distinct().Count() > 1 && !CacheSysSetting.IsSettingSwitchOn(unitycontainer, "SYS-10057"))
                {
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = C.R("WebApiService_000057");
                    return result;
                }
            }

            // Set to "Y" before task generation and overwritten below if any receipt fails.
            result.putawaydetail = putawaydetaildtoList;
            result.EXEC_RESULT = "Y";
            LogEx.LogInfo($"GetPutawayDetail-组织数据:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");
            // The list is not empty here, because an empty list already returned null above.
            if (putawaydetaillist.Count > 0)
            {
                var gentempputinfo = new List<putaway_detail>();
                // With IsSameSkuLpnToSameLoc, the rows go to the generator unmerged.
                if (putawayInfo.IsSameSkuLpnToSameLoc)
                {
                    gentempputinfo.AddRange(putawaydetaillist);
                }
                else
                {
                    // Rows of one receipt that share lot, location, pallet and case are merged into one, so the
                    // task generator sees one line per combination. Example: two rows with
                    // received 3 and 5 on the same key become a single row with received 8.
                    var keyidlist = putawaydetaillist.Select(inv => inv.RECEIPT_ID + "|" + inv.LOT + inv.LOC + inv.LPN_ID + inv.CASE_ID).Distinct().ToList();
                    for (int i = 0; i < keyidlist.Count; i++)
                    {
                        var tmpinv = putawaydetaillist.Where(w => (w.RECEIPT_ID + "|" + w.LOT + w.LOC + w.LPN_ID + w.CASE_ID) == keyidlist[i]).ToList();
                        // The first row of each group is kept and its quantities are overwritten
                        // with the group totals. That row object is the same one held in
                        // putawaydetaillist. The DTOs were mapped earlier, so they keep the
                        // per-row quantities.
                        var sysp = tmpinv.FirstOrDefault();
                        sysp.RECEIVED_QTY = tmpinv.Sum(s => s.RECEIVED_QTY);
                        sysp.PUTAWAY_QTY = tmpinv.Sum(s => s.PUTAWAY_QTY);
                        gentempputinfo.Add(sysp);
                    }
                }

                var iwmsresultlist = new List<PutawayQueryResult>();
                // One generation call is made per remaining receipt, and each call gets only that
                // receipt's rows.
                foreach (var item in receiptids)
                {
                    var putresult = new PutawayQueryResult();
                    //构造上架任务的参数
                    var puttaskinfo = new PutawayTaskInfo
                    {
                        UnityContainer = putawayInfo.UnityContainer,
                        WH = putawayInfo.WH,
                        Receipt_Id = item,
                        PutawayDetailList = gentempputinfo.Where(n => n.RECEIPT_ID == item).ToList(),
                        PutawayTaskList = new List<putaway_task_detail>(),
                        GenerateType = putawayInfo.IsGenerateTask ? "putaway_task_detail" : "",
                        AllowPartPutaway = putawayInfo.AllowPartPutaway,
                        IsGenerateTask = putawayInfo.IsGenerateTask,
                        IsMustHasSkuRep = putawayInfo.IsMustHasSkuRep,
                        IsSameSkuLpnToSameLoc = putawayInfo.IsSameSkuLpnToSameLoc,
                        ToLpnId = putawayInfo.ToLpnId,
                    };
                    List<SyncResult> syncResultList = inboundFunction.GeneratePutawayTask(puttaskinfo);
                    LogEx.LogInfo($"GetPutawayDetail-GeneratePutawayTask:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");

                    putresult.ID = item;
                    // Receipt flags and status are updated only when tasks were requested and at
                    // least one sync result succeeded.
                    if (syncResultList.Any(f => f.IS_OK == "Y") && putawayInfo.IsGenerateTask)
                    {
                        //更新生成上架任务标识
                        inboundFunction.UpdateReceiptPTStatus(item, wh);
                        LogEx.LogInfo($"GetPutawayDetail-UpdateReceiptPTStatus:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");


                        //更新当前产生上架任务的入库作业头的状态
                        var inboundCommonMethod = unitycontainer.Resolve<InboundCommonMethod>();
                        // The status read back is stored on the loaded header, and then the
                        // Putaway step is recorded for this receipt with the current user and
                        // session.
                        var rec = receiptlist.FirstOrDefault(r => r.RECEIPT_ID == item);
                        rec.RECEIPT_STATUS_SC = inboundCommonMethod.GetReceiptStatus(item, unitycontainer);
                        inboundCommonMethod.UpdateReceiptStatus(item, ReceiptStep.Putaway, false, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);

                        LogEx.LogInfo($"GetPutawayDetail-UpdateReceiptStatusAsync:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");
                    }

                    // Success needs no result with IS_OK "N". The first result's OTHER_INFO is
                    // then returned as the suggested location for this receipt.
                    if (syncResultList.FirstOrDefault(f => f.IS_OK == "N") == null)
                    {
                        var syncResult = syncResultList.FirstOrDefault();
                        if (syncResult != null)
                        {
                            //返回建议上架库位
                            putresult.LOC = syncResult.OTHER_INFO;
                            //遍历产生出来的上架任务
                            foreach (var task in puttaskinfo.PutawayTaskList.GroupBy(n => new { n.RECEIPT_ID, n.RECEIPT_LINE_ID }))
                            {
                                var firstTask = task.First();
                                //查找明细
                                var details = putawaydetaildtoList.FirstOrDefault(n => n.RECEIPT_ID == firstTask.RECEIPT_ID && n.RECEIPT_LINE_ID == firstTask.RECEIPT_LINE_ID && n.LINE_ID == firstTask.PT_LINE_ID);
                                if (details != null)
                                {
                                    // The line matched must also have the same putaway line id as
                                    // the task, otherwise it is left unchanged.
                                    details.RECOMMEND_LOC = string.IsNullOrWhiteSpace(firstTask.SUGGEST_LOC) ? firstTask.LOC : firstTask.SUGGEST_LOC; //上架任务优先读取推荐库位
                                    // The putaway quantity is replaced only for lines still in New
                                    // status, while LOC_PUTAWAY_QTY always takes the task
                                    // quantity.
                                    if (details.PT_STATUS_CODE == PutawayStatus.New.ToString())
                                    {
                                        details.PUTAWAY_QTY = firstTask.PUTAWAY_QTY.Value;
                                    }
                                    details.LOC_PUTAWAY_QTY = firstTask.PUTAWAY_QTY;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only the first failing result's message is kept for this receipt.
                        putresult.EXEC_RESULT = "N";
                        putresult.ERROR_MSG = syncResultList.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
                    }
                    LogEx.LogInfo($"GetPutawayDetail-构造:耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");
                    iwmsresultlist.Add(putresult);
                }

                // Any failing receipt turns the whole result into "N". Its messages are joined
                // with ";", each one directly prefixed by its receipt id, for example
                // "R1msgA;R2msgB".
                if (iwmsresultlist.FirstOrDefault(f => f.EXEC_RESULT == "N") != null)
                {
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = string.Join(";", iwmsresultlist.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID + s.ERROR_MSG).ToArray());
                }
                else
                {
                    result.EXEC_RESULT = "Y";
                    // On success, the returned location comes from the first receipt's result. It
                    // stays empty if that receipt's generator returned no results.
                    result.LOC = iwmsresultlist.FirstOrDefault().LOC;
                }
            }
            LogEx.LogInfo($"GetPutawayDetail-耗时{(DateTime.Now - starttime).TotalMilliseconds}ms");

            // On this path the result holds the mapped lines, even when a receipt's task
            // generation failed.
            return result;
        }
    }
}
