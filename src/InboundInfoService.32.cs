/*
 * Imports receiving records for inbound receipts. Rows are grouped by receipt, checked against the
 * receipt import rule, matched to the receipt's existing detail lines by SKU and open quantity,
 * and then posted through ReceivingProcessor. Each receipt can go through up to three passes, each
 * with its own child container, unit of work and database transaction: one for rows that create
 * new detail lines, one for rows posted against existing lines, and one for rows that were cut
 * across several lines. The allocation step fills updateLines and splitDetailHistorys, which the
 * later passes read, so it has to run first. Every outcome is added to one SyncResult list, and a
 * failing pass rolls back only its own transaction.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DBHelper.Predicates;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logger;
using Quantum.FrameWorkCore.PageInfo;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Common.Core;
using SCM.RoleManage.DTO;
using SCM.WMS7.Contract.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Auxiliary;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Webservice;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>
        /// Returns one result list for all receipts in list. Failures carry the row in DATA and
        /// successes carry the receipt id in DATA_ID. allReceiptList, allDetails and allDetailLots
        /// are preloaded rows that are only searched in memory here. If a pass's lookups with First
        /// find no match, they throw inside that pass's try block, and the pass fails. allowInsert
        /// decides whether new-line rows may create detail lines.
        /// </summary>
        public List<SyncResult> ThreadImportReceiving(List<ReceiptDetailHistoryEditDTO> list, ReceivingParameter receivingParm, List<receipt> allReceiptList, List<receipt_detail> allDetails, List<receipt_detail_lot> allDetailLots, bool allowInsert, List<int> allowReceivingStatus, SysCodeSetting sysCodeSetting, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh)
        {
            List<SyncResult> resList = new List<SyncResult>();
            // The logical login user is set from loginUser and userssid before any service or
            // child container is resolved below.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            //==20180316,分组后操作
            var logicService = UnityTool.GetUnityContainer().Resolve<OperationCheckRuleService>();
            // Grouping by RECEIPT_ID makes each receipt its own unit. The failures handled below
            // either skip that group or fail that group's passes, and the loop then moves on to
            // the next receipt.
            var allReceiptHistoryGroupList = list.GroupBy(t => t.RECEIPT_ID);
            foreach (var g in allReceiptHistoryGroupList)
            {
                var reciptId = g.Key;
                //==20180316,检查导入类型整体规则
                try
                {
                    string ruleId = reciptId;
                    // If the RECEIPT_IMPORT rule check throws, the whole receipt is skipped. Only
                    // one failure result is written, and it carries the first row of the group;
                    // the other rows of that receipt get no result of their own. The ruleId
                    // returned through out is not used.
                    logicService.OperationRuleCheck("ReceiptList", "RECEIPT_IMPORT", ruleId, "Receipt", out ruleId, null);
                }
                catch (Exception ex)
                {
                    resList.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA = g.First(),
                        ERROR_MSG = WebUI.C.R(ex.Message)
                    });
                    continue;
                }
                List<ReceiptDetailHistoryEditDTO> receiptDetailHistorys = new List<ReceiptDetailHistoryEditDTO>();

                // newReceiptDetailHistorys is assigned in both branches below, so the Count checks
                // further down never see null.
                List<ReceiptDetailHistoryEditDTO> newReceiptDetailHistorys = null;
                Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>> splitDetailHistorys = new Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>>();
                // With allowInsert, rows that point at an existing line go to the allocation list,
                // and so do new-line rows with no quantity. New-line rows with a nonzero
                // RECEIVED_QTY go to the insert list. A null quantity counts as 0.
                if (allowInsert)
                {
                    receiptDetailHistorys = g.Where(t => !t.NEW_LINE_FLAG || (t.RECEIVED_QTY ?? 0) == 0).ToList();//200行超限制改造
                    newReceiptDetailHistorys = g.Where(t => t.NEW_LINE_FLAG && (t.RECEIVED_QTY ?? 0) != 0).ToList();//200行超限制改造
                }
                else
                {
                    // Without allowInsert, only records of receiving type ATTR are processed, and
                    // no new lines are created. The split map is created anew in this branch.
                    receiptDetailHistorys = g.Where(t => t.RECEIVING_TYPE == "ATTR").ToList();//200行超限制改造
                    newReceiptDetailHistorys = new List<ReceiptDetailHistoryEditDTO>();
                    splitDetailHistorys = new Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>>();//20180410修改，全量导入后切分后数据无法落表问题
                }



                // The receipt's detail lines are found in memory in allDetails. If none remain,
                // every row of the group fails with InboundInfoService_000036 and nothing is
                // written for the receipt.
                List<receipt_detail> details = allDetails.Where(t => t.RECEIPT_ID == reciptId).ToList();
                if (details == null || details.Count == 0)
                {
                    foreach (var history in g)
                    {
                        resList.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA = history,
                            ERROR_MSG = WebUI.C.R("InboundInfoService_000036")//此入库单已经不存在！
                        });
                    }
                    continue;
                }
                // updateLines stays null when no pass needs it. Otherwise it becomes the list of
                // line ids whose rows are posted against existing detail lines in the update pass.
                List<decimal> updateLines = null;//有更新数据，需要重新计算入库类型的行行号
                //==20180308,完全导入
                if (receiptDetailHistorys.Count > 0)
                {
                    // Only rows that name an existing line take part in the duplicate check. After
                    // this block, allLinesDistinct holds only the line ids that occur on more than
                    // one row: inputs 3, 3, 5 leave [3], and when no id repeats the list is
                    // cleared. From then on the list works as a set of reserved lines that a SKU
                    // group may not also claim. A repeated 0 does no harm, because the check below
                    // compares only positive line ids.
                    List<decimal> allLines = receiptDetailHistorys.Where(t => t.NEW_LINE_FLAG == false).Select(t => t.RECEIPT_LINE_ID).ToList();
                    List<decimal> allLinesDistinct = allLines.Distinct().ToList();//去掉重复行的情况：同一料号录入多行且没有行号时会产生重复行号
                    if (allLinesDistinct.Count != allLines.Count())
                    {
                        // Counts how many rows carry each line id, so that ids seen once can be
                        // removed.
                        Dictionary<decimal, int> lineDic = allLinesDistinct.ToDictionary(t => t, t => 0);
                        foreach (var item in allLines)
                        {
                            if (lineDic.ContainsKey(item))
                            {
                                lineDic[item]++;
                            }
                        }
                        allLinesDistinct.RemoveAll(t => lineDic[t] <= 1);//删除只存在一次的行号
                    }
                    else
                    {
                        allLinesDistinct.Clear();
                    }
                    // Allocation runs once per SKU and skips new-line rows and rows flagged
                    // IsPrintingLpn. The skipped rows stay in receiptDetailHistorys with the line
                    // id they came with.
                    foreach (var historyGroup in receiptDetailHistorys.Where(t => t.NEW_LINE_FLAG == false && t.IsPrintingLpn == false).GroupBy(t => t.SKU_ID))
                    {
                        // splitDetailHis maps an input row to the pieces it was cut into: the row
                        // itself first, then one clone for each later line. Its entries reach
                        // splitDetailHistorys only if the group passes the duplicate-line check
                        // below.
                        Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>> splitDetailHis = new Dictionary<ReceiptDetailHistoryEditDTO, List<ReceiptDetailHistoryEditDTO>>();
                        List<receipt_detail> counter = details.Where(t => t.SKU_ID == historyGroup.Key).ToList();
                        List<ReceiptDetailHistoryEditDTO> allReceiveHistoryList = historyGroup.ToList();
                        // The index walks the group's rows in input order and is shared by all
                        // detail lines of the SKU. Rows therefore fill the lines one after another
                        // rather than starting over for each line.
                        int currentReceiveHisIndex = 0;
                        // When no detail line of this receipt has the SKU, every row of the group
                        // fails with BaseInfoService_000085 followed by the SKU id.
                        if (counter.Count == 0)
                        {
                            //插入收货记录表提示错误
                            foreach (var r in allReceiveHistoryList)
                            {
                                resList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA = r,
                                    ERROR_MSG = WebUI.C.R("BaseInfoService_000085") + r.SKU_ID//未找到同料号的入库单据
                                });
                            }
                            continue;
                        }
                        foreach (receipt_detail d in counter)
                        {
                            // Lines already in Received status take nothing. For any other line
                            // the open quantity is EXPECTED_QTY minus RECEIVED_QTY, with null
                            // counted as 0; for example, expected 10 and received 4 leave 6 to
                            // fill.
                            if (d.RECEIPT_STATUS_SC != ReceiptStatus.Received)
                            {
                                decimal counterReceivedQty = (d.EXPECTED_QTY ?? 0) - (d.RECEIVED_QTY ?? 0);
                                // Rows are used until the line is full or the rows run out. Each
                                // pass of the loop either uses up a whole row (or that row's last
                                // piece) and moves the index on, or cuts the row and sets the open
                                // quantity to 0, which ends the loop for this line.
                                while (counterReceivedQty > 0 && currentReceiveHisIndex < allReceiveHistoryList.Count)
                                {
                                    ReceiptDetailHistoryEditDTO currentReceiveHis = allReceiveHistoryList[currentReceiveHisIndex];
                                    ReceiptDetailHistoryEditDTO change = currentReceiveHis;
                                    // For a line still in New status, the row takes the line's
                                    // receipt date if one is set, meaning it is not null and not
                                    // DateTime.MinValue. The date is written to the original row,
                                    // not to a split piece.
                                    if (d.RECEIPT_STATUS_SC == ReceiptStatus.New)
                                    {
                                        //==20180119,处理收货状态为NEW的情况，收货日期与收货状态为NEW情况下保持一致
                                        if (d.RECEIPT_DATE != null && d.RECEIPT_DATE != DateTime.MinValue)
                                        {
                                            change.RECEIPT_DATE = d.RECEIPT_DATE;
                                        }
                                    }
                                    // If the row was already cut for an earlier line, work goes on
                                    // with its newest piece, which holds the quantity not yet
                                    // assigned to a line.
                                    if (splitDetailHis.ContainsKey(currentReceiveHis))
                                    {
                                        change = splitDetailHis[currentReceiveHis].Last();
                                    }
                                    // Worked example: line A has 6 open and the row has 8. Since 6
                                    // is less than 8, the row keeps 6, a clone gets 2, and the row
                                    // takes line A. For line B with 5 open, the loop picks the
                                    // clone; 5 >= 2, so the clone takes line B, B has 3 left open,
                                    // and the index moves to the next row.
                                    if (counterReceivedQty >= (change.RECEIVED_QTY ?? 0))
                                    {
                                        counterReceivedQty -= change.RECEIVED_QTY ?? 0;
                                        currentReceiveHisIndex++;
                                    }
                                    else
                                    {
                                        // The clone is copied by AutoMapper from the current piece
                                        // before that piece's line id is set below. The clone
                                        // therefore starts with the piece's old line id, and a
                                        // clone that no line ever takes keeps that value. The
                                        // overflow step below checks for this.
                                        decimal diffQty = (change.RECEIVED_QTY ?? 0) - counterReceivedQty;
                                        ReceiptDetailHistoryEditDTO changed = WmsAutoMapper.Mapper.Map<ReceiptDetailHistoryEditDTO, ReceiptDetailHistoryEditDTO>(change);
                                        change.RECEIVED_QTY = counterReceivedQty;
                                        changed.RECEIVED_QTY = diffQty;
                                        // The first cut registers the original row together with
                                        // its clone. Later cuts only append the new clone, so the
                                        // list stays in cut order and Last() is the newest
                                        // remainder.
                                        if (change == currentReceiveHis)
                                        {
                                            splitDetailHis.Add(change, new List<ReceiptDetailHistoryEditDTO> { currentReceiveHis, changed });
                                        }
                                        else
                                        {
                                            splitDetailHis[currentReceiveHis].Add(changed);
                                        }
                                        // An open quantity of 0 ends the while loop once the piece
                                        // below has taken this line's LINE_ID.
                                        counterReceivedQty = 0;
                                    }
                                    //200行超限制改造，行号使用收货记录表中的行号
                                    change.RECEIPT_LINE_ID = d.LINE_ID;
                                }
                            }
                        }
                        //==检查行号是否重复
                        allLines = allReceiveHistoryList.Select(t => t.RECEIPT_LINE_ID).Union(splitDetailHis.SelectMany(t => t.Value).Select(t => t.RECEIPT_LINE_ID)).Distinct().Where(t => t > 0).ToList();
                        // allLines is recomputed for this SKU group as the distinct positive line
                        // ids on its rows and split pieces. If any of them is already reserved,
                        // whether because it repeated in the input or because an earlier SKU group
                        // claimed it, the whole group fails with InboundInfoService_000038. Its
                        // rows and splits are then dropped from the later passes.
                        if (allLinesDistinct.Any(t => allLines.Contains(t)))
                        {
                            foreach (var history in allReceiveHistoryList)
                            {
                                splitDetailHis.Remove(history);
                                receiptDetailHistorys.Remove(history);
                                resList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA = history,
                                    ERROR_MSG = WebUI.C.R("InboundInfoService_000038")//导入时取不到原始单据的行号！
                                });
                            }
                            continue;
                        }
                        // The group's lines are reserved so that later SKU groups cannot claim
                        // them. Through updateLines they also become the lines of the update pass.
                        allLinesDistinct.AddRange(allLines);
                        // Rows are left over when the group's quantity is more than the open
                        // quantity of all its lines that are not Received. These rows are not
                        // rejected. Those without a line id are put on the last row's line, or, if
                        // that row has none either, on the SKU's last detail line, which is then
                        // added to the reserved and update lines.
                        if (currentReceiveHisIndex < allReceiveHistoryList.Count)
                        {
                            //执行到这里说明本次入库超出原始单据范围
                            //200行超限制改造
                            decimal lastLine = allReceiveHistoryList.Last().RECEIPT_LINE_ID;
                            if (lastLine <= 0)
                            {
                                lastLine = counter.Last().LINE_ID;
                                allLinesDistinct.Add(lastLine);
                            }
                            for (int i = currentReceiveHisIndex; i < allReceiveHistoryList.Count; i++)
                            {
                                if (allReceiveHistoryList[i].RECEIPT_LINE_ID <= 0)
                                {
                                    allReceiveHistoryList[i].RECEIPT_LINE_ID = lastLine;
                                }
                            }
                            // The row at the index may have been cut by the last line that took
                            // quantity. If its newest piece never took a line id (for example,
                            // pieces 6 and 2 with the 2 unassigned), that piece is dropped and its
                            // quantity is added to the piece before it, which leaves one piece of
                            // 8.
                            ReceiptDetailHistoryEditDTO currentLastHistory = allReceiveHistoryList[currentReceiveHisIndex];
                            if (splitDetailHis.ContainsKey(currentLastHistory))
                            {
                                var his = splitDetailHis[currentLastHistory];
                                ReceiptDetailHistoryEditDTO last = his.Last();
                                if (last.RECEIPT_LINE_ID <= 0)
                                {
                                    decimal diffQty = last.RECEIVED_QTY ?? 0;
                                    his.Remove(last);
                                    last = his.Last();
                                    last.RECEIVED_QTY = last.RECEIVED_QTY + diffQty;
                                }
                            }
                        }
                        // Only groups that pass the duplicate check get here, so only their cut
                        // rows reach the split pass.
                        foreach (var item in splitDetailHis)
                        {
                            splitDetailHistorys.Add(item.Key, item.Value);
                        }
                    }
                    // updateLines takes the reserved list itself. It therefore holds the input's
                    // repeated line ids as well as every line claimed by a group that passed.
                    updateLines = allLinesDistinct;
                }

                // Each new-line row is tied to the first detail line of the same SKU whose LINE_ID
                // is above 0. Matched rows get that line id and are appended to
                // receiptDetailHistorys, and their lines join updateLines, so the update pass sees
                // them as well. Rows whose SKU has no such line are not added there, but every
                // new-line row still goes to the insert pass below.
                if (newReceiptDetailHistorys.Count > 0)
                {
                    //==20180308,增量导入增加原始行号，取不到行号标记此导入无效
                    if (updateLines == null)
                    {
                        // Created here when the allocation step did not run, so the lines of the
                        // new-line rows have a list to join.
                        updateLines = new List<decimal>();

                    }
                    List<receipt_detail> allDetail = details.Where(t => t.LINE_ID > 0).ToList();
                    if (allDetail.Count > 0)
                    {
                        List<ReceiptDetailHistoryEditDTO> tempList = new List<ReceiptDetailHistoryEditDTO>();
                        List<decimal> tempUpdateLines = new List<decimal>();
                        foreach (var history in newReceiptDetailHistorys)
                        {
                            receipt_detail rd = allDetail.FirstOrDefault(t => t.SKU_ID == history.SKU_ID);
                            if (rd != null)
                            {
                                history.RECEIPT_LINE_ID = rd.LINE_ID;
                                tempList.Add(history);
                                // tempUpdateLines keeps each line id once even when several
                                // new-line rows share a SKU.
                                if (tempUpdateLines.Contains(rd.LINE_ID) == false)
                                {
                                    tempUpdateLines.Add(rd.LINE_ID);
                                }
                            }
                        }
                        if (tempList.Count > 0)
                        {
                            updateLines.AddRange(tempUpdateLines);
                            tempList.ForEach(t => t.NEW_LINE_FLAG = true);
                            receiptDetailHistorys.AddRange((tempList));
                        }
                    }
                }
                // Insert pass: each new-line row becomes a new receipt detail saved through
                // SaveReceiptDetail and is then received through ReceivingProcessor. All of this
                // happens in one transaction per receipt.
                if (newReceiptDetailHistorys.Count > 0)
                {
                    // Each pass takes its own child container from wh, so it does not share a work
                    // context, unit of work or ReceivingProcessor with the other passes.
                    using (var db = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        //可以尚未导入的数据：全批次或则不是按照全批次发起的收货
                        IWmsWorkContext manageWorkContext = db.WorkContext as IWmsWorkContext;
                        ReceivingProcessor newImport = new ReceivingProcessor(manageWorkContext);
                        newImport.SetPara(false, receivingParm, WebUI.C.R("BaseInfoService_000023"), null); //（进入系统导入）
                        List<receipt> receiptAllList = allReceiptList;
                        var dbReceipt = manageWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        //==20180317,使用事务
                        var tran = dbReceipt.DataContext.Database.BeginTransaction();
                        try
                        {
                            // Each row is mapped to a ReceiptDetailEditDTO and grouped by it. The
                            // group key is the detail that gets saved, and the group's rows are
                            // the histories received onto it.
                            foreach (var group in newReceiptDetailHistorys.Select(t => new
                            {
                                Detail = t.MapTo<ReceiptDetailEditDTO>(),
                                History = t
                            }).GroupBy(t => t.Detail))
                            {
                                ReceiptDetailEditDTO d = group.Key;
                                // The new line is saved with EXPECTED_QTY equal to the imported
                                // quantity and RECEIVED_QTY set to 0; for example, a row of 12
                                // makes a line that expects 12 with 0 received. The quantity
                                // itself reaches the line through the history rows passed to
                                // Exceute. A missing SKU_PROPERTY defaults to OK.
                                d.EXPECTED_QTY = d.RECEIVED_QTY ?? 0;
                                if (string.IsNullOrEmpty(d.SKU_PROPERTY))
                                {
                                    d.SKU_PROPERTY = "OK";//如果未指定商品属性，默认为正常品
                                }
                                d.RECEIVED_QTY = 0;
                                // SaveReceiptDetail reports a failure by returning a list whose
                                // first element is itself a list. The second element of that inner
                                // list is the message, which is thrown as a BusinessException so
                                // that the whole insert pass rolls back.
                                var returnList = SaveReceiptDetail("", new List<object>() { d }, null, manageWorkContext, dbReceipt, null, false, false, false, true, true, true, null);
                                if (returnList != null && returnList.Count > 0 && returnList[0] is List<object>)
                                {
                                    throw new BusinessException(Convert.ToString((returnList[0] as List<object>)[1]));
                                }
                                // This unit-of-work commit runs while the transaction is still
                                // open. Its writes become permanent only with tran.Commit below
                                // and are undone if a later group throws.
                                dbReceipt.Commit(true);
                                //2018.7.5.10：00,修复时间戳问题错误
                                var procDetail = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail>(d);
                                var procReceiptDetailLot = WmsAutoMapper.Mapper.Map<ReceiptDetailEditDTO, receipt_detail_lot>(d);
                                // receipt_detail and receipt_detail_lot are both mapped from the
                                // saved DTO. The receipt header comes from allReceiptList, and
                                // First throws if the receipt is not there, which fails the pass.
                                newImport.SetProcessData(procDetail, procReceiptDetailLot, new CacheReceiptInfo(manageWorkContext) { ReceiptID = procDetail.RECEIPT_ID, Receipt = receiptAllList.First(t => t.RECEIPT_ID == procDetail.RECEIPT_ID) }, false, false, false, false, true, true, false);
                                newImport.Exceute(group.Select(t => t.History).ToList());
                            }
                            // ReceivingProcessor gathers SQL text in Sql across all groups. That
                            // text runs once here through ExecuteSqlRaw, inside the same
                            // transaction, after every group has been processed.
                            if (newImport.Sql != null && newImport.Sql.Length > 0)
                            {
                                dbReceipt.DataContext.Database.ExecuteSqlRaw(newImport.Sql.ToString());
                            }
                            dbReceipt.Commit(true);
                            tran.Commit();
                            resList.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                DATA_ID = reciptId
                            });
                        }
                        catch (Exception ex)
                        {
                            // On any failure the unit of work is reset and the transaction is
                            // rolled back. Every new-line row of the receipt then gets the
                            // exception message, including rows of groups that had already been
                            // processed.
                            UnitOfWorkExtension.Reset(dbReceipt);
                            tran.Rollback();
                            foreach (var history in newReceiptDetailHistorys)
                            {
                                resList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA = history,
                                    ERROR_MSG = ex.Message
                                });
                            }
                        }
                        finally
                        {
                            tran.Dispose();
                            //==20180317,使用事务end
                        }
                    }
                }
                //==20180301,处理修改数量的批次，发起收货操作
                if (updateLines != null && updateLines.Count > 0)
                {
                    // Update pass: rows are posted line by line against existing receipt details.
                    // It uses a transaction separate from the insert pass, so a pass that already
                    // succeeded stays committed if this one fails.
                    using (var db = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        //可以尚未导入的数据：全批次或则不是按照全批次发起的收货
                        IWmsWorkContext manageWorkContext = db.WorkContext as IWmsWorkContext;
                        ReceivingProcessor newImport = new ReceivingProcessor(manageWorkContext);
                        newImport.SetPara(false, receivingParm, WebUI.C.R("BaseInfoService_000023"), null);
                        List<receipt> receiptAllList = allReceiptList;
                        var dbReceipt = manageWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        //==20180317,使用事务
                        var tran = dbReceipt.DataContext.Database.BeginTransaction();
                        try
                        {
                            var currentDetails = details.Where(t => t.RECEIPT_ID == reciptId);
                            foreach (decimal line in updateLines)
                            {
                                receipt_detail detail = currentDetails.FirstOrDefault(t => t.LINE_ID == line);
                                // Rows for the line come from receiptDetailHistorys, which by now
                                // also holds the matched new-line rows. Rows that are keys of
                                // splitDetailHistorys are removed, because the split pass posts
                                // their pieces instead.
                                List<ReceiptDetailHistoryEditDTO> details2 = receiptDetailHistorys.Where(t => t.RECEIPT_ID == reciptId && t.RECEIPT_LINE_ID == line).ToList();
                                //==20180412,还需要删减可能已经记录到分割对照中的行数据
                                if (splitDetailHistorys != null && splitDetailHistorys.Count > 0)
                                {
                                    details2.RemoveAll(t => splitDetailHistorys.Keys.Contains(t));
                                }
                                if (details2.Count == 0)
                                {
                                    continue;
                                }
                                List<ReceiptDetailHistoryEditDTO> varList = new List<ReceiptDetailHistoryEditDTO>();
                                foreach (ReceiptDetailHistoryEditDTO rd in details2)
                                {

                                    // The line's first lot is used for every row and may be null
                                    // here. The SetProcessData call below uses First instead,
                                    // which throws if the line has no lot and fails the whole
                                    // pass.
                                    receipt_detail_lot lot = allDetailLots.FirstOrDefault(t => t.RECEIPT_ID == reciptId && t.LINE_ID == line);//line本身就是基于批次ID获得的，不存在对应关系多个批次对应一行数量的情况
                                    try
                                    {
                                        // A row that BuildImportReceiptDetailHistory rejects gets
                                        // its own failure result and is left out. The other rows
                                        // of the line still go on.
                                        ReceiptDetailHistoryEditDTO ddd = BuildImportReceiptDetailHistory(rd, lot, detail, sysCodeSetting, allowReceivingStatus, manageWorkContext);//20180317 导入时无批次
                                        varList.Add(ddd);
                                    }
                                    catch (Exception ex)
                                    {
                                        resList.Add(new SyncResult
                                        {
                                            IS_OK = "N",
                                            DATA = rd,
                                            ERROR_MSG = ex.Message
                                        });
                                    }
                                }
                                // A line whose rows were all rejected is skipped and
                                // SetProcessData is not called for it.
                                if (varList.Count == 0)
                                {
                                    continue;
                                }
                                // SetProcessData is called again for every line, so each Exceute
                                // call works on that line's detail, lot and receipt header.
                                newImport.SetProcessData(detail, allDetailLots.First(t => t.RECEIPT_ID == reciptId && t.LINE_ID == line), new CacheReceiptInfo(manageWorkContext) { ReceiptID = detail.RECEIPT_ID, Receipt = receiptAllList.First(t => t.RECEIPT_ID == detail.RECEIPT_ID) }, false, false, false, false, false, true, false);
                                newImport.Exceute(varList);
                            }
                            dbReceipt.Commit(true);
                            tran.Commit();
                            // The success result is added even when some rows were rejected
                            // individually above, so one receipt can report both success and
                            // failures.
                            resList.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                DATA_ID = reciptId
                            });
                        }
                        catch (Exception ex)
                        {
                            UnitOfWorkExtension.Reset(dbReceipt);
                            tran.Rollback();
                            // On failure, every row in receiptDetailHistorys gets a failure
                            // result. This includes rows that were never on an update line and
                            // rows whose pieces belong to the split pass.
                            foreach (var history in receiptDetailHistorys)
                            {
                                resList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA = history,
                                    ERROR_MSG = ex.Message
                                });
                            }
                        }
                        finally
                        {
                            tran.Dispose();
                            //==20180317,使用事务end
                        }
                    }
                }
                //==20180412 修复全量导入后按照收货记录的规则分散在不同行时，切分后数据数据无法落表问题
                if (splitDetailHistorys != null && splitDetailHistorys.Count > 0)
                {
                    // Split pass: each row that was cut across several lines is posted piece by
                    // piece in its own transaction, after the update pass has skipped it.
                    using (var db = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        //可以尚未导入的数据：全批次或则不是按照全批次发起的收货
                        IWmsWorkContext manageWorkContext = db.WorkContext as IWmsWorkContext;
                        ReceivingProcessor newImport = new ReceivingProcessor(manageWorkContext);
                        newImport.SetPara(false, receivingParm, WebUI.C.R("BaseInfoService_000023"), null);
                        var dbReceipt = manageWorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                        List<receipt> receiptAllList = allReceiptList;
                        var tran = dbReceipt.DataContext.Database.BeginTransaction();
                        try
                        {
                            foreach (var splitkv in splitDetailHistorys)
                            {
                                List<ReceiptDetailHistoryEditDTO> hisList = new List<ReceiptDetailHistoryEditDTO>();
                                // flagPass drops a whole split row as soon as one of its pieces
                                // cannot be built. One failure result is written for the original
                                // row, and none of its pieces are posted.
                                bool flagPass = true;
                                foreach (var s in splitkv.Value)
                                {
                                    try
                                    {
                                        var detail = details.FirstOrDefault(t => t.RECEIPT_ID == reciptId && t.LINE_ID == s.RECEIPT_LINE_ID);
                                        receipt_detail_lot lot = allDetailLots.FirstOrDefault(t => t.RECEIPT_ID == reciptId && t.LINE_ID == s.RECEIPT_LINE_ID);
                                        ReceiptDetailHistoryEditDTO ddd = BuildImportReceiptDetailHistory(s, lot, detail, sysCodeSetting, allowReceivingStatus, manageWorkContext);//20180317 导入时无批次信息
                                        hisList.Add(ddd);
                                    }
                                    catch (Exception ex)
                                    {
                                        flagPass = false;
                                        resList.Add(new SyncResult
                                        {
                                            IS_OK = "N",
                                            DATA = splitkv.Key,
                                            ERROR_MSG = ex.Message
                                        });
                                        break;
                                    }
                                }
                                if (!flagPass)
                                {
                                    continue;
                                }
                                //==用于避免切分后出现多行相同的SKU情况
                                foreach (var hisGroup in hisList.GroupBy(t => t.RECEIPT_LINE_ID))
                                {
                                    // Pieces that share a line id are passed together in one
                                    // Exceute call for that line. The detail and lot are looked up
                                    // for that line, and a missing lot makes First throw, which
                                    // fails the pass.
                                    ReceiptDetailHistoryEditDTO rdhFirst = hisGroup.First();
                                    List<ReceiptDetailHistoryEditDTO> hisListNew = hisGroup.ToList();
                                    var detail = details.FirstOrDefault(t => t.RECEIPT_ID == reciptId && t.LINE_ID == rdhFirst.RECEIPT_LINE_ID);
                                    newImport.SetProcessData(detail, allDetailLots.First(t => t.RECEIPT_ID == reciptId && t.LINE_ID == rdhFirst.RECEIPT_LINE_ID), new CacheReceiptInfo(manageWorkContext) { ReceiptID = detail.RECEIPT_ID, Receipt = receiptAllList.First(t => t.RECEIPT_ID == detail.RECEIPT_ID) }, false, false, false, false, true, true, false);
                                    newImport.Exceute(hisListNew);
                                }
                            }
                            // The SQL gathered by ReceivingProcessor across all split rows runs
                            // once here, inside the transaction, before the unit of work and the
                            // transaction are committed.
                            if (newImport.Sql != null && newImport.Sql.Length > 0)
                            {
                                dbReceipt.DataContext.Database.ExecuteSqlRaw(newImport.Sql.ToString());
                            }
                            dbReceipt.Commit(true);
                            tran.Commit();
                            resList.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                DATA_ID = reciptId
                            });
                        }
                        catch (Exception ex)
                        {
                            // On failure the whole split pass rolls back and each split row gets
                            // one failure result with the exception message. Results already
                            // written for rows dropped through flagPass stay in the list.
                            UnitOfWorkExtension.Reset(dbReceipt);
                            tran.Rollback();
                            foreach (var history in splitDetailHistorys)
                            {
                                resList.Add(new SyncResult
                                {
                                    IS_OK = "N",
                                    DATA = history.Key,
                                    ERROR_MSG = ex.Message
                                });
                            }
                            continue;
                        }
                        finally
                        {
                            tran.Dispose();
                            //==20180317,使用事务end
                        }
                    }
                }
            }
            // The list holds results from every receipt and pass in the order they were processed.
            // It is never null, and it can hold several entries for the same row or receipt.
            return resList;
        }
    }
}
