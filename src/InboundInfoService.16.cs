/*
 * Rebuilds a receipt's pending putaway lines from the inventory still available for that receipt,
 * inside one read-committed transaction. RefreshPutaway first runs Check, then for each putaway
 * line with status 10 finds inventory rows through GetLambda and narrows them through
 * GetLambdaLot. Lot-matched quantity stays on the existing line, other available quantity becomes
 * new lines built by GenDetail, and lines with no matching inventory are deleted. Inventory
 * quantities are reduced in memory as they are allocated, so later lines see only what earlier
 * lines left. The method returns an empty string on success, or the exception message after
 * rolling back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.WMS7.Model.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库服务
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {
        /// <summary>Refreshing putaway lines is allowed only while the receipt may be put away.</summary>
        private void Check(IWmsWorkContext workcontext, string receiptId)
            => workcontext.Resolve<InboundFunction>().CheckReceiptStatus(workcontext, receiptId, SCM.WMS7.DTO.Enum.ReceiptStep.Putaway);

        /// <summary>
        /// Returns an empty string when the refresh commits, otherwise the message of the exception
        /// that stopped it.
        /// </summary>
        public string RefreshPutaway(string id)
        {
            var Model = new { id };
            string msg = string.Empty;
            var workcontext = UnityTool.GetUnityContainer();
            var method = workcontext.Resolve<InboundCommonMethod>();
            var putaway_detail_repository = workcontext.Resolve<CrudRepository<putaway_detail>>();
            var vinv_repository = workcontext.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            var unitofwork = workcontext.Resolve<UnitOfWork<scmwmsContext>>();
            // Check runs before the try block, so anything it throws reaches the caller instead of
            // being turned into the returned message.
            Check(workcontext, Model.id);
            using (IDbContextTransaction trans = unitofwork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Only rows with positive availability are loaded; the same objects are shared
                    // by every later filter and are reduced in place as quantity is handed out.
                    var vinv_list = vinv_repository.GetByQuery(x => x.RECEIPT_ID == Model.id && x.AVAILABLE_QTY > 0);
                    var query_pdetails = putaway_detail_repository.GetQueryableByQuery(x => x.RECEIPT_ID == Model.id);
                    // The highest line number is taken over every putaway line of the receipt, not
                    // only the status-10 ones, and is advanced once per generated line.
                    var MaxLine = query_pdetails.Max(x => x.LINE_ID);
                    var pdetails = query_pdetails.Where(x => x.PT_STATUS_SC == 10).ToList();
                    if (pdetails != null && pdetails.Any())
                    {
                        List<putaway_detail> newdetails = new List<putaway_detail>();
                        foreach (var item in pdetails)
                        {
                            bool isdeletetag = false;
                            // The filter runs in memory over vinv_list, so quantities already
                            // consumed by earlier lines are visible here.
                            var locfit = vinv_list.AsQueryable().Where(GetLambda(item).GetExpression()).ToList();
                            if (locfit == null || !locfit.Any())
                            {
                                // No inventory matches this line at all, so the line is removed.
                                putaway_detail_repository.Delete(x => x.RECEIPT_ID == item.RECEIPT_ID && x.LINE_ID == item.LINE_ID);
                            }
                            else
                            {
                                var locfititem = locfit.AsQueryable().Where(GetLambdaLot(item).GetExpression()).ToList();
                                // Total over all matching rows, including lot matches; e.g. rows
                                // A=5 (lot match), B=3, C=2 give 10.
                                decimal? totalacitem = locfit.Sum(x => x.AVAILABLE_QTY);
                                if (locfititem != null && locfititem.Any())
                                {
                                    decimal? availqty = locfititem.Sum(x => x.AVAILABLE_QTY);
                                    // Continuing the example: availqty=5, A drops to 0,
                                    // totalacitem becomes 5, the line keeps RECEIVED_QTY=5 and is
                                    // updated, and the remaining 5 goes to new lines below.
                                    if (totalacitem >= availqty)
                                    {
                                        //批次数量够的情况下，第一条明细 保留，其余的明细直接 0
                                        foreach (var curr in locfititem)
                                        {
                                            curr.AVAILABLE_QTY = 0;
                                        }
                                        totalacitem -= availqty;
                                        item.RECEIVED_QTY = availqty;
                                        Calculate(item);
                                        putaway_detail_repository.Update(item);
                                        // Marks the line as kept so it is not deleted after any
                                        // extra lines are generated.
                                        isdeletetag = true;
                                    }
                                    else
                                    {
                                        foreach (var curr in locfititem)
                                        {
                                            if (totalacitem == 0)
                                            {
                                                break;
                                            }
                                            else if (curr.AVAILABLE_QTY >= totalacitem)
                                            {
                                                //批次数量够用
                                                var currtemp = curr;
                                                currtemp.AVAILABLE_QTY -= totalacitem;
                                                totalacitem = 0;
                                            }
                                            else
                                            {
                                                totalacitem -= curr.AVAILABLE_QTY;
                                                //批次数不够 直接用掉
                                                curr.AVAILABLE_QTY = 0;
                                            }
                                        }

                                    }
                                }
                                // Rows consumed above are now 0 and are excluded by the next
                                // filter, so only unallocated stock produces new lines.
                                if (totalacitem > 0)
                                {
                                    //需要从该库存里面直接添加一条新的明细
                                    var locfitavail = locfit.Where(x => x.AVAILABLE_QTY > 0).ToList();
                                    if (locfitavail != null && locfitavail.Any())
                                    {
                                        foreach (var curr in locfitavail)
                                        {
                                            // Each row contributes the smaller of its own
                                            // availability and what is still needed; in the
                                            // example B gives 3 (5 left 2) and C gives 2 (left 0).
                                            decimal? total = 0;
                                            if (totalacitem == 0)
                                            {
                                                break;
                                            }
                                            else if (curr.AVAILABLE_QTY >= totalacitem)
                                            {
                                                //库存够用
                                                total = totalacitem;
                                                var currtemp = curr;
                                                currtemp.AVAILABLE_QTY -= totalacitem;
                                                totalacitem = 0;
                                            }
                                            else
                                            {
                                                total = curr.AVAILABLE_QTY;
                                                var currtemp = curr;
                                                //批次数不够 直接用掉
                                                currtemp.AVAILABLE_QTY = 0;
                                                totalacitem -= total;
                                            }
                                            // One new line per contributing row, each numbered
                                            // from the current MaxLine, which then moves on so
                                            // successive lines get distinct values.
                                            newdetails.Add(GenDetail(newdetails, curr, item, total, MaxLine));
                                            MaxLine += 1;
                                        }
                                    }
                                    // With no lot match the whole quantity moved to new lines,
                                    // e.g. A=5, B=3, C=2 each become a line and the original is
                                    // deleted; if all matching stock was already used, totalacitem
                                    // is 0 and the line is left unchanged.
                                    if (!isdeletetag)
                                    {
                                        putaway_detail_repository.Delete(x => x.RECEIPT_ID == item.RECEIPT_ID && x.LINE_ID == item.LINE_ID);
                                    }
                                }
                            }
                        }
                        if (newdetails.Any())
                        {
                            // New lines are inserted together after all existing lines have been
                            // processed, so their numbers come only from MaxLine.
                            putaway_detail_repository.BatchInsert(newdetails.ToArray());
                        }
                    }
                    // Pending repository changes are saved before the database transaction itself
                    // commits.
                    unitofwork.Commit();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown; its message becomes the return value.
                    msg = ex.Message;
                    LogEx.LogInfo(ex.Message);
                    {
                        //回滚更改内存中的对象
                        try
                        {
                            // Discards tracked in-memory changes before rolling back, and any
                            // failure in either step is only logged.
                            unitofwork.Reset();
                            trans.Rollback();
                        }
                        catch (Exception exx)
                        {
                            LogEx.LogDebug(exx.Message);
                        }
                    }
                }
            }
            return msg;
        }



    }
}
