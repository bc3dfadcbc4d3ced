/*
 * Confirms a putaway for the warehouse API: it checks the target location, turns pending receipt
 * putaway details into putaway tasks, then confirms those tasks into the actual location and
 * returns a WebApiResult. Each call resolves its repositories and services from the warehouse
 * container built from wh. When the option is not in assign mode, the first phase filters pending
 * details by receipt, case, pallet, line, owner, SKU and lot, then builds and runs tasks for the
 * requested quantity. The second phase reads open task rows and spreads the quantity over them in
 * order, splitting or trimming the last one. It then confirms each receipt, updates receipt
 * status, commits, and tries to create QC records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonChecker;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using Panda.DynamicWebApi.Attributes;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service;
using SCM.RoleManage.Service.Caching;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CommomModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.Service.BaseDataTransService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inbound.Processor;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.Query;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Result;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Query.Unity;
using AutoMapper;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 后台接口
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        #region 上架确认

        /// <summary>
        /// 上架确认
        /// </summary>
        /// <param name="receiptid">入库单号</param>
        /// <param name="caseid">箱号</param>
        /// <param name="lpnid">托盘号</param>
        /// <param name="ownerid">货主</param>
        /// <param name="skuid">商品编码</param>
        /// <param name="skulot">商品批属性</param>
        /// <param name="suggestLoc">推荐储位</param>
        /// <param name="actualptloc">实际储位</param>
        /// <param name="putawayqty">实际上架数量</param>
        /// <param name="externalid">入库单外部单号</param>
        /// <param name="lineid">上架任务行号</param>
        /// <param name="option">可选配置</param>
        /// <returns></returns>
        public WebApiResult PutawayConfirm(string receiptid, string caseid, string lpnid, string ownerid, string skuid, LotAttributeDTO skulot,
            string suggestLoc, string actualptloc, string putawayqty, WHConfigQueryDTO wh, string externalid = "", string lineid = "", PutawayOption option = null)
        {
            // This one result object is filled and returned by every early rejection; later phases
            // replace it with a fresh instance before reporting.
            WebApiResult itemResult = new WebApiResult();

            // A blank target location is rejected before any container or repository is resolved.
            if (string.IsNullOrEmpty(actualptloc))
            {
                itemResult.ID = "";
                itemResult.EXEC_RESULT = "N";
                itemResult.ERROR_MSG = C.R("VAS_000086");//货位编码不能为空！
                return itemResult;
            }

            List<string> lpnIdList = new List<string>();
            if (!string.IsNullOrEmpty(lpnid))
            {
                // The pallet argument may hold several comma-separated pallet numbers, with
                // duplicates removed: "P1,P2,P1" gives [P1, P2].
                lpnIdList = lpnid.Split(',').Distinct().ToList();
            }
            IWmsWorkContext unity = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<putaway_detail> _putawayDetailRepository = unity.Resolve<CrudRepository<putaway_detail>>();
            CrudRepository<owner> _ownerRepository = unity.Resolve<CrudRepository<owner>>();
            CrudRepository<location> _locationRepository = unity.Resolve<CrudRepository<location>>();
            CrudRepositoryBase curdRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            InboundFunction _invFunc = unity.Resolve<InboundFunction>();
            InboundCommonMethod _incommonmethod = unity.Resolve<InboundCommonMethod>();
            UnitOfWork<scmwmsContext> _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            InboundInfoService inboundInfoService = unity.Resolve<InboundInfoService>();
            // With only an external order number, the first receipt id it maps to is used for
            // every later receipt filter.
            if (string.IsNullOrEmpty(receiptid) && !string.IsNullOrEmpty(externalid))
            {
                receiptid = _inboundInfoService.GetIdByExtID(unity, externalid).FirstOrDefault();
            }

            // From here on option is never null, so its flags can be read directly.
            if (option == null) option = new PutawayOption();

            string trueActualLoc = string.Empty;
            // The location is looked up by the code passed in; a missing, inactive (IS_ACTIVE not
            // "Y") or non-"OK" location ends the call with EXEC_RESULT "N".
            location actualPTLoc = _locationRepository.GetByID(actualptloc);
            if (actualPTLoc == null)
            {
                itemResult.ID = "";
                itemResult.EXEC_RESULT = "N";
                itemResult.ERROR_MSG = string.Format(C.R("WebApiService_000058"), actualptloc);//目标储位“{0}”编码不存在!
                return itemResult;
            }

            if (actualPTLoc.IS_ACTIVE != "Y")
            {
                itemResult.ID = "";
                itemResult.EXEC_RESULT = "N";
                itemResult.ERROR_MSG = "目标货位" + actualptloc + "未启用";

                return itemResult;
            }

            if (actualPTLoc.STATUS != "OK")
            {
                itemResult.ID = "";
                itemResult.EXEC_RESULT = "N";
                itemResult.ERROR_MSG = "目标货位" + actualptloc + "状态有误";

                return itemResult;
            }

            // Both variables take the stored LOC value, so all later comparisons and task fields
            // use the code as the location table holds it.
            trueActualLoc = actualPTLoc.LOC;
            actualptloc = actualPTLoc.LOC;

            // 区分是否生成app lpn号上架
            List<string> tempLpnIds = new List<string>();
            // A target pallet in the option replaces the passed pallet list for the capacity
            // check, since goods are moved onto that pallet.
            if (string.IsNullOrEmpty(option.ToLpnId))
                tempLpnIds.AddRange(lpnIdList);
            else
                tempLpnIds.Add(option.ToLpnId);

            #region 验证储位最大数量
            //验证托盘数量
            if (tempLpnIds.Any() && actualPTLoc.MAX_LPN_QTY > 0)
            {
                // Counts distinct pallets with stock already in the location, leaving out the
                // incoming ones so a pallet already there is not counted twice, then adds the
                // incoming count. Example: pallets A and B in stock, incoming C, MAX_LPN_QTY 2
                // gives 2 + 1 = 3, which is rejected.
                var lpnCount = curdRepositoryBase.GetQueryableByQuery<inv_lot_loc_lpn_case>(d => d.LOC == actualPTLoc.LOC && !tempLpnIds.Contains(d.LPN_ID) && d.LPN_ID != DataNull.TheNull && d.INV_QTY > 0)
                    .Select(d => d.LPN_ID).Distinct().Count() + tempLpnIds.Count;

                if (lpnCount > actualPTLoc.MAX_LPN_QTY)
                {
                    itemResult.ID = "";
                    itemResult.EXEC_RESULT = "N";
                    itemResult.ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000059"), actualptloc);//目标储位“{0}”最大托盘数已满！
                    return itemResult;
                }
            }
            #endregion

            // The suggested location is checked only when it differs from the actual one, and then
            // normalised to its stored LOC code.
            if (!string.IsNullOrEmpty(suggestLoc) && suggestLoc != actualptloc)
            {
                var toLoc = _locationRepository.GetByID(suggestLoc);

                if (toLoc == null)
                {
                    itemResult.ID = "";
                    itemResult.EXEC_RESULT = "N";
                    itemResult.ERROR_MSG = string.Format(C.R("WebApiService_000060"), suggestLoc);//推荐储位“{0}”编码不存在！
                    return itemResult;
                }

                suggestLoc = toLoc.LOC;
            }

            DynamicSearch.SearchParameters parame = new DynamicSearch.SearchParameters();

            // The large page size lets a single page return every matching row the paged
            // repository call would otherwise cut off.
            parame.PageInfo.PageSize = 99999;
            if (!string.IsNullOrEmpty(receiptid))
            {
                // Each filter is added only when its argument is given, so a call with no receipt,
                // case, pallet or line matches all pending rows the owner filter allows.
                parame.QueryModel.Items.Add(new ConditionItem { Field = "RECEIPT_ID", Method = QueryMethod.Equal, Value = receiptid });
            }
            //由接口传入箱号
            if (!string.IsNullOrEmpty(caseid))
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "CASE_ID", Method = QueryMethod.Equal, Value = caseid });
            }
            if (lpnIdList.Any())
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.InCollection, Value = lpnIdList });
            }

            if (!string.IsNullOrEmpty(lineid))
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "LINE_ID", Method = QueryMethod.Equal, Value = lineid });
            }
            if (!string.IsNullOrEmpty(ownerid))
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.Equal, Value = ownerid });
            }
            else
            {
                //DataRight
                parame.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unity, "OWNER"));

            }
            if (!string.IsNullOrEmpty(option?.RdhGUID))
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "FROM_GUID", Value = option.RdhGUID });
            }
            if (!string.IsNullOrEmpty(option?.LpnId))
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Value = option.LpnId });
            }
            // IsAssign chooses whether the first phase runs, and IsSplit chooses split or trim
            // when the quantity ends inside a task.
            var isAssign = option.IsAssign;
            var isSplit = option.IsSplit;

            //处理批属性
            List<string> lotList = new List<string>();
            Expression<Func<putaway_detail, bool>> plotdateExp = null;
            if (!string.IsNullOrEmpty(skuid))
            {
                // The passed SKU value is resolved through CommonMethod to the code used in the
                // SKU_ID filter and in the lot lookup below.
                var itemCode = CommonMethod.GetSkuIDBySkuBarcode("IN", receiptid, ownerid, skuid, null, wh);
                parame.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = itemCode });

                if ( skulot != null && skulot.CheckModelIsNull())
                {
                    // An empty lot list here means no lot matches the given attributes, so the
                    // call is rejected rather than ignoring the lot filter.
                    lotList = CommonMethod.GetLotListByLotAttribute(new List<string> { itemCode }, skulot, unity);

                    if (lotList.Count == 0)
                    {
                        itemResult.ID = "";
                        itemResult.EXEC_RESULT = "N";
                        itemResult.ERROR_MSG = C.R("BaseInfoService_000034"); //批属性不匹配
                        return itemResult;

                    }
                }
            }

            // The login user is the executor of first-phase tasks and, in assign mode, the
            // ASSIGN_BY filter value.
            DTO_LOGIN_USER_INFO loginInfo = UserContext.GetLoginUser();

            List<putaway_task_detail> items;
            // This first phase runs only when not in assign mode; assign mode goes straight to the
            // task rows assigned to the current user.
            if (!isAssign)
            {
                // Pending details are those with RECEIVED_QTY above PUTAWAY_QTY and status neither
                // Complete nor Closed; they are read without change tracking.
                var resultsTask = _unitofWork.DataContext.putaway_detail.AsNoTracking().Where(parame.QueryModel, "")
                    .Where(w => w.RECEIVED_QTY > w.PUTAWAY_QTY && w.PT_STATUS_SC != PutawayStatus.Complete && w.PT_STATUS_SC != PutawayStatus.Closed).ToList();
                if (plotdateExp != null)
                {
                    resultsTask = resultsTask.Where(plotdateExp.Compile()).ToList();
                }
                if (lotList.Count > 0)
                {
                    // A detail is kept when any of the lot attribute columns listed below holds
                    // one of the matched lot values.
                    resultsTask = resultsTask.Where(a =>
                        lotList.Contains(a.LOT_ATT01) || lotList.Contains(a.LOT_ATT02) || lotList.Contains(a.LOT_ATT03) || lotList.Contains(a.LOT_ATT04) || lotList.Contains(a.LOT_ATT05) ||

                        lotList.Contains(a.LOT_ATT06) || lotList.Contains(a.LOT_ATT07) || lotList.Contains(a.LOT_ATT08) || lotList.Contains(a.LOT_ATT09) || lotList.Contains(a.LOT_ATT10) ||

                        lotList.Contains(a.LOT_ATT12) || lotList.Contains(a.LOT_ATT13) || lotList.Contains(a.LOT_ATT14) || lotList.Contains(a.LOT_ATT15) || lotList.Contains(a.LOT_ATT16) ||

                        lotList.Contains(a.LOT_ATT17) || lotList.Contains(a.LOT_ATT18) || lotList.Contains(a.LOT_ATT19) || lotList.Contains(a.LOT_ATT20)
            ).ToList();
                }

                //上架任务 判断是否有真实库存
                for (int i = 0; i < resultsTask.Count; i++)
                {
                    // Each detail must have positive inventory at the same LOC, LOT, LPN_ID and
                    // CASE_ID; details without it are dropped, and i is decremented so the next
                    // element, which shifts into slot i, is not skipped.
                    var item = resultsTask[i];
                    //VM库存与托盘详情不一致，导致计算推荐储位时报错
                    var invList = curdRepositoryBase.GetQueryableByQuery<vinventory>(x =>
                        x.INV_QTY > 0 && x.LOC == item.LOC
                                      && x.LOT == item.LOT && x.LPN_ID == item.LPN_ID && x.CASE_ID == item.CASE_ID).ToList();
                    if (invList == null || !invList.Any())
                    {
                        //无库存移除该上架任务
                        resultsTask.Remove(item);
                        i--;
                    }
                }

                if (resultsTask != null && resultsTask.Count > 0)
                {
                    // The owner of the first remaining detail drives both the setting lookup and
                    // the SKU rule query for the whole batch.
                    var owner = resultsTask.First().SKU_OWNER_ID;

                    #region  验证推荐储位与实际储位的“储位组”
                    var ownerSetting = CacheMethod.GetSetting("SYS-10059", owner, unity);

                    // When the owner setting is "Y", the actual location must have a group, and
                    // every SKU rule with a LOC_GROUP must list it: rule "A1,B2" accepts group
                    // "B2" and rejects "C3".
                    if ("Y".Equals(ownerSetting.VALUE))
                    {
                        var actualLocGroup = actualPTLoc.LOC_GROUP;
                        if (string.IsNullOrEmpty(actualLocGroup))
                        {
                            itemResult.ID = "";
                            itemResult.EXEC_RESULT = "N";
                            itemResult.ERROR_MSG = string.Format(C.R("WebApiService_000061"), actualLocGroup);//实际储位储位组“{0}”已停用！
                            return itemResult;
                        }


                        var skuIds = resultsTask.Select(n => n.SKU_ID).Distinct().ToArray();
                        var skuRules = curdRepositoryBase.GetByQuery<sku_rule>(n => n.OWNER_ID == owner && skuIds.Contains(n.SKU_ID));

                        foreach (var item in skuRules)
                        {
                            if (!string.IsNullOrEmpty(item.LOC_GROUP))
                            {
                                var splitLocGroup = item.LOC_GROUP.Split(',');
                                if (!splitLocGroup.Contains(actualLocGroup))
                                {
                                    itemResult.ID = "";
                                    itemResult.EXEC_RESULT = "N";
                                    itemResult.ERROR_MSG = string.Format(C.R("WebApiService_000062"), item.SKU_ID, item.LOC_GROUP, actualLocGroup);//商品：“{0}”推荐储位组“{1}”与实际储位组“{2}”不匹配！
                                    return itemResult;
                                }
                            }
                        }
                    }
                    #endregion

                    // Available quantity is the sum of RECEIVED_QTY minus PUTAWAY_QTY over the
                    // kept details; asking for more is rejected. A non-numeric quantity string
                    // makes Convert.ToDecimal throw.
                    var putawayqtydecimal = resultsTask.Sum(s => (s.RECEIVED_QTY - s.PUTAWAY_QTY)).Value;
                    if (!string.IsNullOrEmpty(putawayqty) && Convert.ToDecimal(putawayqty) > putawayqtydecimal)
                    {
                        itemResult.ID = "";
                        itemResult.EXEC_RESULT = "N";
                        itemResult.ERROR_MSG = C.R("WebApiService_000063");//上架数不能大于可用收货数！
                        return itemResult;
                    }
                    decimal reworkqty = string.IsNullOrEmpty(putawayqty) ? decimal.Zero : Convert.ToDecimal(putawayqty);
                    // A missing or zero quantity means everything available is put away.
                    if (reworkqty == decimal.Zero) { reworkqty = putawayqtydecimal; }//未传上架数量，默认以可用收货数进行上架 
                    List<putaway_task_detail> longList = new List<putaway_task_detail>();
                    foreach (var item in resultsTask)
                    {
                        // Walks details in order and takes each remaining quantity while reworkqty
                        // covers it. Example: remaining 5 and 8 with quantity 7: the first takes 5
                        // leaving 2; for the second RECEIVED_QTY becomes PUTAWAY_QTY + 2, so its
                        // task is 2 and the loop stops.
                        if (CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY) <= 0) continue;

                        if (reworkqty >= CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY))
                        {
                            reworkqty = CommonMethod.GetDecReduce(reworkqty, CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY));
                        }
                        else
                        {
                            item.RECEIVED_QTY = CommonMethod.GetDecPlus(item.PUTAWAY_QTY, reworkqty);
                            reworkqty = 0;
                        }

                        var putawayTaskDetail = new putaway_task_detail();
                        // The task copies the detail through AutoMapper, then gets the detail line
                        // as PT_LINE_ID, the actual and suggested locations, and the optional
                        // target pallet.
                        WmsAutoMapper.Mapper.Map<putaway_detail, putaway_task_detail>(item, putawayTaskDetail);

                        putawayTaskDetail.PT_LINE_ID = item.LINE_ID;
                        putawayTaskDetail.TO_LOC = trueActualLoc;
                        if (!string.IsNullOrEmpty(option?.ToLpnId))
                        {
                            putawayTaskDetail.TO_LPN_ID = option.ToLpnId;
                        }
                        putawayTaskDetail.SUGGEST_LOC = suggestLoc;
                        // Task quantity is the detail's remaining quantity after the trim above,
                        // so the last task carries only what is left of the request.
                        putawayTaskDetail.PUTAWAY_QTY = CommonMethod.GetDecReduce(item.RECEIVED_QTY, item.PUTAWAY_QTY);
                        
                        // Pack数量折算
                        _putawayPrePackProcess?.ProcessTaskDetailPack(putawayTaskDetail);

                        longList.Add(putawayTaskDetail);

                        if (reworkqty == decimal.Zero)
                        {
                            break;
                        }
                    }

                    var lstItemResult = new List<WebApiResult>();
                    foreach (var item in resultsTask)
                    {
                        try
                        {
                            // Each kept detail runs with the tasks built for its receipt, receipt
                            // line and line. Details skipped after the quantity ran out get an
                            // empty task list. On any exception the message is returned at once;
                            // details already executed are not undone here.
                            List<putaway_task_detail> execlist = longList.Where(
                                w => w.RECEIPT_ID == item.RECEIPT_ID && w.RECEIPT_LINE_ID == item.RECEIPT_LINE_ID && w.PT_LINE_ID == item.LINE_ID).ToList();
                            item.putaway_task_detail = execlist; _invFunc.ExecutePutawayTask(item.RECEIPT_ID, new List<putaway_detail> { item }, loginInfo.UserID, wh);
                        }
                        catch (Exception ex)
                        {
                            itemResult = new WebApiResult();
                            itemResult.EXEC_RESULT = "N";
                            itemResult.ERROR_MSG = ex.Message;
                            return itemResult;
                        }
                    }
                }
            }

            // The second phase resolves its repositories from a newly obtained container and works
            // on task rows rather than detail rows.
            unity = UnityTool.GetUnityContainer(ref wh);
            var _ptDetailRepository = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var _receiptRepository = unity.Resolve<CrudRepository<receipt>>();

            if (!string.IsNullOrEmpty(lineid))
            {
                // Task rows reference their detail line through PT_LINE_ID (set from LINE_ID
                // above), so the existing line filter is renamed rather than added again.
                parame.QueryModel.Items.First(f => f.Field == "LINE_ID").Field = "PT_LINE_ID";
            }

            if (isAssign)
            {
                parame.QueryModel.Items.Add(new ConditionItem { Field = "IS_ASSIGN", Value = "Y" });
                parame.QueryModel.Items.Add(new ConditionItem { Field = "ASSIGN_BY", Value = loginInfo.UserID });
            }

            // All task rows matching the same filters, plus the assign filters in assign mode, are
            // read except those already Complete.
            items = _ptDetailRepository.GetByPage(parame).Where(w => w.PT_STATUS_SC != PutawayStatus.Complete).ToList();

            if (items != null && items.Count > 0)
            {
                // The requested quantity is checked against the total task quantity; as before,
                // zero or missing means all of it.
                var putawayqtydecimal = items.Sum(s => s.PUTAWAY_QTY).Value;
                decimal reworkqty = string.IsNullOrEmpty(putawayqty) ? decimal.Zero : Convert.ToDecimal(putawayqty);
                if (!string.IsNullOrEmpty(putawayqty) && Convert.ToDecimal(putawayqty) > putawayqtydecimal)
                {
                    itemResult.ID = "";
                    itemResult.EXEC_RESULT = "N";
                    itemResult.ERROR_MSG = C.R("WebApiService_000064");//上架数不能大于可用上架数！
                    return itemResult;
                }

                if (reworkqty == decimal.Zero) { reworkqty = putawayqtydecimal; }//未传上架数量，默认以可用上架数进行上架

                List<WebApiResult> lstItemResult = new List<WebApiResult>();
                var putawayreceiptids = items.Select(s => s.RECEIPT_ID).Distinct().ToList();
                // Receipts are handled one at a time, and reworkqty carries over between them, so
                // the quantity is consumed in receipt order.
                foreach (var receiptitem in putawayreceiptids)
                {
                    var _item = items.Where(w => w.RECEIPT_ID == receiptitem).ToList();
                    var lines = _item.Select(n => n.PT_LINE_ID).Distinct().ToList();
                    // The putaway details for this receipt's task lines are loaded so split and
                    // rebuilt tasks can update their parent detail.
                    var receiptdetailitems = _putawayDetailRepository.GetByQuery(d => d.RECEIPT_ID.Equals(receiptitem) && lines.Contains(d.LINE_ID), true, false);

                    var exec_items = new List<putaway_task_detail>();
                    var openlines = new List<putaway_task_detail>();
                    var cancelLines = new List<putaway_task_detail>();
                    foreach (putaway_task_detail execitem in _item)
                    {
                        // Tasks fully covered by the remaining quantity are taken whole. Where it
                        // runs out inside a task, IsSplit splits off the remainder, for example
                        // task 10 with 4 left splits off 6 into cancelLines; otherwise the task is
                        // cut down to 4.
                        if (reworkqty >= execitem.PUTAWAY_QTY)
                        {
                            reworkqty = CommonMethod.GetDecReduce(reworkqty, execitem.PUTAWAY_QTY);
                        }
                        else
                        {
                            if (isSplit)
                            {
                                //上架数小于可上架数，拆分上架明细任务
                                var splitResult = inboundInfoService.SplitPutawayTask(receiptdetailitems.FirstOrDefault(p => p.LINE_ID == execitem.PT_LINE_ID), execitem, execitem.PUTAWAY_QTY.GetValueOrDefault() - reworkqty);
                                cancelLines.Add(splitResult);
                            }
                            else
                            {
                                execitem.PUTAWAY_QTY = reworkqty;
                            }
                            reworkqty = decimal.Zero;
                        }
                        // A task aimed at another location, or at a different pallet when a target
                        // pallet is given, is replaced by a new task for the actual location, and
                        // the detail's quantity links are rebuilt to point at it.
                        if(execitem.TO_LOC != actualptloc || ( !string.IsNullOrEmpty(option.ToLpnId) && execitem.TO_LPN_ID != option.ToLpnId) ){
                            var newTask = _inboundInfoService.BuildNewTask(execitem, actualptloc, option.ToLpnId);

                            // 重建上架明细对上架任务的数量关系
                            _inboundInfoService.ReCreatedPutawayDetailTask(receiptdetailitems.FirstOrDefault(p => p.LINE_ID == execitem.PT_LINE_ID), execitem, newTask);

                            exec_items.Add(newTask);
                        }else{
                            exec_items.Add(execitem);
                        }

                        // openlines records every task reached before the quantity ran out,
                        // whether replaced or used as is.
                        openlines.Add(execitem);
                        if (reworkqty == decimal.Zero)
                        {
                            break;
                        }
                    }

                    // If any line fails to confirm, the first failure message is collected and
                    // this receipt skips status updates and commit, but the loop goes on to the
                    // next receipt.
                    var syncResults = _invFunc.ExecutePutawayLineConfirm(exec_items,wh);
                    if (syncResults.FirstOrDefault(f => f.IS_OK == "N") != null)
                    {
                        itemResult.ID = "";
                        itemResult.EXEC_RESULT = "N";
                        itemResult.ERROR_MSG = syncResults.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
                        lstItemResult.Add(itemResult);
                    }
                    else
                    {
                        // In assign mode, split-off remainders and tasks of this receipt that were
                        // never reached are cancelled. cancelTasks is the same list as
                        // cancelLines, so the untouched tasks are appended to it.
                        if ((_item.Count != openlines.Count || cancelLines.Count > 0) && isAssign)
                        {
                            //如果任务创建后 在分配上架时不需要看到其他残留的数据，则需要关闭
                            List<putaway_task_detail> cancelTasks = cancelLines;

                            cancelTasks.AddRange(_item.Except(openlines));

                            _invFunc.CancelPutawayLines(cancelTasks);
                        }

                        // For serial receiving, each SKU under serial location control moves its
                        // task FROM_GUID tracking numbers to the actual location with the summed
                        // task quantity.
                        if (receiptOptions != null && receiptOptions.IsSerialReceiving && exec_items.Count > 0)
                        {
                            var serialService = unity.Resolve<SerialServiceNew>();
                            var skuOwnerId = exec_items.First().SKU_OWNER_ID ?? exec_items.First().OWNER_ID;
                            foreach (var execItem in exec_items.GroupBy(n => n.SKU_ID))
                            {
                                if (_invFunc.IsSerailLocControl(unity, skuOwnerId, execItem.Key))
                                {
                                    var trackNos = execItem.Select(n => n.FROM_GUID).ToList();

                                    var orderQty = execItem.Sum(n => n.PUTAWAY_QTY.GetValueOrDefault());

                                    serialService.Putaway(trackNos, actualptloc, orderQty);
                                }
                            }
                        }

                        // Receipt putaway status and receipt status are updated and each executed
                        // task is logged before the unit of work is committed, once per receipt.
                        _invFunc.UpdateReceiptPTStatus(receiptitem, wh);
                        _incommonmethod.UpdateReceiptStatusAsync(receiptitem, ReceiptStep.Putaway, wh, false);
                        exec_items.ForEach(execitem =>
                        {
                            _inboundInfoService.LogSchemeExec("PutawayExec", execitem);
                        });

                        _unitofWork.Commit(true);

                        //生成QC单
                        try
                        {
                            using IWorkContextScope scope = UnityTool.GetCreateChildContainer(wh);
                            // QC creation uses its own child scope after the commit. Its failure
                            // adds an error to the result but leaves the committed putaway in
                            // place, and it runs only when this receipt still has tasks without
                            // generated QC.
                            var appQcService = scope.Resolve<ReceiptQcAppService>();
                            var _repository = scope.Resolve<CrudRepositoryBase>();

                            var putawayTasks = _repository.GetQueryableByQuery<putaway_task_detail>(q => q.RECEIPT_ID == receiptitem && (q.IS_GENERATE_QC == "N" || q.IS_GENERATE_QC == null));
                            if (putawayTasks.Any())
                            {
                                appQcService.AutoCreatePutawayQcDetails(receiptitem, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            itemResult.ID = "";
                            itemResult.EXEC_RESULT = "N";
                            itemResult.ERROR_MSG = "上架后生成质检错误:" + ex.Message;
                            lstItemResult.Add(itemResult);
                        }

                        // Once the quantity is used up, remaining receipts are not touched.
                        if (reworkqty == decimal.Zero)
                        {
                            break;
                        }
                    }
                }

                //序列号有自己的逻辑，其他的统一交给_invFunc.UpdateInvSerial的逻辑，这样避免逻辑交叉写入数据
                if (receiptOptions == null || receiptOptions.IsSerialReceiving == false)
                {
                    // 自动上架时，生成序列号与LPN的关系数据
                    foreach (var invEmenmItem in items.GroupBy(n => new { n.RECEIPT_ID, OWNER_ID = string.IsNullOrEmpty(n.SKU_OWNER_ID) ? n.OWNER_ID : n.SKU_OWNER_ID, n.SKU_ID }))
                    {
                        // Without serial receiving, serial-to-pallet data is updated per receipt,
                        // effective owner (SKU_OWNER_ID, else OWNER_ID) and SKU, for SKUs whose
                        // serial control check returns "Y", passing the distinct non-null pallets.
                        var serialControll = _invFunc.checkSerailControl(unity, invEmenmItem.Key.OWNER_ID, invEmenmItem.Key.SKU_ID);
                        if ("Y".Equals(serialControll))
                        {
                            _invFunc.ExecutePutawayTaskUpdateInvSerial(unity, invEmenmItem.Key.RECEIPT_ID, invEmenmItem.Key.SKU_ID, invEmenmItem.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).Select(s => s.LPN_ID).Distinct().ToList(), caseid, actualptloc);
                        }
                    }
                }

                // With a receipt id, collected errors are joined with ";" into ID and ERROR_MSG.
                // STATUS is "Y" only when that receipt's PT_STATUS_SC equals 30, in both the error
                // and success cases.
                if (!string.IsNullOrEmpty(receiptid))
                {
                    var model = curdRepositoryBase.Get<receipt>(q => q.RECEIPT_ID == receiptid);

                    itemResult = new WebApiResult();
                    if (lstItemResult.Count > 0)
                    {
                        itemResult.ID = String.Join(";", lstItemResult.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID).ToArray());
                        itemResult.EXEC_RESULT = "N";
                        itemResult.ERROR_MSG = String.Join(";", lstItemResult.Where(f => f.EXEC_RESULT == "N").Select(s => s.ERROR_MSG).ToArray());
                        if (model != null && model.PT_STATUS_SC == 30)
                        {
                            itemResult.STATUS = "Y";
                        }
                        else
                        {
                            itemResult.STATUS = "N";
                        }
                    }
                    else
                    {
                        itemResult.EXEC_RESULT = "Y";
                        if (model != null && model.PT_STATUS_SC == 30)
                        {
                            itemResult.STATUS = "Y";
                        }
                        else
                        {
                            itemResult.STATUS = "N";
                        }
                    }

                    return itemResult;
                }
                else
                {
                    // Without a receipt id, only errors are reported, joined the same way;
                    // otherwise the call falls through to plain success.
                    if (lstItemResult.Count > 0)
                    {
                        itemResult = new WebApiResult();
                        itemResult.ID = String.Join(";", lstItemResult.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID).ToArray());
                        itemResult.EXEC_RESULT = "N";
                        itemResult.ERROR_MSG = String.Join(";", lstItemResult.Where(f => f.EXEC_RESULT == "N").Select(s => s.ERROR_MSG).ToArray());
                        return itemResult;
                    }
                }
                itemResult.ID = "";
                itemResult.EXEC_RESULT = "Y";
                return itemResult;
            }
            else
            {
                // Reached when no open task rows match, including when the first phase found no
                // detail with stock to turn into tasks.
                itemResult.ID = "";
                itemResult.EXEC_RESULT = "N";
                itemResult.ERROR_MSG = C.R("WebApiService_000065");//未查询到上架任务！
                return itemResult;
            }
        }

        #endregion

    }
}
