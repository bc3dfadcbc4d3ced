/*
 * Confirms a quick putaway of received goods into a single location, taking each requested SKU
 * quantity from the outstanding putaway lines of the listed receipts in list order. The location
 * is checked first, then requested quantities are checked against the outstanding received
 * quantity and split into putaway task lines, which are executed group by group. All tasks still
 * processing for those receipts and SKUs are then moved to the location if needed, serial
 * inventory is updated where the SKU is serial-controlled, and the lines are confirmed. Receipt
 * statuses are refreshed last, and the result reports whether every receipt has finished putaway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Services.IService;
using Quantum.FrameWorkCore.CommonModels.DTO;
using Quantum.FrameWorkCore.DataAccess.DbFactory;
using Quantum.FrameWorkCore.DataAccess.DbFactory.MultipleDB;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.Common.DTO;
using SCM.Contract.Common.DTO.Inventory;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common.Enum;
using SCM.WMS7.DTO.CustomsDeclaration.Dorvatec;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Inbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query.Inventory;
using SCM.WMS7.DTO.Query.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Tools;
using InvMove = SCM.WMS7.Model.Models.inv_move;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.Model.DapperModels;
using SCM.WMS7.DTO.CustomsDeclaration.Bellevo;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class BrirarioService : IBrirarioService
    {
        /// <summary>
        /// 快速上架确认
        /// </summary>
        /// <param name="ReceiptSimplifys">收货单号</param>
        /// <param name="loc">货位</param>
        /// <param name="wh">仓库</param>
        /// <returns>返回结果</returns>
        public WebApiResult QuickPutawayConfirm(List<QuickPutawayDTO> ReceiptSimplifys, string loc, WHConfigQueryDTO wh, List<string> AllReceiptIds)
        {
            // The result starts as a success that is not finished, and each failure path below
            // overwrites it.
            var result = new WebApiResult() { EXEC_RESULT = "Y", IS_FINISHED = "N" };

            //1.参数验证
            if (string.IsNullOrEmpty(loc))
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000086");
                return result;
            }

            //2.数据验证
            var workContext = UnityTool.GetUnityContainer(ref wh);
            var repoPT = workContext.Resolve<CrudRepository<putaway_task_detail>>();
            var repoReceipt = workContext.Resolve<CrudRepository<receipt>>();
            var repoPutawayDetail = workContext.Resolve<CrudRepository<putaway_detail>>();
            var repoBase = workContext.Resolve<CrudRepositoryBase>();
            var _inboundFunction = workContext.Resolve<InboundFunction>();
            var _incommonmethod = workContext.Resolve<InboundCommonMethod>();
            var uow = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            var _svc = workContext.Resolve<InboundInfoService>();
            List<string> receiptids = new List<string>();
            // Duplicates are kept, so a receipt listed under two items appears twice and later has
            // its statuses updated twice.
            ReceiptSimplifys.ForEach(x =>
            {
                receiptids.AddRange(x.Receiptids);
            });
            List<string> skuids = ReceiptSimplifys.Select(x => { return x.Skuid; }).Distinct().ToList();

            //2.1 校验货位
            var loc_mdl = repoBase.GetByID<location>(loc);
            if (loc_mdl == null)
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = string.Format(Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000058"), loc);
                return result;
            }
            if (loc_mdl.IS_ACTIVE != "Y")
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = "目标货位" + loc + "未启用";
                return result;
            }
            if (loc_mdl.STATUS != "OK")
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = "目标货位" + loc + "状态有误";
                return result;
            }
            // The stored location code replaces the caller's value, so every task line and update
            // below uses the stored form.
            loc = loc_mdl.LOC;

            //2.2 校验上架单
            SearchParameters searchparameters = new SearchParameters();
            searchparameters.PageInfo.PageSize = 99999;
            // The receipt and SKU filters apply independently, so lines can come back for a
            // receipt and SKU pair that no item asked for. The per-item filters below pair them
            // again. The large page size fetches every match in one page.
            searchparameters.QueryModel.Items.Add(new ConditionItem() { Field = "PT_STATUS_SC", Method = QueryMethod.NotEqual, Value = new int[] { PutawayStatus.Closed, PutawayStatus.Complete } });
            searchparameters.QueryModel.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Method = QueryMethod.InStr, Value = receiptids });
            searchparameters.QueryModel.Items.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.InStr, Value = skuids });
            // Only lines whose received quantity is still above their put-away quantity can take
            // more stock.
            List<putaway_detail> qry_puw_dtl_all = uow.DataContext.putaway_detail.AsNoTracking().Where(searchparameters.QueryModel).Where(w => w.RECEIVED_QTY > w.PUTAWAY_QTY).ToList();
            var user = UserContext.GetLoginUser();
            if (qry_puw_dtl_all != null && qry_puw_dtl_all.Any())
            {
                List<putaway_task_detail> insert_pt_dtl_all = new List<putaway_task_detail>();

                String failShow = string.Empty;
                foreach (var item in ReceiptSimplifys)
                {
                    // A missing quantity counts as zero. That passes the check below, and the
                    // receipt loop then stops at once, so the item yields no task lines.
                    decimal puwQty = item.PutawayQty ?? 0;
                    // The outstanding quantity from GetDecReduce is summed over every matching
                    // line of the item's receipts. For example, lines with 4 and 5 outstanding
                    // allow up to 9, and a request for 10 fails.
                    if (qry_puw_dtl_all.Where(x => item.Receiptids.Contains(x.RECEIPT_ID) && x.SKU_ID == item.Skuid).ToList().Sum(x => CommonMethod.GetDecReduce(x.RECEIVED_QTY, x.PUTAWAY_QTY)) < puwQty)
                    {
                        failShow = @"配件编号" + item.Skuid + "，上架数量超过收货数量";
                        // The first failing item stops all checking. Task lines already built for
                        // earlier items are dropped, because the method returns before executing
                        // any of them.
                        break;
                    }

                    foreach (var receiptId in item.Receiptids)
                    {
                        // Receipts are used in the order the item lists them. This check also ends
                        // the receipt loop once the inner loop has used up the request.
                        if (puwQty <= 0)
                        {
                            break;
                        }
                        var dts = qry_puw_dtl_all.Where(x => x.RECEIPT_ID == receiptId && x.SKU_ID == item.Skuid).ToList();
                        if (!dts.IsEmpty())
                        {
                            foreach (var qry_puw_dtl in dts)
                            {
                                putaway_task_detail insert_pt_dtl_mdl = new putaway_task_detail();
                                WmsAutoMapper.Mapper.Map<putaway_detail, putaway_task_detail>(qry_puw_dtl, insert_pt_dtl_mdl);
                                insert_pt_dtl_mdl.PT_LINE_ID = qry_puw_dtl.LINE_ID;
                                insert_pt_dtl_mdl.TO_LOC = loc;
                                insert_pt_dtl_mdl.SUGGEST_LOC = loc;
                                insert_pt_dtl_mdl.PUTAWAY_QTY = CommonMethod.GetDecReduce(qry_puw_dtl.RECEIVED_QTY, qry_puw_dtl.PUTAWAY_QTY);
                                // Here the line holds more than is left, so it is capped. With 7
                                // requested and lines of 4 and 5, the first line takes 4 and
                                // leaves 3, and the second is capped at 3 and leaves 0.
                                if (insert_pt_dtl_mdl.PUTAWAY_QTY > puwQty)
                                {
                                    insert_pt_dtl_mdl.PUTAWAY_QTY = puwQty;
                                    puwQty = 0;
                                }
                                else
                                {
                                    // The whole line quantity, fractions included, is taken off the
                                    // remainder before the next line is used. For example, with 5.5
                                    // requested and a 2.5 line, the remainder becomes 3.
                                    puwQty -= insert_pt_dtl_mdl.PUTAWAY_QTY.GetValueOrDefault();
                                }
                                insert_pt_dtl_all.Add(insert_pt_dtl_mdl);
                                if(puwQty<=0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(failShow))
                {
                    result.ID = "";
                    result.EXEC_RESULT = "N";
                    result.ERROR_MSG = failShow;
                    return result;
                }


                // Task lines are executed per receipt, receipt line and putaway line, so each call
                // receives the lines cut from one putaway detail.
                foreach (var item in insert_pt_dtl_all.GroupBy(g => new { g.RECEIPT_ID, g.RECEIPT_LINE_ID,g.PT_LINE_ID}))
                {
                    try
                    {
                        //4.上架任务关单
                        var qry_puw_dtl = qry_puw_dtl_all.First(w => w.RECEIPT_ID == item.Key.RECEIPT_ID && w.RECEIPT_LINE_ID == item.Key.RECEIPT_LINE_ID && w.LINE_ID == item.Key.PT_LINE_ID);
                        _inboundFunction.ExecutePutawayTask(item.Key.RECEIPT_ID, qry_puw_dtl,
                            item.ToList(), user.UserID, wh);//1.2 流水 2.3库存
                    }
                    catch (Exception ex)
                    {
                        // A failing group returns its message at once, with a fresh result. Groups
                        // executed before it are left as they are by this method, and none of the
                        // later steps run.
                        result = new WebApiResult();
                        result.EXEC_RESULT = "N";
                        result.ERROR_MSG = ex.Message;
                        return result;
                    }
                }
            }

            List<WebApiResult> interrylog = new List<WebApiResult>();
            // Every processing task for these receipts and SKUs is loaded, whether or not this
            // call created it. The tasks are tracked, so changes to them can be saved, and they
            // are ordered by receipt date.
            var puw_all = repoPT.GetByQuery(w => receiptids.Contains(w.RECEIPT_ID) && skuids.Contains(w.SKU_ID) && w.PT_STATUS_SC == PutawayStatus.Processing, asNoTracking: false).OrderBy(x => x.RECEIPT_DATE).ToList();
            //更新上架任务表的上架目标
            List<putaway_task_detail> updatedtls = new List<putaway_task_detail>();
            if (puw_all != null && puw_all.Any())
            {
                foreach (var dt in puw_all)
                {
                    // A task aimed at another location is retargeted through ManualPutawayTask,
                    // using its putaway detail, and the model returned replaces it in the
                    // confirmation list.
                    if (dt.TO_LOC != loc)
                    {
                        var newmodel = _svc.ManualPutawayTask(repoPutawayDetail.GetByID(dt.RECEIPT_ID, dt.PT_LINE_ID), dt, loc);
                        updatedtls.Add(newmodel);
                    }
                    else
                    {
                        updatedtls.Add(dt);
                    }

                    //序列号管控
                    if ("Y".Equals(_inboundFunction.checkSerailControl(workContext, dt.OWNER_ID, dt.SKU_ID)))
                    {
                        // A blank LPN gives an empty list, so the serial update is not tied to an
                        // LPN in that case.
                        _inboundFunction.ExecutePutawayTaskUpdateInvSerial(workContext, dt.RECEIPT_ID, dt.SKU_ID,
                            !string.IsNullOrEmpty(dt.LPN_ID.GetRealString()) ? new List<string>() { dt.LPN_ID } : new List<string>(),
                            dt.CASE_ID, loc,null);
                    }
                }
            }

            //5.更新 库存及三方接口
            var slresult = _inboundFunction.ExecutePutawayLineConfirm(updatedtls, wh);

            // Receipt statuses are refreshed even when line confirmation reported a failure, so
            // they reflect whatever was applied.
            receiptids.ForEach(item =>
            {
                _inboundFunction.UpdateReceiptPTStatus(item, wh);

                _incommonmethod.UpdateReceiptStatusAsync(item, ReceiptStep.Putaway, wh, false);
            });
            // Only the first failed line's message is reported, and the other failures are not
            // included.
            if (slresult.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                result.ID = "";
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = slresult.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG;
                interrylog.Add(result);
            }
            // The log holds at most the one entry added above, so the joined ID is empty and the
            // message is that line's error.
            if (interrylog.Count > 0)
            {
                result = new WebApiResult();
                result.ID = string.Join(";", interrylog.Where(f => f.EXEC_RESULT == "N").Select(s => s.ID).ToArray());
                result.EXEC_RESULT = "N";
                result.ERROR_MSG = string.Join(";", interrylog.Where(f => f.EXEC_RESULT == "N").Select(s => s.ERROR_MSG).ToArray());
                return result;
            }
            else
            {
                // The repository is reloaded so that the statuses just written are read, not
                // cached copies. If no receipt is found, FirstOrDefault gives null and this
                // reports true.
                Func<CrudRepository<receipt>, bool> function_isAllReceived = (repo) =>
                {
                    //3.刷新上架数量
                    repo.ReloadAll();
                    var qry_receipt_all = repo.GetByIDs(x => x.RECEIPT_ID, receiptids);
                    if (qry_receipt_all.FirstOrDefault(x => x.PT_STATUS_SC != PutawayStatus.Complete) == null)
                    {
                        return true;
                    }else { return false; }
                };

                if (function_isAllReceived(repoReceipt).Equals(true))
                {
                    // The receipts count as finished only when every one of them has putaway
                    // status Complete.
                    result.IS_FINISHED = "Y";
                }
            }
            // On success, ID is not set and EXEC_RESULT stays "Y".
            return result;
        }
    }
}
