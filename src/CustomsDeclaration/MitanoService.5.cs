/*
 * Decides what automated move a pallet (LPN) needs next, and creates it, based on the newest
 * putaway detail recorded for that LPN. With no putaway history, it builds a move task directly
 * from the LPN's available inventory. A Sended detail only reports whether a device task already
 * exists. A Reverse detail reruns automatic putaway for the receipt line, hands the result to the
 * device layer through SendTask and returns the created task's data. A detail at or past Done
 * builds an inventory move, choosing a fresh location when the LPN's last move failed.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Repository;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.EFModel;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, IMitanoService
    {
        /// <summary>
        /// Returns an anonymous object on the Reverse path and the result of
        /// GenerateMoveTaskByInvtoryinfo on the no-history and Done paths. It returns null when the
        /// newest detail has any other status. When module is 1, the target location is left blank
        /// in both the sent task and the response.
        /// </summary>
        public object PutWay(string LpnId, int module, string taskType, string srcLocation, string whgid)
        {
            try
            {
                // Holds the LPN id that every query below filters on.
                var cecj=new
                {
                   LpnId=LpnId
                };
                // The warehouse is resolved from the container and later passed to AutoPutaway on
                // the Reverse path.
                var wh = CommonMethod.GetWh(_unity);
                var cnt = _unity.Resolve<ITaskControlService>();
                SearchParameters searchParameters = new SearchParameters { };
                // Page size 1 sorted by CREATED_DATE descending, so iqd holds at most the newest
                // putaway detail for the LPN; its PT_STATUS_SC selects the branch below.
                searchParameters.PageInfo = new PageInfo { CurrentPage = 1, PageSize = 1, SortDirection = "DESC", SortField = "CREATED_DATE" };
                searchParameters.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                {
                    Field = "LPN_ID",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,
                    Value = cecj.LpnId
                });
                var iqd = _repo.GetByPage<putaway_detail>(searchParameters);
                if (iqd == null || !iqd.Any())
                {
                    // Only rows with available quantity above zero count here, so an LPN whose
                    // stock is entirely held and has no putaway history throws.
                    var details = _repo.GetByQuery<vinventory>(d => d.LPN_ID == cecj.LpnId && d.AVAILABLE_QTY > 0);
                    if (details == null || details.Count == 0)
                    {
                        throw new Exception("托盘:" + cecj.LpnId + "未查询到上架信息库存信息,请检查!");
                    }
                    return GenerateMoveTaskByInvtoryinfo(details, cecj.LpnId);
                }
                var lastDetail = iqd.FirstOrDefault();
           
                var deviceTask = new device_interactive_task();
                // Both outcomes of this branch throw; the message names the first existing device
                // task when one matches the receipt with the LPN as source or target.
                if (lastDetail.PT_STATUS_SC == PutawayStatus.Sended)
                {
                    var dids = _repo.GetByQuery<device_interactive_task_detail>(d => d.ORDER_ID == lastDetail.RECEIPT_ID && (d.TO_LPN_ID == cecj.LpnId || d.LPN_ID == cecj.LpnId));
                    if (dids != null && dids.Count > 0)
                    {
                        throw new BusinessException("LPN" + cecj.LpnId + "已经有对应的任务" + dids.FirstOrDefault()
                            .DEVICE_INTERACTIVE_TASK_ID + "!");
                    }
                   
                    throw new BusinessException("LPN" + cecj.LpnId + "没有有对应的任务!");
                }
                if (lastDetail.PT_STATUS_SC == PutawayStatus.Reverse)
                {
                 
                    if (iqd != null)
                    {
                        // Newest failed device detail for this receipt and LPN. Its target
                        // location's passage becomes PriorityPassage for the rerun. Example: a
                        // failed TO_LOC in passage 3 gives 3; no failure, or a location whose
                        // passage is not above 0, leaves 0.
                        var lastFailToLoc = _repo.GetQueryableByQuery<device_interactive_task_detail>(x => x.ORDER_ID == lastDetail.RECEIPT_ID&&x.LPN_ID==cecj.LpnId && x.EXECUTE_STATUS == DeviceExcuteStatus.Fail.Ordinal()).OrderByDescending(x => x.CREATED_DATE).Select(x => x.TO_LOC).FirstOrDefault();
                        int priorityPassage = 0;
                        if (!string.IsNullOrWhiteSpace(lastFailToLoc))
                        {
                            var priorityPassageN = _repo.Get<location>(x => x.LOC == lastFailToLoc && x.PASSAGE > 0)?.PASSAGE;
                            if ((priorityPassageN ?? 0) > 0)
                            {
                                priorityPassage = Convert.ToInt32(priorityPassageN);
                            }

                        }
                        _unity.Resolve<InboundFunction>();
                        var pts = _unity.Resolve<InboundInfoService>();
                        var AutoMsg = string.Empty;
                        // Options must be set before AutoPutaway runs, because they are read by
                        // that call.
                        pts.SetPtOptions(new InboundInfoService.PtOptions()
                        {
                            IsUnitOfWorkWrap = true,
                            PriorityPassage = priorityPassage
                        });
                        var suggestLoc = "";
                        List<SyncResult> receipts = pts.AutoPutaway(lastDetail.RECEIPT_ID,lastDetail.LINE_ID.ToString(), wh, false, false, false);
                        // Success needs every result to be "Y". An empty list also passes, since
                        // All is true on an empty sequence, and suggestLoc then stays null. The
                        // suggested location comes from the first result's OTHER_INFO.
                        if (receipts.All(r => r.IS_OK == "Y"))
                        {
                            suggestLoc = receipts.FirstOrDefault()?.OTHER_INFO;
                            LogEx.LogInfo("suggestLoc:" + suggestLoc);
                        }
                        else
                        {
                            // Reports the ERROR_MSG of the first result marked "N".
                            throw new Exception("lpn" + lastDetail.LPN_ID + "生成上架任务错误:" + receipts.FirstOrDefault(r => r.IS_OK == "N").ERROR_MSG);
                        }

                        // The details are read untracked, so the
                        // TO_LOC blanking for module 1 changes only what SendTask receives and
                        // is never saved.
                        List<putaway_task_detail> ptDetail = _repo.GetByQuery<putaway_task_detail>(d => d.PT_LINE_ID == lastDetail.LINE_ID && d.RECEIPT_ID == lastDetail.RECEIPT_ID && d.RECEIPT_LINE_ID == lastDetail.RECEIPT_LINE_ID, asNoTracking: true);
                        // SendTask needs the regenerated putaway task details, so their absence
                        // stops the flow here.
                        if (ptDetail == null || ptDetail.Count == 0)
                        {
                            throw new Exception("lpn" + lastDetail.LPN_ID + "未找到对应的上架任务信息");
                        }

                        // Only the first receipt row is handed to SendTask.
                        List<receipt> receipt = _repo.GetByQuery<receipt>(d => d.RECEIPT_ID == lastDetail.RECEIPT_ID);
                        if (receipt == null || receipt.Count == 0)
                        {
                            throw new Exception("RECEIPT_ID" + lastDetail.RECEIPT_ID + "未找到对应的订单信息");
                        }

                  

                        // Module 1 sends the task without a target location; the response below
                        // also blanks SUGGEST_TO_LOCATION for the same module.
                        if (module == 1)
                        {
                            ptDetail.ForEach(d => { d.TO_LOC = ""; });
                        }

                  
                       


                        LogEx.LogInfo("开始生成WCS任务");
                        // The operation is Putaway and the module name is Inbound; the InBound
                        // search below relies on this task having been stored.
                        SendTask(new DeviceInteractiveTaskRequestDTO { Operation = nameof(SCM.WMS7.DTO.Enum.Module.Putaway) }, nameof(SCM.WMS7.DTO.Enum.Module.Inbound), receipt[0], ptDetail);
                        LogEx.LogInfo("生成WCS任务成功");

                        // Only the newest InBound task for the receipt is read, so it is assumed
                        // to be the one SendTask just created.
                        SearchParameters searchParametersTask = new SearchParameters { };
                        searchParametersTask.PageInfo = new PageInfo { CurrentPage = 1, PageSize = 1, SortDirection = "DESC", SortField = "CREATED_DATE" };
                        searchParametersTask.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                        {
                            Field = "MODULE",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,
                            Value = "InBound"
                        });
                        searchParametersTask.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
                        {
                            Field = "ORDER_ID",
                            Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.EQ,
                            Value = lastDetail.RECEIPT_ID
                        });
                        var tasks = cnt.Search(searchParametersTask);
                        if (tasks != null && tasks.Count > 0)
                        {
                            var deviceTaskId = tasks.FirstOrDefault().DEVICE_INTERACTIVE_TASK_ID;
                            // The detail is matched on task, receipt and LPN. It is marked
                            // Processing and committed at once, so the status is saved before the
                            // response is built; when no detail matches, DETAIL_ID is null.
                            device_interactive_task_detail detail = _repo.Get<device_interactive_task_detail>(x => x.DEVICE_INTERACTIVE_TASK_ID == deviceTaskId && x.ORDER_ID == lastDetail.RECEIPT_ID && x.LPN_ID == lastDetail.LPN_ID);
                            if (detail != null)
                            {
                                detail.EXECUTE_STATUS = DeviceExcuteStatus.Processing.Ordinal();
                                _unitOfWork.Commit();
                            }

                            // FIRST_REGION comes from SKU_UDF10 of the SKU and owner pair, and is
                            // null when no sku_udf row exists.
                            var skuUdf = _repo.Get<sku_udf>(d => d.SKU_ID == lastDetail.SKU_ID && d.OWNER_ID == lastDetail.OWNER_ID);
                            return new
                            {
                           
                                DEVICE_INTERACTIVE_TASK_ID = deviceTaskId,
                                LPN_ID = lastDetail.LPN_ID,
                                PRIORITY = tasks.FirstOrDefault().PRIORITY,
                                ORIGIN_LOCATION_ID = lastDetail.LOC,
                                SUGGEST_TO_LOCATION = module==1?"":suggestLoc,
                                SKU_ID = lastDetail.SKU_ID,
                                LOT_ATTR05 = lastDetail.LOT_ATTR05,
                                ANFME = lastDetail.PUTAWAY_QTY,
                                FIRST_REGION = skuUdf?.SKU_UDF10,
                                DETAIL_ID = detail?.DETAIL_ID,
                                ORDER_ID = lastDetail.RECEIPT_ID,
                                SKU_NAME = lastDetail.SKU_NAME
                             
                            };
                        }

                        // Reached when no InBound task for the receipt can be found after
                        // SendTask.
                        throw new Exception("托盘:" + lastDetail.LPN_ID + "生成任务失败!");
                    }

                    throw new Exception("托盘:" + lastDetail.LPN_ID + "明细不存在!");
                }
                // Covers Done and every later putaway status.
                if (lastDetail.PT_STATUS_SC >= PutawayStatus.Done)
                {

                    // New device details where the LPN is source or target. Only those belonging
                    // to an InvMove task block a new move; New details under other modules do not.
                    var tts=  _repo.GetByQuery<device_interactive_task_detail>(d => (d.TO_LPN_ID == cecj.LpnId || d.LPN_ID == cecj.LpnId) && d.EXECUTE_STATUS == (int)DeviceExcuteStatus.New);
                    if (tts != null && tts.Count > 0)
                    {
                        var taskid= tts.Select(d => d.DEVICE_INTERACTIVE_TASK_ID).Distinct();
                        var tt = _repo.Get<device_interactive_task>(d => taskid.Contains(d.DEVICE_INTERACTIVE_TASK_ID)&&d.MODULE=="InvMove");
                       
                        if (tt != null)
                        {
                            throw new BusinessException("LPN" + cecj.LpnId + "已经有对应的任务" + tt.DEVICE_INTERACTIVE_TASK_ID + "!");
                        }
                    }
                    string suggestLoc = null;

                    // Newest device detail for the LPN across all orders; if it failed under
                    // InvMove, a new target location is computed instead of reusing the old one.
                    var lastTaskDetail = _repo.GetQueryableByQuery<device_interactive_task_detail>(x => (x.TO_LPN_ID == cecj.LpnId || x.LPN_ID == cecj.LpnId)).OrderByDescending(x => x.CREATED_DATE).FirstOrDefault();
                    var ct = lastTaskDetail?.EXECUTE_STATUS;
                    // ct is null when the LPN has no device detail, which never equals the Fail
                    // ordinal.
                    if (ct == DeviceExcuteStatus.Fail.Ordinal())
                    {
                        var dtask = _repo.GetByID<device_interactive_task>(lastTaskDetail.DEVICE_INTERACTIVE_TASK_ID);
                        if (dtask?.MODULE == "InvMove")
                        {
                            var toloc= _repo.GetByID<location>(lastTaskDetail.TO_LOC);
                            // The failed target's passage is passed as PriorityPassage; a missing
                            // location gives a null passage, which Convert.ToInt32 turns into 0.
                            var sreq = new SuggestLocRequestDTO() { OwnerId = lastDetail.OWNER_ID, SkuId = lastDetail.SKU_ID, LpnId = cecj.LpnId, PriorityPassage = Convert.ToInt32(toloc?.PASSAGE) };
                            // Up to 100 candidate location ids are requested, in priority order.
                            var locIds = _unity.Resolve<IInvMoveService>().CalcSuggestLocIds(sreq, new SuggestLocOptions() { SuggestLocQty = 100 }).LocIds;//按优先级推荐库位
                            if (locIds.Any())
                            {
                                // Locations already suggested by putaway tasks in Processing are
                                // removed. Example: candidates A, B, C with A occupied give B. If
                                // every candidate is occupied, suggestLoc stays null.
                                var occupyLoc = _repo.GetQueryableByQuery<putaway_task_detail>(x => x.PT_STATUS_SC == PutawayStatus.Processing).Select(x => x.SUGGEST_LOC).ToList();
                                var except = locIds.Except(occupyLoc);
                                suggestLoc = except.FirstOrDefault();
                            }
                        }
                    }   
                  
                    // INV_QTY above zero keeps held stock as well as available stock, which the
                    // hold check below needs.
                    var lpninv = _repo.GetByQuery<vinventory>(d => d.LPN_ID == cecj.LpnId && d.INV_QTY > 0);
                    // A New pick detail on the LPN means picking is still pending.
                    var hasE = _repo.GetQueryableByQuery<shipping_pick_detail>(x =>
                        x.LPN_ID == cecj.LpnId && x.ORDER_STATUS_SC == OrderStatus.New).Any();
                    // Only holds with reason "Invcount" in Hold status count here.
                    var hasHold = _repo.GetQueryableByQuery<inv_hold>(x => x.LPN_ID == cecj.LpnId && x.HOLD_STATUS_SC == HoldStatus.Hold && x.HOLD_REASON_SC== "Invcount").Any();
           
                    var holdlpn = lpninv.FirstOrDefault(x => x.AVAILABLE_QTY == 0 && x.HOLD_QTY > 0);
                    // A row with no available stock but held stock is moved alone, for its held
                    // quantity, when no pick is pending and a count hold exists. Example:
                    // AVAILABLE_QTY 0 and HOLD_QTY 5 moves 5.
                    if (holdlpn != null && !hasE && hasHold)
                    {
                      return  GenerateMoveTaskByInvtoryinfo(new List<vinventory> { holdlpn }, cecj.LpnId,holdlpn.HOLD_QTY,suggestLoc);
                    }
                    // Otherwise only rows with available stock are moved. The inventory check
                    // comes before the pending-pick check, so an LPN without available stock
                    // reports missing inventory even when a pick is pending.
                    lpninv = lpninv.Where(x => x.AVAILABLE_QTY > 0).ToList();
                    if (lpninv == null || lpninv.Count == 0)
                    {
                    
                        throw new Exception("托盘:" + lastDetail.LPN_ID + "未查询到库存信息,请检查!");
                    }
                    if (hasE)
                    {
                        throw new BusinessException("托盘"+cecj.LpnId+"未拣货");
                    }
                    return GenerateMoveTaskByInvtoryinfo(lpninv, cecj.LpnId, toLoc: suggestLoc);
                }
                // Any other putaway status creates nothing.
                return null;
            }
            catch (Exception ex)
            {
                // Message, inner exception and stack trace are logged before the exception is
                // passed on to the caller.
                LogEx.LogInfo($"Message:{ex.Message},InnerException:{ex.InnerException}StackTrace:【{ex.StackTrace}】");

                throw ex;
            }
        }
    }
}
