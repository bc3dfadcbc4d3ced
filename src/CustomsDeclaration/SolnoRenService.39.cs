/*
 * Lists and advances a per-line picking workflow on inbound receipt lines, with the state held as
 * text in RD_UDF10 of receipt_detail_udf. GetReceiptDetails picks receipts of type "TI03" in New
 * or PartReceived status. It then lists their detail lines that are still open, filtered, sorted
 * and shaped for display. StartPicking, ConfimPicking and Arrival must run in that order on one
 * line: null, blank or "未领料" becomes "领料中", then "已领料", then "已到货". Each step commits at once, and
 * arrived lines no longer appear in the list.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using C = Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 查询到货通知单及明细
        /// </summary>
        /// <param name="externalReceiptId">外部单号</param>
        /// <param name="udf8">订单类型</param>
        /// <param name="udf9">交运方式</param>
        public List<Object> GetReceiptDetails(string externalReceiptId, string udf8,string udf9)
        {
            // Open picking states accepted by the list; null and "" let lines that never entered
            // the workflow show up too, while "已到货" is left out.
            string[] udf10List = { null, "", "未领料", "领料中", "已领料" };

            int[] RECEIPT_STATUS = { ReceiptStatus.New, ReceiptStatus.PartReceived };
            // Receipts are narrowed first and their ids reused below; an empty id list makes the
            // detail query return nothing.
            var receiptQ = repo.GetQueryableByQuery<receipt>(a => a.RECEIPT_TYPE_SC == "TI03" && RECEIPT_STATUS.Contains(a.RECEIPT_STATUS_SC), false);

            var receiptList = receiptQ.Select(a => new { a.RECEIPT_ID, a.RECEIPT_TYPE_SC, a.receipt_transport.TRANSPORT_MODE_ID }).ToList();
            var receiptIds = receiptList.Select(a => a.RECEIPT_ID).ToList();

            // Fixed filters on the detail view: the id must be among the receipts above, the line
            // status must be 10 and the picking state must be open; optional filters are then
            // appended to the same query.
            var detailQ =Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking( repo.GetQueryableByQuery<v_receipt_detail_list>(d => receiptIds.Contains(d.RECEIPT_ID) && d.RECEIPT_STATUS_SC == 10 &&
                 udf10List.Contains(d.RD_UDF10), false));
            if (!string.IsNullOrWhiteSpace(externalReceiptId))
            {
                // Each optional filter is a substring match and is skipped when its argument is
                // null or whitespace.
                detailQ = detailQ.Where(a => a.EXTERNAL_RECEIPT_ID.Contains(externalReceiptId));
            }
            if (!string.IsNullOrWhiteSpace(udf8))
            {
                detailQ = detailQ.Where(a => a.RD_UDF8.Contains(udf8));
            }
            if (!string.IsNullOrWhiteSpace(udf9))
            {
                detailQ = detailQ.Where(a => a.RD_UDF9.Contains(udf9));
            }

            // The extra conditions, when set, are applied before the rows are loaded, so they
            // still run in the database.
            if (conditions != null)
                detailQ = detailQ.Where(conditions);

            //排序
            var ret = detailQ.ToList().OrderBy(a => GetOrderTypeSort(a.RD_UDF8)).ThenBy(a => a.SKU_ID).ThenBy(a => GetTransportModeSort(a.RD_UDF9)).ThenBy(a => a.RECEIPT_ID).Select(a =>
            {
                // Rows come here after being loaded and sorted in memory, because the sort keys
                // come from C# helpers. The order is order-type rank, SKU, transport-mode rank,
                // then receipt id. QTY multiplies planned units by pack size, e.g. 3 × 12 = 36.
                return new
                {
                    a.RECEIPT_ID,
                    a.LINE_ID,
                    a.EXTERNAL_RECEIPT_ID,
                    a.RD_UDF9,
                    a.RD_UDF8,
                    SKU_NAME = a.SKU_NAME,
                    a.SKU_ID,
                    LocationName = GetLocationName(a.RD_UDF4, a.RD_UDF5),
                    FACTROY_ID = a.RD_UDF4,
                    WAREHOUSE_ID = a.RD_UDF5,
                    QTY = a.EXPECTED_QTY * a.PACK_QTY,
                    a.RD_UDF10,
                    UNIT_PRICE_DEC = GetDecimal(a.RD_UDF7),
                    IS_WEIGHTED = IsWeighted(a.SKU_ID,a.OWNER_ID)
                };
            });

            // Select is lazy, so the per-row lookups for location and weighting run during this
            // ToList; Cast lets the anonymous rows be returned as objects.
            return ret.Cast<Object>().ToList();
        }

        /// <summary>
        /// Any exception while finding the warehouse gives ""; a warehouse that is not found gives
        /// null.
        /// </summary>
        private string GetLocationName(string factoryId, string warehouseId)
        {
            try
            {
                return GetWarehouse(factoryId, warehouseId)?.WH_LOCATION_NAME;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Takes IS_WEIGHTED of the first sku_rule row for this SKU and owner, or null when none
        /// exists.
        /// </summary>
        private string IsWeighted(string skuId, string ownerId)
        {
            return repo.GetQueryableByQuery<sku_rule>(b => b.SKU_ID == skuId && b.OWNER_ID == ownerId, false).Select(b => b.IS_WEIGHTED).FirstOrDefault();
        }

        /// <summary>
        /// An unparsable or null string yields 0, e.g. "abc" gives 0; parsing uses the current
        /// culture. RD_UDF7 is also where ConfimPicking writes the actual count.
        /// </summary>
        private decimal GetDecimal(string str)
        {
            decimal ret;
            decimal.TryParse(str, out ret);
            return ret;
        }

        private int GetOrderTypeSort(string orderType)
        {
            // Blank types and types that match no key get int.MaxValue, so they sort last.
            if (string.IsNullOrEmpty(orderType))
            {
                return int.MaxValue;
            }

            foreach (var orderTypeKey in OrderTypeDic.Keys)
            {
                // Substring match: the first key found inside orderType decides the rank, e.g. key
                // "A" ranked 2 gives "X-A" rank 2. If several keys match, the dictionary's
                // enumeration order decides.
                if (orderType.Contains(orderTypeKey))
                {
                    return OrderTypeDic[orderTypeKey];
                }
            }

            return int.MaxValue;
        }

        private int GetTransportModeSort(string transportModeId)
        {
            // Same ranking rule as the order type, applied to the transport mode text.
            if (string.IsNullOrEmpty(transportModeId))
            {
                return int.MaxValue;
            }

            foreach (var transportModeKey in TransportModeDic.Keys)
            {
                if (transportModeId.Contains(transportModeKey))
                {
                    return TransportModeDic[transportModeKey];
                }
            }

            return int.MaxValue;
        }

        /// <summary>
        /// 开始领料
        /// </summary>
        /// <param name="receiptId">到货通知单号</param>
        /// <param name="lineId">到货通知单明细行号</param>
        public void StartPicking(string receiptId, decimal lineId)
        {
            if (string.IsNullOrEmpty(receiptId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000282"));
            }
            if (lineId <= 0)
            {
                throw new BusinessException(C.R("入库订单明细行号必须大于0"));
            }

            var data = repo.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();
            if (data == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000284"));
            }
            // Only lines not yet picked can start; null or whitespace counts the same as "未领料".
            if (data.RD_UDF10 != "未领料" && !string.IsNullOrWhiteSpace(data.RD_UDF10))
            {
                throw new BusinessException(C.R("入库订单明细不是“未领料”状态"));
            }
            data.RD_UDF10 = "领料中";
            // Records the current user's name against the line when picking starts.
            data.RD_UDF2 = LoginUser.UserName;

            repo.Update(data);

            // Saved at once, so the line leaves the "未领料" state before any later step reads it.
            unitofWork.Commit(true);
        }

        /// <summary>
        /// 确认领料
        /// </summary>
        /// <param name="receiptId">到货通知单号</param>
        /// <param name="lineId">到货通知单明细行号</param>
        /// <param name="actualCount">实领数量</param>
        public void ConfimPicking(string receiptId, decimal lineId, decimal actualCount)
        {
            if (string.IsNullOrEmpty(receiptId))
            {
                throw new BusinessException(C.R("入库订单号不能为空"));
            }
            if (lineId <= 0)
            {
                throw new BusinessException(C.R("入库订单明细行号必须大于0"));
            }
            // Zero passes this check; only negatives are rejected.
            if (actualCount < 0)
            {
                throw new BusinessException(C.R("实领数量必须大于0"));
            }

            var recVerifyData = repo.GetQueryableByQuery<receipt_detail>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();

            if (recVerifyData == null)
            {
                throw new BusinessException(C.R("入库订单不存在"));
            }
            // The limit is EXPECTED_QTY of receipt_detail itself, not the QTY product shown in the
            // list.
            if (actualCount > recVerifyData.EXPECTED_QTY)
            {
                throw new BusinessException(C.R("实领数量不能大于计划量"));
            }

            var data = repo.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();
            if (data == null)
            {
                throw new BusinessException(C.R("入库订单明细UDF不存在"));
            }
            // Confirming requires StartPicking to have run first.
            if (data.RD_UDF10 != "领料中")
            {
                throw new BusinessException(C.R("入库订单明细不是“领料中”状态"));
            }
            data.RD_UDF10 = "已领料";

            // Stored as text in the current culture's format.
            data.RD_UDF7 = actualCount.ToString();

            repo.Update(data);

            unitofWork.Commit(true);
        }

        /// <summary>
        /// 到货
        /// </summary>
        /// <param name="receiptId">到货通知单号</param>
        /// <param name="lineId">到货通知单明细行号</param>
        /// <param name="depositArea">存放区域</param>
        public void Arrival(string receiptId, decimal lineId, string depositArea)
        {
            if (string.IsNullOrEmpty(receiptId))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000282"));
            }
            if (lineId <= 0)
            {
                throw new BusinessException(C.R("入库订单明细行号必须大于0"));
            }
            if (string.IsNullOrEmpty(depositArea))
            {
                throw new BusinessException(C.R("CustomsDeclaration_000292"));
            }

            var data = repo.GetQueryableByQuery<receipt_detail_udf>(a => a.RECEIPT_ID == receiptId && a.LINE_ID == lineId, false).FirstOrDefault();
            if (data == null)
            {
                throw new BusinessException(C.R("入库订单明细UDF不存在"));
            }
            // Arrival is accepted only after ConfimPicking, which keeps the steps in order.
            if (data.RD_UDF10 != "已领料")
            {
                throw new BusinessException(C.R("入库订单明细不是“已领料”状态"));
            }
            data.RD_UDF10 = "已到货";
            // The deposit area is stored on the line together with the final "已到货" state.
            data.RD_UDF3 = depositArea;

            repo.Update(data);

            unitofWork.Commit(true);
        }

    }
}
