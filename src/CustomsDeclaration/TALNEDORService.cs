/*
 * Applies external edits to receipts, shipping orders, move orders and receipt-line user fields,
 * saving each change with Commit(true) on the unit of work. The two batch update methods load the
 * header, transport and trade-partner rows for all requested ids up front, one query per table.
 * They then copy each DTO onto its three rows and commit per item, returning a Y/N SyncResult for
 * every input instead of stopping at the first failure. SaveEmployInfo locks every receipt line
 * before writing the operator and timing fields. UpdateMove checks available stock before it sets
 * the move quantity.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.TALNEDOR;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Hunter.IService;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Bussiness.Automation;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Tst入库接口
    /// </summary>
    public partial class TALNEDORService : AppServiceBase
    {
        private CrudRepositoryBase repo;
        private CacheShippingOrderRelatedData shippingOrderRelatedData;
        private CacheReceiptRelatedData receiptRelatedData;
        /// <summary>
        /// Each write method below relies on Commit(true) here to save the entities it changed.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitOfWork;

        /// <summary>
        /// 保存入库明细作业人员信息
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lineIds"></param>
        /// <param name="user"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        public void SaveEmployInfo(string receiptId, List<decimal> lineIds, string user, DateTime startDate, DateTime endDate)
        {
            // The using block keeps the "UpdateReceiptUdf" lock manager alive across the field
            // update and the commit, and disposes it when the block ends.
            using (FunctionStatusProxyService.QuantumLockManagerProxy manager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("UpdateReceiptUdf", null))
            {
                // The warehouse id is set once, before the per-line Init and Lock calls.
                manager.SetWhId(CommonMethod.GetWhGid(this.Unity));
                foreach (var lineId in lineIds)
                {
                    // Init then Lock runs for every receipt/line pair, so each requested line is
                    // locked before any data is read. A duplicate line id is initialised and
                    // locked again.
                    manager.Init(receiptId, lineId);
                    manager.Lock();
                }

                // UDF2 and UDF3 use DateTime.ToString() with the current culture. UDF4 is the span
                // in minutes: 08:00 to 09:30 gives "90", and an end before the start gives a
                // negative value.
                UDFSettingDTO dto = new UDFSettingDTO
                {
                    UDF1 = user,
                    UDF2 = startDate.ToString(),
                    UDF3 = endDate.ToString(),
                    UDF4 = (endDate - startDate).TotalMinutes.ToString(),
                };
                receiptRelatedData.Register(receiptId);
                List<receipt_detail_udf> details = receiptRelatedData.GetDetailUdfs(lineIds);
                // dto was just constructed, so only the details check matters. When no udf rows
                // match the lines, nothing is copied, but the commit below still runs.
                if (dto != null && details.Any())
                {
                    foreach (receipt_detail_udf detail in details)
                    {
                        detail.Extend(dto, prefix: "RD_");
                    }
                }

                unitOfWork.Commit(true);
            }
        }

        /// <summary>
        /// 更新入库单
        /// </summary>
        /// <param name="datas"></param>
        public List<SyncResult> UpdateReceipt(List<TALNEDORReceiptEditDTO> datas)
        {
            List<SyncResult> results = new List<SyncResult>();
            // Distinct ids keep each of the three lookups to one query for the whole batch.
            List<string> reseiptIds = datas.Select(a => a.RECEIPT_ID).Distinct().ToList();
            List<receipt> receipts = repo.GetByQuery<receipt>(a => reseiptIds.Contains(a.RECEIPT_ID));
            List<receipt_transport> receipt_transports = repo.GetByQuery<receipt_transport>(a => reseiptIds.Contains(a.RECEIPT_ID));
            List<receipt_trade_partner> receipt_trade_partners = repo.GetByQuery<receipt_trade_partner>(a => reseiptIds.Contains(a.RECEIPT_ID));
            foreach (TALNEDORReceiptEditDTO item in datas)
            {
                try
                {
                    // Lookups use FirstOrDefault on the preloaded lists. A receipt id repeated in
                    // datas updates the same rows again, in input order.
                    receipt receipt = receipts.FirstOrDefault(a => a.RECEIPT_ID == item.RECEIPT_ID);
                    receipt_transport receipt_transport = receipt_transports.FirstOrDefault(a => a.RECEIPT_ID == item.RECEIPT_ID);
                    receipt_trade_partner receipt_trade_partner = receipt_trade_partners.FirstOrDefault(a => a.RECEIPT_ID == item.RECEIPT_ID);

                    // All three rows must exist. A missing one throws, and the catch below turns
                    // that into an "N" result for this item only.
                    if (receipt == null || receipt_transport == null || receipt_trade_partner == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("入库单" + item.RECEIPT_ID + "不存在");
                    }

                    receipt.Extend<receipt, TALNEDORReceiptEditDTO>(item);
                    receipt_transport.Extend<receipt_transport, TALNEDORReceiptEditDTO>(item);
                    receipt_trade_partner.Extend<receipt_trade_partner, TALNEDORReceiptEditDTO>(item);
                    // Committing per item means items already processed stay saved when a later
                    // item fails.
                    unitOfWork.Commit(true);
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    // SyncResult carries no receipt id, so callers match results to inputs by
                    // position in datas.
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// 更新出库单
        /// </summary>
        /// <param name="datas"></param>
        public List<SyncResult> UpdateShippingOrder(List<TALNEDORShippingOrderEditDTO> datas)
        {
            List<SyncResult> results = new List<SyncResult>();
            // Same batch pattern as UpdateReceipt, keyed by SHIPPING_ORDER_ID. Here the variables
            // named receipt_transport and receipt_trade_partner hold the shipping rows.
            List<string> orderIds = datas.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_order> orders = repo.GetByQuery<shipping_order>(a => orderIds.Contains(a.SHIPPING_ORDER_ID));
            List<shipping_transport> order_transport = repo.GetByQuery<shipping_transport>(a => orderIds.Contains(a.SHIPPING_ORDER_ID));
            List<shipping_trade_partner> order_trade_partner = repo.GetByQuery<shipping_trade_partner>(a => orderIds.Contains(a.SHIPPING_ORDER_ID));
            foreach (TALNEDORShippingOrderEditDTO item in datas)
            {
                try
                {
                    shipping_order order = orders.FirstOrDefault(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    shipping_transport receipt_transport = order_transport.FirstOrDefault(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    shipping_trade_partner receipt_trade_partner = order_trade_partner.FirstOrDefault(a => a.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);

                    if (order == null || receipt_transport == null || receipt_trade_partner == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("出库单" + item.SHIPPING_ORDER_ID + "不存在");
                    }

                    order.Extend<shipping_order, TALNEDORShippingOrderEditDTO>(item);
                    receipt_transport.Extend<shipping_transport, TALNEDORShippingOrderEditDTO>(item);
                    receipt_trade_partner.Extend<shipping_trade_partner, TALNEDORShippingOrderEditDTO>(item);
                    // Commits per order, so earlier successful orders remain saved if a later one
                    // fails.
                    unitOfWork.Commit(true);
                    results.Add(new SyncResult
                    {
                        IS_OK = "Y",
                    });
                }
                catch (Exception ex)
                {
                    // The failure message is the exception text, and results stay positional with
                    // datas.
                    results.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// 更新移动单
        /// </summary>
        /// <param name="id"></param>
        /// <param name="qty"></param>
        /// <param name="user"></param>
        public void UpdateMove(string id, decimal qty, string user)
        {
            // The header is checked for null only after the details have been queried. Only the
            // first detail returned is ever updated.
            inv_move move = repo.Get<inv_move>(a => id == a.MOVE_ID);
            List<inv_move_detail> details = repo.GetByQuery<inv_move_detail>(a => id == a.MOVE_ID);
            inv_move_detail detail = details.FirstOrDefault();
            if (move == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("移动单" + id + "不存在");
            }

            if (detail == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("移动单" + id + "明细不存在");
            }

            // Sum over nullable decimals skips nulls and yields 0 for no rows. For example,
            // available quantities of 5 and 3 give 8, so a qty of 10 throws and a qty of 8 passes.
            decimal? sumqty = GetMoveInv(detail).Sum(a => a.AVAILABLE_QTY);
            if (sumqty < qty)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("可用库存不足");
            }

            // The new quantity is set on the detail before the header total is recomputed, so the
            // total includes it.
            detail.MOVE_QTY = qty;
            move.MOVE_REASON_SC = "20";
            move.MOVE_UDF1 = user;
            // Sums MOVE_QTY over every loaded detail. If the first detail is now 8 and another
            // holds 2, the total becomes 10.
            move.TOTAL_MOVE_QTY = details.Sum(n => n.MOVE_QTY);
            // The update time is stored as a culture-formatted string in MOVE_UDF2.
            move.MOVE_UDF2 = DateTime.Now.ToString();
            unitOfWork.Commit(true);
        }

        /// <summary>
        /// Builds a query over count lines from the scan data, then chooses the lot order by
        /// comparing the scanned quantity with the total counted quantity.
        /// </summary>
        private List<inv_count_detail> SearchInvCountDetails(string invCountId, InvCountScanPara scanInfo)
        {
            List<inv_count_detail> invCountDetails = new List<inv_count_detail>();
            DefaultLambdaExpression<inv_count_detail> expression = new DefaultLambdaExpression<inv_count_detail>();
            // The filter is built from a sample entity filled with the scan values and the count
            // id. GetExpression then supplies the predicate for the query.
            expression.Build(new inv_count_detail
            {
                LOC = scanInfo.loc,
                LPN_ID = scanInfo.lpnId,
                CASE_ID = scanInfo.caseid,
                LOT = scanInfo.lot,
                SKU_ID = scanInfo.skuid,
                INVCOUNT_ID = invCountId,
                INVCOUNT_DETAIL_TYPE = scanInfo.type,
                PRODUCE_DATE = scanInfo.producedate,

                SKU_PROPERTY = scanInfo.skuproperty,
                EXTERNAL_LOT = scanInfo.externallot
            });

            IQueryable<inv_count_detail> query = repo.GetQueryableByQuery<inv_count_detail>(expression.GetExpression());
            // Null INV_QTY counts as 0. If the lines total 20, a scanned qty of 25 orders the
            // lines by ascending LOT, and a qty of 15 orders them by descending LOT.
            if (scanInfo.qty >= query.Sum(a => a.INV_QTY ?? 0))
            {
                invCountDetails = query.OrderBy(a => a.LOT).ToList();
            }
            else
            {
                invCountDetails = query.OrderByDescending(a => a.LOT).ToList();
            }

            return invCountDetails;
        }
    }
}
