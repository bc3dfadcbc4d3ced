/*
 * Deletes and updates shipping in-transit records for this partial service class.
 * DeleteShippingIntransit removes the in-transit records named in a comma-separated id list inside
 * an explicit database transaction, and clears the shipping detail history rows that pointed at
 * them. UpdateShippingIntransitStatus applies receiving results found by receipt id: it sets the
 * header status and receipt date, sets the received quantity and status of each line, then commits
 * and logs a shipping-order operation. Both methods report their outcomes as SyncResult entries
 * instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Returns one failure entry for each record that is not in New status, then one final
        /// entry for the whole call: success carrying the full input string, or failure with the
        /// exception message after rollback. Ids with no matching record are ignored.
        /// RemoveEmptyEntries makes "A,,B" yield just A and B.
        /// </summary>
        public List<SyncResult> DeleteShippingIntransit(string intransitids)
        {
            var unity = UnityTool.GetUnityContainer();
            List<SyncResult> result = new List<SyncResult>();
            var intransitRepository = unity.Resolve<CrudRepository<shipping_intransit>>();
            var intransitDetailRepository = unity.Resolve<CrudRepository<shipping_intransit_detail>>();
            var intransitStatusRepository = unity.Resolve<CrudRepository<shipping_intransit_status>>();
            var historyRepository = unity.Resolve<CrudRepository<shipping_detail_history>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            List<string> idList = intransitids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var intransitList = intransitRepository.GetByQuery(q => idList.Contains(q.INTRANSIT_ID)).ToList();
            // The transaction is opened on the unit of work's context before any delete runs, so
            // the Rollback in the catch undoes the work done through that context when any step
            // throws.
            var trabs = uow.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in intransitList)
                {
                    // Only New records may be deleted. Any other record gets a failure entry and
                    // is left untouched, and the loop goes on, so the closing success entry is
                    // still added for the rest.
                    if (item.INTRANSIT_STATUS != IntransitStatus.New)
                    {
                        result.Add(new SyncResult() { WH_ID = "", DATA_ID = item.INTRANSIT_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format(C.R("OutboundInfoService_000201")) });
                        continue;
                    }
                    // The status and detail rows are deleted before the header row they share
                    // INTRANSIT_ID with.
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_INTRANSIT_STATUS", "INTRANSIT_ID", item.INTRANSIT_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_INTRANSIT_DETAIL", "INTRANSIT_ID", item.INTRANSIT_ID);
                    CommonMethod.ExecuteDeleteSqlCommand(uow, "SHIPPING_INTRANSIT", "INTRANSIT_ID", item.INTRANSIT_ID); 
                    // Only history rows flagged Y for this shipping order and this in-transit id
                    // are matched. They are reset to N with an empty id, so those details are no
                    // longer tied to the deleted record.
                    var historylist = historyRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && q.IS_SHIPPING_INTRANSIT == "Y" && q.SHIPPING_INTRANSIT_ID == item.INTRANSIT_ID).ToList();
                    foreach (var history in historylist)
                    {
                        history.IS_SHIPPING_INTRANSIT = "N";
                        history.SHIPPING_INTRANSIT_ID = "";
                        AutoFillModelData(history);
                        historyRepository.Update(history);
                    }
                    outboundCommonMethod.ShippingOrderOperationNew(item.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000001", string.Empty, "OutboundInfoService_000202", unity, uow, operationType: "SHIPPING_INTRANSIT");
                }
                // The unit of work is committed before the transaction, so the tracked history
                // updates are written inside the transaction that is committed next.
                uow.Commit(true);
                trabs.Commit();
                result.Add(new SyncResult() { WH_ID = "", DATA_ID = intransitids, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("TradePartner_000012") });
            }
            catch (Exception ex)
            {
                trabs.Rollback();
                result.Add(new SyncResult() { WH_ID = "", DATA_ID = intransitids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message });
            }
            finally
            {
                trabs.Dispose();
            }
            return result;
        }



        /// <summary>
        /// The line ids and quantities are parallel comma-separated lists matched by position. The
        /// receipt id selects the first in-transit header with that RECEIPT_ID. If there is none,
        /// an empty list is returned. No explicit transaction is opened here, and everything is
        /// persisted by the single Commit(true).
        /// </summary>
        public List<SyncResult> UpdateShippingIntransitStatus(IWmsWorkContext unity, string receiptid, string status, string lineids, string receivingqtys, string receiptDate)
        {
            var result = new List<SyncResult>();
            var intransitRepository = unity.Resolve<CrudRepository<shipping_intransit>>();
            var intransitDetailRepository = unity.Resolve<CrudRepository<shipping_intransit_detail>>();
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            UserContext.GetLoginUser();
            try
            {
                //在途主数据
                var intransitMainModel = intransitRepository.GetByQuery(q => q.RECEIPT_ID == receiptid).FirstOrDefault();
                if (intransitMainModel != null)
                {
                    // A Closed header cannot be changed, so the call returns a single failure
                    // entry and updates nothing.
                    if (intransitMainModel.INTRANSIT_STATUS.Equals(IntransitStatus.Closed)) // 已完成的不能修改
                    {
                        result.Add(new SyncResult() { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000203") });
                        return result;
                    }
                    var intransitbeigin = intransitMainModel.INTRANSIT_STATUS;
                    bool isreturn = false;
                    intransitMainModel.INTRANSIT_STATUS = status;
                    // Statuses are compared as numbers. A move to a lower status, such as "30" to
                    // "20", sets isreturn. A non-numeric status throws FormatException, which the
                    // catch reports as a failure.
                    if (decimal.Parse(intransitbeigin) > decimal.Parse(intransitMainModel.INTRANSIT_STATUS))
                    {
                        isreturn = true;
                    }
                    DateTime? receiptdateTran = null; 
                    DateTime dt = DateTime.Now;
                    if (!string.IsNullOrEmpty(receiptDate))
                    {
                        // 尝试将 string 类型的日期转换为 DateTime 类型
                        if (DateTime.TryParse(receiptDate, out dt))
                        {
                            receiptdateTran = dt; // 赋值给DateTime?类型
                        } 
                    }
                    // RECEIPT_DATE is overwritten on every call: with the parsed date, or with
                    // null when receiptDate is empty or cannot be parsed.
                    intransitMainModel.RECEIPT_DATE = receiptdateTran;
                    intransitRepository.Update(intransitMainModel);
                    //在途从数据
                    List<decimal> lineidList = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                    List<decimal> qtyList = receivingqtys.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                    var intransitDetailList = intransitDetailRepository.GetByQuery(q => q.INTRANSIT_ID == intransitMainModel.INTRANSIT_ID).ToList();
                    // qtyList[i] must exist for every line id. If there are fewer quantities, the
                    // index error lands in the catch. Line ids that are not on this in-transit
                    // record are skipped.
                    for (int i = 0; i < lineidList.Count; i++)
                    {
                        var intransitDetail = intransitDetailList.FirstOrDefault(f => f.LINE_ID == lineidList[i]);
                        if (intransitDetail != null)
                        {
                            intransitDetail.RECEIVED_QTY = qtyList[i];
                            // The line status follows the quantity: 0 gives Submit, exactly
                            // INTRANSIT_QTY gives Received, and any other value gives
                            // PartReceived. For example, 5 of 10 gives PartReceived, and so does
                            // 12 of 10.
                            if (intransitDetail.RECEIVED_QTY == 0)
                            {
                                intransitDetail.INTRANSIT_STATUS = IntransitStatus.Submit;
                            }
                            else if (intransitDetail.RECEIVED_QTY == intransitDetail.INTRANSIT_QTY)
                            {
                                intransitDetail.INTRANSIT_STATUS = IntransitStatus.Received;
                            }
                            else
                            {
                                intransitDetail.INTRANSIT_STATUS = IntransitStatus.PartReceived;
                            }
                            AutoFillModelData(intransitDetail);
                            intransitDetailRepository.Update(intransitDetail);
                        }
                    }
                    outboundCommonMethod.UpdateShippingIntransitProcess(intransitMainModel.INTRANSIT_ID, int.Parse(status), unity, isreturn);
                    // Saves the header, the lines and any changes made by the process call
                    // together.
                    uow.Commit(true);
                    // Runs after the commit, so an exception here still produces a failure entry
                    // even though the status changes are already saved.
                    ShippingOrderOperationNew(intransitMainModel.SHIPPING_ORDER_ID, "OutboundInfoService_000001", string.Empty, "OutboundInfoService_000204", "SHIPPING_ORDER");
                    result.Add(new SyncResult() { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("OutboundInfoService_000205") });
                }
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult() { WH_ID = "", DATA_ID = receiptid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000081") + ":" + ex.Message });
            }
            return result;
        }
    }
}
