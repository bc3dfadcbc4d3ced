/*
 * Marks pending receipt detail histories as submitted for EDI sync and builds receipt detail
 * history rows from a receipt line. The two private generators share one pattern: each creates
 * history from a receipt detail and caps every history's received quantity at the remaining
 * quantity on the caller's SKU item, reducing that quantity in place. BatchReceivingSubmit selects
 * histories still flagged 'N', switches each to 'T' inside one database transaction, and writes a
 * receipt_operation log row for each row it actually switched.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Storage;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.DTO.Query.MIVETRO;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using SCM.WMS7.Service.IService;

    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// Returns a single history for the detail and lot; skuItem is mutated, so later calls with
        /// the same item see only the quantity still left after this one.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRecevingByDetails(receipt_detail detail,
            receipt_detail_lot lotData, ReceiptUdfDetailDTO skuItem)
        {
            var history = this._inboundfunction.GenerateReceiptDetailHistory(detail, lotData);
            // Caps at the remaining quantity, e.g. a history for 8 against 5 left becomes 5 and
            // leaves 0; otherwise 3 against 5 leaves the item's quantity reduced by 3 through
            // GetDecReduce.
            if (history.RECEIVED_QTY > skuItem.QTY)
            {
                history.RECEIVED_QTY = skuItem.QTY;
                skuItem.QTY = 0m;
            }
            else
            {
                skuItem.QTY = CommonMethod.GetDecReduce(skuItem.QTY, history.RECEIVED_QTY);
            }

            // Target location, LPN and case from the SKU item override the values taken from the
            // detail only when they are filled in.
            if (!CommonMethod.CheckIsNull(skuItem.TO_LOC))
            {
                history.LOC = skuItem.TO_LOC;
            }

            if (!CommonMethod.CheckIsNull(skuItem.TO_LPN_ID))
            {
                history.LPN_ID = skuItem.TO_LPN_ID;
            }

            ///添加向税箱的功能
            if (!CommonMethod.CheckIsNull(skuItem.TO_CASE_ID))
            {
                history.CASE_ID = skuItem.TO_CASE_ID;
            }

            return new List<ReceiptDetailHistoryEditDTO>() { history };
        }

        /// <summary>
        /// Walks the LPNs in list order and consumes skuItem.QTY across them, e.g. 10 left with
        /// LPNs of 4, 4 and 4 gives histories of 4, 4 and 2, then stops; an empty LPN list returns
        /// an empty list.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRecevingByDetailLpns(receipt_detail detail,
            List<receipt_detail_lpn> detailLpns, ReceiptUdfDetailDTO skuItem)
        {
            var histories = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var lpn in detailLpns)
            {
                var history = this._inboundfunction.GenerateReceiptDetailHistory(detail, lpn, (receipt_detail_lot)null);
                if (history.RECEIVED_QTY > skuItem.QTY)
                {
                    history.RECEIVED_QTY = skuItem.QTY;
                    skuItem.QTY = 0m;
                }
                else
                {
                    skuItem.QTY = CommonMethod.GetDecReduce(skuItem.QTY, history.RECEIVED_QTY);
                }

                if (!CommonMethod.CheckIsNull(skuItem.TO_LOC))
                {
                    history.LOC = skuItem.TO_LOC;
                }

                if (!CommonMethod.CheckIsNull(skuItem.TO_LPN_ID))
                {
                    history.LPN_ID = skuItem.TO_LPN_ID;
                }

                ///添加向税箱的功能
                if (!CommonMethod.CheckIsNull(skuItem.TO_CASE_ID))
                {
                    history.CASE_ID = skuItem.TO_CASE_ID;
                }

                histories.Add(history);

                // Stopping here keeps LPNs past the exhausted quantity from producing histories;
                // at least one history is still produced on the first pass even if the item starts
                // at 0.
                if (skuItem.QTY == 0m)
                {
                    break;
                }
            }

            return histories;
        }

        /// <summary>
        /// 批量提交数据
        /// </summary>
        /// <param name="guids"></param>
        /// <param name="methodName"></param>
        public void BatchReceivingSubmit(List<string> guids = null, string methodName = null)
        {
            var loginUser = UserContext.GetLoginUser();
            // 查询需要同步的数据
            var model = new QueryModel()
            {
                Items = new List<ConditionItem>()
                {
                    new ConditionItem()
                    {
                        Field = "IS_EDI_SYNC_FLG",
                        Method = QueryMethod.Equal,
                        Value = "N"
                    },
                }
            };
            // GUIDs limit the run to the chosen rows; without them every unsynced history created
            // by the logged-in user is taken.
            if (guids != null && guids.Any())
            {
                /// 表体发布
                model.Items.Add(new ConditionItem()
                {
                    Field = "GUID",
                    Method = QueryMethod.In,
                    Value = guids.ToArray()
                });
            }
            else
            {
                /// 表头发布
                model.Items.Add(new ConditionItem()
                {
                    Field = "CREATED_BY",
                    Method = QueryMethod.Equal,
                    Value = loginUser.UserID
                });
            }
            var receivingHis = this.GetReceiptDetailHistorys(model).ToList();
            // With nothing pending the method returns before opening a transaction.
            if (receivingHis == null || !receivingHis.Any())
            {
                return;
            }
            List<receipt_operation> operations = new List<receipt_operation>();
            if (string.IsNullOrEmpty(methodName))
            {
                methodName = C.R("批量提交同步标记");
            }
            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var receiving in receivingHis)
                    {
                        // The WHERE also requires the flag to still be 'N', so a row already
                        // switched by another run affects 0 rows and gets no second log entry.
                        var result = this._unitofWork.DataContext.Database.ExecuteSqlRaw(
                            "UPDATE receipt_detail_history SET IS_EDI_SYNC_FLG = 'T' WHERE GUID = {0} AND IS_EDI_SYNC_FLG = 'N'",
                            receiving.GUID);
                        if (result > 0)
                        {
                            ///记录日志
                            var operation = new receipt_operation()
                            {
                                RECEIPT_ID = receiving.RECEIPT_ID,
                                OPERATION_ID = Guid.NewGuid().ToString("N"),
                                OPERATION_USER = loginUser.UserID,
                                OPERATION_USER_NAME = loginUser.UserName,
                                OPERATION_DATE = DateTime.Now,
                                OPERATION_STATUS = C.R(""),
                                OPERATION_NAME = methodName,
                                OPERATION_LOG =
                                    $"【{methodName}】" +
                                    string.Format("【行号：{0}】", receiving.RECEIPT_LINE_ID),
                                WH_ID = this._whModel.WH_GID
                            };
                            // Keeps the log text at 200 characters: 197 kept plus the three-dot
                            // suffix.
                            if (operation.OPERATION_LOG.Length > 200)
                            {
                                operation.OPERATION_LOG = operation.OPERATION_LOG.Substring(0, 197) + "...";
                            }

                            operations.Add(operation);
                        }
                    }

                    // Operation rows are saved through the unit of work inside the open
                    // transaction, so they persist only once the transaction commits; if no row
                    // was switched, the transaction commits with no inserts.
                    if (operations.Any())
                    {
                        this._unitofWork.DataContext.receipt_operation.AddRange(operations);
                        this._unitofWork.Commit(true);
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // A failing rollback is only logged at debug level so that the original
                    // exception is still the one thrown.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rollbackEx)
                    {
                        LogEx.LogDebug(rollbackEx.Message);
                    }

                    throw ex;
                }
            }
        }
    }
}
