/*
 * Handles receipt line declines, distribution summaries and custom-field updates by table.
 * ReceiptDetailDecline finds a receipt's open lines for one SKU and spreads the requested decline
 * quantities over them. It applies them through the receipt service under a receiving lock and a
 * transaction, then sends QC messages for each affected line. The three distribution methods each
 * read rows from SearchDistribute and fold them into totals, either for one line or grouped with a
 * status from GetDistributeStatus. UpdateTableField maps a table name to its update helper and
 * gathers the strings each returns.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.BaseClass.Entity;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConfigEntities;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Enums;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.WebUI;
using Quantum.MQ.Manager;
using SCM.WMS7.Service.Common.Processor.MessageCenter;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Cache;
using SCM.WMS7.DTO.Query.v8;
using Autofac;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.Service.Common.RuleEngine;
using Quantum.FrameWorkCore.BaseClass.Message;
using Quantum.Framework;
using Quantum.Framework.Workflow;
using SCM.Mobile.DTO.Enum;
using SCM.Mobile.DTO.Api.Sale;
using SCM.WMS7.DTO.Api.Sale;
using SCM.WMS7.DTO.Api.ShippingTool.v9;
using SCM.WMS7.DTO.Api.WaveTask;
using SCM.WMS7.Model.Models.TMS;
using Quantum.FrameWorkCore.Log;
using DynamicExpressions = System.Linq.Expressions;
using SCM.WMS7.DTO.Api.v2;
using SCM.Common.DTO.Enum;
using SCM.Mobile.WMS7Service.Common.OptionHelper;
using SCM.Message.DTO.Model;
using System.Data.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Declines quantities on one receipt's lines for one SKU. The base conditions exclude
        /// closed and cancelled lines, and any filter items are added to them. The caller's decline
        /// objects are changed: each one's Qty is counted down as it is placed on lines.
        /// </summary>
        public void ReceiptDetailDecline(string receiptId, string skuId, List<ReceiptDetailDeclineDTO> declines, QueryModel filter = null, ReceiptDeclineOptions options = null)
        {
            var searchParameters = CommonMethod.BuildSearchParameters(new ConditionItem
            {
                Field = "RECEIPT_ID",
                Value = receiptId
            }, new ConditionItem
            {
                Field = "SKU_ID",
                Value = skuId
            }, new ConditionItem
            {
                Field = "RECEIPT_STATUS_SC",
                Method = QueryMethod.NotIn,
                Value = new int[] { CommonStatus.Closed, CommonStatus.Cancelled }
            });
            // With no filter, or a filter with no items, only the three base conditions apply.
            if (filter != null && filter.Items != null)
            {
                searchParameters.QueryModel.Items.AddRange(filter.Items);
            }
            var details = SearchReceiptDetail(searchParameters, false, true);
            var receiptService = unity.Resolve<IReceiptService>();
            if (details.Count == 0)
            {
                throw new Exception(C.R("没有满足拒收的入库明细"));
            }
            if (details.Count > 0)
            {
                // A line whose rejected quantity equals its expected quantity is fully declined;
                // if every found line is, the call throws.
                if (!details.Any(c => c.REJECTED_QTY != c.EXPECTED_QTY))
                {
                    throw new Exception(C.R("入库明细已经全部拒收"));
                }
                // Only lines with room are kept, ordered by LINE_ID so lower line numbers are
                // filled first.
                details = details.Where(c => c.REJECTED_QTY != c.EXPECTED_QTY).OrderBy(c => c.LINE_ID).ToList();
                //验证拒收数量是否在允许值
                if (details.Sum(c => c.EXPECTED_QTY) < details.Sum(c => c.REJECTED_QTY) + declines.Sum(c => c.Qty))
                {
                    // The check above compares totals over the open lines only. Expected 10 and 5
                    // with 2 already rejected allows 13 more. A request of 14 gives 15 < 16 and
                    // throws with the receipt and SKU in the message.
                    throw new Exception(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Processor_Inbound_000001"), receiptId, skuId));
                }
                // This is taken before the spreading loop below, which counts each decline's Qty
                // down to zero.
                var totalDeclineQty = declines.Sum(c => c.Qty);
                List<ReceiptDetailDeclineDTO> toDeclineDtos = new List<ReceiptDetailDeclineDTO>();
                // Each requested decline is spread greedily across the open lines, taking each
                // line's remaining quantity in turn. For example, lines with 5 and 10 still open
                // and a decline of 8 give 5 on the first line and 3 on the second. The inner loop
                // restarts at the first line for every decline, so a second decline is also
                // offered the first line again, less what earlier declines already took from it.
                foreach (var toDecline in declines)
                {
                    foreach (var detail in details)
                    {
                        // This is the quantity still open on the line (expected minus already
                        // rejected minus what earlier declines here took), not the quantity already declined.
                        var declined = detail.EXPECTED_QTY - detail.REJECTED_QTY - toDeclineDtos.Where(n => n.LineId == detail.LINE_ID).Sum(n => n.Qty);
                        // A line that earlier declines already took in full gets no entry.
                        if (declined <= 0)
                        {
                            continue;
                        }
                        // DeclineType and Remark come from the request, so one line can get
                        // several entries with different types when several declines land on it.
                        var toDeclineItem = new ReceiptDetailDeclineDTO
                        {
                            LineId = detail.LINE_ID,
                            Qty = decimal.Zero,
                            DeclineType = toDecline.DeclineType,
                            Remark = toDecline.Remark
                        };
                        // The entry is added before its Qty is set; the branch below fills it in.
                        toDeclineDtos.Add(toDeclineItem);
                        if (toDecline.Qty > declined)
                        {
                            toDeclineItem.Qty = declined;
                            toDecline.Qty -= declined;
                        }
                        else
                        {
                            toDeclineItem.Qty = toDecline.Qty;
                            toDecline.Qty = decimal.Zero;
                            // Once a decline is fully placed, the loop moves on to the next
                            // requested decline.
                            break;
                        }
                    }
                }
                // If a transaction is already open, this method joins it and leaves commit and
                // rollback to its owner.
                bool isInTransaction = _unitofWork.DataContext.Database.CurrentTransaction != null;
                // A named lock on this receipt for the Receiving function is held while lines are
                // declined. The QC messages further down are sent only after it is released.
                using (FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
                {
                    IDbContextTransaction contextTransaction = null;
                    if (!isInTransaction)
                        contextTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        // Each line gets all of its entries in one Decline call, in LINE_ID order.
                        foreach (var detail in details)
                        {
                            var todecline = toDeclineDtos.Where(n => n.LineId == detail.LINE_ID).ToList();
                            if (todecline.Count == 0)
                            {
                                // Lines are filled in LINE_ID order, so the lines with entries
                                // come first, and the first line without any ends the loop.
                                break;
                            }

                            receiptService.Decline(detail.RECEIPT_ID, detail.LINE_ID, todecline, options);
                        }
                        if (!isInTransaction)
                            contextTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // On failure the unit of work is reset and a transaction this method
                        // opened is rolled back. The error is then rethrown as a BusinessException
                        // that carries only the message.
                        _unitofWork.Reset();
                        if (!isInTransaction)
                            contextTransaction.Rollback();
                        throw new BusinessException(ex.Message ?? "");
                    }
                    finally
                    {
                        // The transaction is null when the method joined an outer one, so only one
                        // it opened itself is disposed.
                        contextTransaction?.Dispose();
                    }
                }
                // The message sender and repository are resolved only after the declines are
                // applied.
                var qcMsg = unity.Resolve<QcDetailDeclineMessage>();
                var crudContext = unity.Resolve<CrudRepositoryBase>();
                // Any error while sending is caught and dropped, so a failed QC message does not
                // undo the declines already applied.
                try
                {
                    // Every QC row is sent the quantity declined on its own line.
                    var qty = totalDeclineQty;
                    foreach (var detail in details)
                    {
                        // With 5 placed on the first line and 3 on the second, QC rows of the
                        // first line are sent 5 and those of the second are sent 3.
                        qty = toDeclineDtos.Where(n => n.LineId == detail.LINE_ID).Sum(n => n.Qty);
                        // QC rows are matched to the receipt line by receipt id and receipt line
                        // id.
                        foreach (var qc in crudContext.GetByQuery<qc_detail>(n => n.RECEIPT_ID == detail.RECEIPT_ID && n.RECEIPT_LINE_ID == detail.LINE_ID, true, false))
                        {
                            // Each QC row is set, pushed and sent on its own, one message per row.
                            qcMsg.SetQcData(qc.QC_ID, qc.LINE_ID, qty.GetValueOrDefault());
                            qcMsg.Push();
                            qcMsg.Send();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Builds an unread, unpushed system message for the logged-in user, with a new GUID, the
        /// current local time and the sender text from a resource key. The message is only
        /// returned, not stored here.
        /// </summary>
        private person_msg BuildPersonMsg(string content)
        {
            var guid = CommonMethod.GenerateGUID();
            return new person_msg
            {
                GUID = guid,
                M_FROM = Quantum.FrameWorkCore.WebUI.C.R("WebApiService_000029"),
                M_TO = Utility.GetLoginUser().UserID,
                IS_SYS = "Y",
                IS_READ = "N",
                IS_PUSHED = "N",
                CREATED_DATE = DateTime.Now,
                MSG_CONTENT = content,
            };
        }

        /// <summary>
        /// SearchDistribute is called with the receipt and SKU only, so the totals cover every
        /// distribution row of that receipt and SKU, not just this line.
        /// </summary>
        public DistributeDetailQuerySummaryQuantityDTO SearchDistributeQuantitySummary(ReceiptDetailQueryDTO d)
        {
            var dto = new DistributeDetailQuerySummaryQuantityDTO
            {
                RECEIPT_ID = d.RECEIPT_ID,
                LINE_ID = d.LINE_ID,
                SKU_ID = d.SKU_ID,
                PACK_ID = d.PACK_ID,
                PACK_QTY = d.PACK_QTY,
                UOM_ID = d.UOM_ID
            };
            var distribute = SearchDistribute(d.RECEIPT_ID, d.SKU_ID, null, null);
            // Each row adds to at most one of the closed, cancelled or shipped totals, chosen by
            // its status. Every row adds to the order and distributed totals. For example, a
            // closed row of 4 and a shipped row of 6 give closed 4, shipped 6 and order 10.
            foreach (var row in distribute)
            {
                var status = Convert.ToInt32(row.ORDER_STATUS_SC);
                if (status == CommonStatus.Closed)
                {
                    dto.TOTAL_CLOSED_QTY += row.ORDER_QTY;
                }
                else if (status == CommonStatus.Cancelled)
                {
                    dto.TOTAL_CANCEL_QTY += row.ORDER_QTY;
                }
                else if (status == OrderStatus.Shipped)
                {
                    dto.TOTAL_SHIPPED_QTY += row.ORDER_QTY;
                }
                dto.TOTAL_ORDER_QTY += row.ORDER_QTY;
                dto.TOTAL_DISTRIBUTED_QTY += row.DISTRIBUTED_QTY;
            }
            return dto;
        }
        /// <summary>
        /// Groups the distribution rows by SKU. Names, pack and unit come from the first row of
        /// each group, and the quantities are summed over the whole group.
        /// </summary>
        public List<DistributeDetailQuerySummarySkuDTO> SearchDistributeSummaryBySKU(string receiptId, string skuId, string customerId, PageInfo pageInfo)
        {
            var distribute = SearchDistribute(receiptId, skuId, customerId, pageInfo, false);
            var distributeGroup = distribute.GroupBy(n => n.SKU_ID);
            var summaryList = new List<DistributeDetailQuerySummarySkuDTO>();
            foreach (var group in distributeGroup)
            {
                var first = group.First();
                var summaryItem = new DistributeDetailQuerySummarySkuDTO
                {
                    SKU_ID = first.SKU_ID,
                    SKU_NAME = first.SKU_NAME,
                    PACK_QTY = first.PACK_QTY,
                    PACK_ID = first.PACK_ID,
                    UOM_ID = first.UOM_ID,
                    /*分割-数量*/
                    ORDER_QTY = group.Sum(n => n.ORDER_QTY),
                    DISTRIBUTED_QTY = group.Sum(n => n.DISTRIBUTED_QTY),
                    LPN_IDs = group.Where(n => !string.IsNullOrEmpty(n.LPN_ID))
                    .SelectMany(n => n.LPN_ID.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    .Distinct()
                    .ToList()
                };
                // ORDER_QTY may be null here, and it is passed as zero for the status.
                summaryItem.DISTRIBUTE_STATUS_DESC = GetDistributeStatus(summaryItem.DISTRIBUTED_QTY, summaryItem.ORDER_QTY.GetValueOrDefault());
                summaryList.Add(summaryItem);
            }
            return summaryList;
        }
        /// <summary>
        /// Works the same way as the SKU summary, but groups by customer and SKU and builds no LPN
        /// list.
        /// </summary>
        public List<DistributeDetailQueryDTO> SearchDistributeSummary(string receiptId, string skuId, string customerId, PageInfo pageInfo)
        {
            var distribute = SearchDistribute(receiptId, skuId, customerId, pageInfo, false);
            var distributeGroup = distribute.GroupBy(n => new { n.CUSTOMER_ID, n.SKU_ID });
            var summaryList = new List<DistributeDetailQueryDTO>();
            foreach (var group in distributeGroup)
            {
                var first = group.First();
                var summaryItem = new DistributeDetailQueryDTO
                {
                    CUSTOMER_ID = first.CUSTOMER_ID,
                    CUSTOMER_NAME = first.CUSTOMER_NAME,
                    SKU_ID = first.SKU_ID,
                    SKU_NAME = first.SKU_NAME,
                    PACK_QTY = first.PACK_QTY,
                    PACK_ID = first.PACK_ID,
                    UOM_ID = first.UOM_ID,
                    /*分割-数量*/
                    ORDER_QTY = group.Sum(n => n.ORDER_QTY),
                    DISTRIBUTED_QTY = group.Sum(n => n.DISTRIBUTED_QTY)
                };
                summaryItem.DISTRIBUTE_STATUS_DESC = GetDistributeStatus(summaryItem.DISTRIBUTED_QTY, summaryItem.ORDER_QTY);
                summaryList.Add(summaryItem);
            }
            return summaryList;
        }

        /// <summary>
        /// Routes custom-field updates to the helper for the named table and returns the strings
        /// those helpers return.
        /// </summary>
        public List<string> UpdateTableField(string tableName, List<UpdateUdfDTO> dtoList)
        {
            var result = new List<string>();
            // The name is matched to the enum ignoring case. An unknown name throws from
            // Enum.Parse, while a valid name with no case below returns an empty list.
            var updateTable = (EnumTableName)Enum.Parse(typeof(EnumTableName), tableName, true);
            switch (updateTable)
            {
                case EnumTableName.Receipt:
                    var receiptResult = UpdateReceipt(dtoList);
                    result.AddRange(receiptResult);
                    break;
                case EnumTableName.ShippingOrder:
                    var shippingOrder = UpdateShippingOrder(dtoList);
                    result.AddRange(shippingOrder);
                    break;
                case EnumTableName.ShippingOrderDetail:
                    var shippingOrderDetail = UpdateShippingUdf(dtoList, true);
                    result.AddRange(shippingOrderDetail);
                    break;
                case EnumTableName.InvMove:
                    var invMove = UpdateInvMove(dtoList);
                    result.AddRange(invMove);
                    break;

                case EnumTableName.InvAdj:
                    var invAdj = UpdateInvAdj(dtoList);
                    result.AddRange(invAdj);
                    break;

                case EnumTableName.ReceiptDetail:
                    var receiptDetail = UpdateReceiptDetailUdf(dtoList);
                    result.AddRange(receiptDetail);
                    break;

                case EnumTableName.VasOrder:
                    var vasOrder = UpdateVasOrderUdf(dtoList);
                    result.AddRange(vasOrder);
                    break;

                case EnumTableName.AssemblyOrder:
                    //组装单
                    var assemblyOrder = UpdateAssemblyOrderUdf(dtoList);
                    result.AddRange(assemblyOrder);
                    break;

                case EnumTableName.DisassemblyBomDetailSku:
                    //拆装单sku
                    var disassemblyOrder = UpdateDisassemblyBomDetailSkuUdf(dtoList);
                    result.AddRange(disassemblyOrder);
                    break;
                case EnumTableName.QCDetail:
                    //检验单
                    var qc = UpdateQCDetailUdf(dtoList);
                    result.AddRange(qc);
                    break;
            }
            return result;
        }

    }
}
