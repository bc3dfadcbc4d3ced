/*
 * Cancels palletizing for one or more inbound receipts and reports one SyncResult per receipt. The
 * comma-separated receipt ids and line ids are paired into a map, and each receipt is then handled
 * in turn with shared repositories and one unit of work. For an allowed header status, the code
 * takes back palletized quantity from the receipt lines, deletes the unreceived LPN links, and
 * deletes LPNs left with no inventory. It then logs the operation, commits, and refreshes the
 * receipt status. A missing receipt or an empty line match ends the whole call early, returning
 * only the results gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// The line-id string either selects which LPN links to cancel, or, when empty, means the
        /// whole receipt and turns on the SYS-10039 setting check below.
        /// </summary>
        public List<SyncResult> CancelPalletized1(string ids,string lineids= "", WHConfigQueryDTO wh = null)
        {
            List<SyncResult> synclist = new List<SyncResult>();

            var errormsg = string.Empty;
            var unitycontext = UnityTool.GetUnityContainer(ref wh);
            var receiptReopsitory = unitycontext.Resolve<CrudRepository<receipt>>();
            var receiptLpnRepository = unitycontext.Resolve<CrudRepository<receipt_detail_lpn>>();
            var receiptProcessReopsitory = unitycontext.Resolve<CrudRepository<receipt_process>>();
            var recProcessListReopsitory = unitycontext.Resolve<CrudRepository<receipt_process_list>>();
            var lpnReopsitory = unitycontext.Resolve<CrudRepository<lpn>>();
            var uw = unitycontext.Resolve<UnitOfWork<scmwmsContext>>();
            var inboundCommonMethod = unitycontext.Resolve<InboundCommonMethod>();
            var frmIO = unitycontext.Resolve<InboundFunction>();
            if (lineids == null)
            {
                lineids = "";
            }
                // With more than one receipt id, the ids are paired by position with the line ids.
                // The line list must be at least as long as the receipt list, or indexing throws.
                // For example, ids "R1,R1,R2" with lines "a,b,c" gives R1→[a,b] and R2→[c].
                var recids = ids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s).ToList();
                var lineidlist = lineids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s).ToList(); 
                Dictionary<string, List<string>> stringMap = new Dictionary<string, List<string>>();
                if (recids.Count > 1)
                {
                    for (var i = 0; i < recids.Count; i++)
                    {
                        if (!stringMap.ContainsKey(recids[i]))
                        {
                            stringMap.Add(recids[i], new List<string> { lineidlist[i] });
                        }
                        else
                        {
                            stringMap[recids[i]].Add(lineidlist[i]);
                        }
                    }
                }
                else
                {
                    // With a single receipt id, every line id belongs to it, so no positional
                    // pairing is needed.
                    stringMap.Add(recids.FirstOrDefault(), lineidlist);
                }
                foreach (KeyValuePair<string, List<string>> strMap in stringMap)
                {

                    var recid = strMap.Key;
                    // Reset per receipt so the outcome appended at the end reflects only this
                    // receipt.
                    errormsg = string.Empty;
                    var faidecount = 0;
                    var receiptmodel = new receipt();
                    receiptmodel = receiptReopsitory.GetByID(recid);
                    if (receiptmodel == null)
                    {
                        errormsg += C.R("VAS_000007");
                        synclist.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000007")
                        });
                        // Returns at once, so receipts later in the map are not processed and get
                        // no result entry.
                        return synclist;
                    }
                    try
                    {
                        frmIO.CheckReceiptStatus(unitycontext, receiptmodel.RECEIPT_ID, ReceiptStep.Palletized, true);


                        var rpmodel = new receipt_process();
                        rpmodel = receiptProcessReopsitory.GetByID(receiptmodel.RECEIPT_ID);

                        var recprolistmodel = new receipt_process_list();
                        recprolistmodel = recProcessListReopsitory.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID && d.EXECUTE_RPSTEP_SC == ReceiptStatus.Palletized, true, false).FirstOrDefault();

                        // Only these three header statuses can be cancelled. Any other status
                        // falls to the else branch and is reported as a failure without changes.
                        if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartPalletized) || receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Palletized) || receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartReceived))
                        {
                            var detailmodel = receiptmodel.receipt_detail.Where(c => c.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartPalletized)|| c.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Palletized) || c.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartReceived)).ToList();
                            // Only LPN links not yet marked received are candidates for
                            // cancellation.
                            var detailLpnmodel = receiptLpnRepository.GetByQuery(d => d.RECEIPT_ID == receiptmodel.RECEIPT_ID && d.IS_RECEIVED != "Y", true, false);
                            var updatetrack = false;
                            if (string.IsNullOrEmpty(lineids))
                            {
                                // Cancelling a whole receipt reads setting SYS-10039. When it is
                                // "Y", Palletized lines are only downgraded to PartPalletized, and
                                // the quantity and LPN cleanup below is skipped.
                                var pConfiginToPallet = CacheMethod.GetSysSetting("SYS-10039", unitycontext);
                                updatetrack = "Y".Equals(pConfiginToPallet.VALUE);
                                if (updatetrack)
                                {
                                    foreach (var detail in detailmodel)
                                    {
                                        if (detail.RECEIPT_STATUS_SC == ReceiptStatus.Palletized) {
                                            detail.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var lineidmodel = strMap.Value;
                            // Narrows the links to the requested line ids. If none match, the call
                            // returns immediately, like the missing-receipt case.
                            detailLpnmodel = detailLpnmodel.Where(d => lineidmodel.Contains(d.LINE_ID)).ToList();
                            if (detailLpnmodel.Count == 0)
                            {
                                errormsg += C.R("InboundInfoService_000166");

                                synclist.Add(new SyncResult()
                                {
                                    IS_OK = "N",
                                    ERROR_MSG = C.R("InboundInfoService_000166")
                                });
                                    return synclist;
                            }
                            var receiptLineIds = detailLpnmodel.Select(n => n.RECEIPT_LINE_ID).Distinct().ToList();
                            // Restricts the detail lines to those the remaining links point at, so
                            // quantities change only on affected lines.
                            detailmodel = detailmodel.Where(n=> receiptLineIds.Contains(n.LINE_ID)).ToList();
                         }
                        if (!updatetrack)
                        {
                            if (receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.PartPalletized) || receiptmodel.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Palletized))
                            {
                                // A header that was palletized sends the palletize process step
                                // back to New. A PartReceived header puts it at Processing.
                                recprolistmodel.PROCESS_STATUS = ProcessStatus.New;
                            }
                            else
                            {
                                recprolistmodel.PROCESS_STATUS = ProcessStatus.Processing;
                            }
                            foreach (var detailmodel1 in detailmodel)
                            {
                                // Adds up the palletized quantity of this line's links. Lines with
                                // no links are left untouched by the Any check that follows.
                                var sumdetaillpnqty = detailLpnmodel.FindAll(d => (d.RECEIPT_ID == detailmodel1.RECEIPT_ID && d.RECEIPT_LINE_ID == detailmodel1.LINE_ID)).Sum(d => d.PALLETIZED_QTY);

                                if (detailLpnmodel.Any(q => q.RECEIPT_ID == detailmodel1.RECEIPT_ID && q.RECEIPT_LINE_ID == detailmodel1.LINE_ID))
                                {
                                    // Example: palletized 10, links 3 and 2, expected 12 gives 5.
                                    // Since 5 < 12 and the line is not PartReceived, it becomes
                                    // PartPalletized. A positive remainder at or above expected
                                    // keeps its status.
                                    detailmodel1.PALLETIZED_QTY = detailmodel1.PALLETIZED_QTY - sumdetaillpnqty;
                                    if (detailmodel1.PALLETIZED_QTY > 0)
                                    {
                                        if (detailmodel1.PALLETIZED_QTY < detailmodel1.EXPECTED_QTY && detailmodel1.RECEIPT_STATUS_SC != ReceiptStatus.PartReceived)
                                        {
                                            detailmodel1.RECEIPT_STATUS_SC = ReceiptStatus.PartPalletized;
                                        }
                                    }
                                    else
                                    {
                                        // A zero or negative remainder is clamped to 0. The line
                                        // returns to Arrival if the receipt's process record marks
                                        // arrival, otherwise to New.
                                        detailmodel1.PALLETIZED_QTY = 0;
                                        detailmodel1.RECEIPT_STATUS_SC = rpmodel.IS_RECEIPT_ARRIVAL.Equals("Y") ? ReceiptStatus.Arrival : ReceiptStatus.New;
                                    }
                                }
                            }
                            var lpnids = detailLpnmodel.Select(s => s.LPN_ID).Distinct().ToList();
                            var lpnmodel = lpnReopsitory.GetByQuery(q => lpnids.Contains(q.LPN_ID), true, false);
                            foreach (var detaillpnmodel in detailLpnmodel)
                            {
                                if (!string.IsNullOrEmpty(detaillpnmodel.LPN_ID))
                                {
                                    var lpnmodel1 = lpnmodel.FirstOrDefault(f => f.LPN_ID == detaillpnmodel.LPN_ID);
                                    if (lpnmodel1 != null)
                                    {
                                        if (lpnmodel1.INV_QTY == 0)
                                        {
                                            // Removing the LPN from the loaded list stops a second
                                            // link to the same LPN from deleting it again. LPNs
                                            // that still hold inventory are kept.
                                            lpnmodel.Remove(lpnmodel1);
                                            lpnReopsitory.Delete(lpnmodel1);
                                        }
                                    }
                                }
                                // Every selected link is deleted, including links with no LPN id.
                                receiptLpnRepository.Delete(detaillpnmodel);
                            }
                        }


                        var receiptLineIds1 = detailLpnmodel.Select(n => n.RECEIPT_LINE_ID).Distinct();
                        // Records the cancellation with the affected receipt line ids. In the
                        // SYS-10039 path no links were filtered or deleted, so all unreceived
                        // links' lines are listed.
                        inboundCommonMethod.ReceiptOperationNew(receiptmodel.RECEIPT_ID, string.Empty, "InboundInfoService_000155", string.Join(",", receiptLineIds1.ToArray()) + "{1},{2}",
                          "VAS_001310,InboundInfoService_000168", unitycontext, uw);
                            // The commit comes before the status refresh, so the refresh runs
                            // against the saved line changes.
                            uw.Commit(true);
                            // Any text returned by the status update is treated as an error and
                            // marks this receipt as failed in its result.
                            errormsg += inboundCommonMethod.UpdateReceiptStatusAsync(recid, ReceiptStep.Palletized, wh, true);
                        }
                        else
                        {
                            // The receipt id is prefixed so the message identifies which receipt
                            // had a disallowed status.
                            errormsg += receiptmodel.RECEIPT_ID + ",";
                            errormsg += C.R("InboundInfoService_000167");
                            faidecount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught per receipt, so one failure does not stop the
                        // remaining receipts. Nothing is committed for that receipt unless the
                        // commit was already reached.
                        errormsg += ex.Message;
                        faidecount++;
                    }

                    // errormsg is cleared at the start of each receipt, so it holds only this
                    // receipt's messages.
                    if (!string.IsNullOrEmpty(errormsg))
                    {
                        // The result is a failure whenever any message was collected, even if the
                        // counter is still zero.
                        synclist.Add(new SyncResult()
                        {
                            DATA_ID = receiptmodel.RECEIPT_ID,
                            IS_OK = "N",
                            ERROR_MSG = errormsg,
                            FailCount = faidecount
                        });
                    }
                    else
                    {
                        synclist.Add(new SyncResult()
                        {
                            DATA_ID = receiptmodel.RECEIPT_ID,
                            IS_OK = "Y",
                            ERROR_MSG = ""
                        });
                    }

                }
                // The list holds one entry per processed receipt, in map order.
                return synclist;
            }
    }
}
