/*
 * Looks up and cancels pallet (LPN) records for rework lot transfers, factory-return shipments and
 * return receipts, reading through the shared _repo repository. Each lookup is bounded by a window
 * counted back from DateTime.Now: three days for lot transfers by CREATED_DATE, fifteen days for
 * shipping orders by ORDER_DATE. Of these methods, only the cancel method deletes rows and commits
 * through _unitofWork. Missing data is reported by throwing an Exception with a message. Results
 * are anonymous objects, so callers must bind by property name.
 */
using System;
using Quantum.FrameWork.WebApp;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.ShippingOrder;
using Panda.DynamicWebApi.Attributes;
using SCM.Common.CommonDTO;
using SCM.Contract.WebWork;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Inbound;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.FlowManage;
using SCM.WMS7.DTO.CP.Receipt;
using SCM.RoleManage.DTO.Client;
using SCM.Contract.RoleManage.IService;
using SCM.WMS.DTO.ReceiptOrder;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IYLYNService, SCM.WMS7.Service.Common.ApplicationService.IAppService
    {
        /// <summary>
        /// 取消工厂保出
        /// </summary>
        public string DeleteFactoryReturnByLPN(string lpn)
        {
            // Only transfers created in the last three days by the server's local clock match.
            // Older rows for the same LPN count as absent and make the method throw.
            DateTime dateStr = DateTime.Now.AddDays(-3);
            List<rework_lot_transfer> lt = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == lpn && d.CREATED_DATE >= dateStr, true, false);
            if (lt == null || !lt.Any())
            {
                throw new Exception("该明细不存在");
            }

            // Deletion is keyed by the GUIDs of the rows just found rather than by repeating the
            // LPN and date filter, so exactly the rows that were read are removed.
            IEnumerable<string> orderIDs = lt.Select(d => d.GUID);
            _repo.Delete<rework_lot_transfer>(d => orderIDs.Contains(d.GUID));

            // The commit follows the delete so that the removal is saved as one unit of work
            // before success is reported.
            _unitofWork.Commit(true);
            return "取消成功";
        }

        public List<rework_lot_transfer> QueryReworkLotTransfer(string LPN, int day)
        {
            DateTime datet = DateTime.Now.AddDays(-3);

            // Unlike the other lookups, this one returns the repository result as it is, with no
            // check for an empty result.
            List<rework_lot_transfer> lt = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == LPN && d.CREATED_DATE >= datet, true, false);
            return lt;
        }

        public object QueryChangeCasePallet(string keyWord, string whgid)
        {
            DateTime datet = DateTime.Now.AddDays(-15);
            // Only factory-return orders in status 150 with an order date in the last fifteen days
            // are considered.
            List<shipping_order> so = _repo.GetByQuery<shipping_order>(d => d.ORDER_TYPE_SC == "FactoryReturn" && d.ORDER_STATUS_SC == 150 && d.ORDER_DATE >= datet, true, false);
            if (so == null || !so.Any())
            {
                throw new Exception("未匹配到订单信息");
            }
            IEnumerable<string> orderIDs = so.Select(d => d.SHIPPING_ORDER_ID);
            // Shipping history is collected across all matched orders, not per pallet.
            var lt = _repo.GetByQuery<shipping_detail_history>(d => orderIDs.Contains(d.SHIPPING_ORDER_ID), true, false);
            if (lt == null || !lt.Any())
            {
                throw new Exception("托盘未匹配到批次数据，请查证");
            }
            // The filter runs after the empty check, so a keyword that matches nothing returns an
            // empty data list instead of throwing.
            if (!string.IsNullOrEmpty(keyWord))
            {
                lt = lt.FindAll(delegate (shipping_detail_history d)
                {
                    // Matching works both ways. For keyword "ABC123-X", SKU_ID "ABC123" matches
                    // because the keyword contains it. For keyword "123", SKU_ID "ABC123" matches
                    // because the SKU contains the keyword.
                    return (d.SKU_ID.Contains(keyWord) || d.SKU_NAME.Contains(keyWord) || keyWord.Contains(d.SKU_ID) || keyWord.Contains(d.SKU_NAME));
                });
            }
            WHConfigQueryDTO dto = CommonMethod.GetWHConfigByWHGID(whgid);
            // The area list is null when there is no configuration for the warehouse or it has no
            // list.
            List<WHConfigListQueryDTO> list = dto == null || dto.WhConfigList == null ? null : dto.WhConfigList;

            return new { data = lt, wms_warehouset_area_cfc = list };
        }

        public object QueryReturnReceiptReceving(string Lpn)
        {
            DateTime datet = DateTime.Now.AddDays(-3);
            List<rework_lot_transfer> lot = _repo.GetByQuery<rework_lot_transfer>(d => d.LPN_ID == Lpn && d.CREATED_DATE >= datet, true, false);
            if (lot == null || !lot.Any())
            {
                throw new Exception("扫描托盘码有误");
            }
            // When a pallet has several transfers, the newest by CREATED_DATE supplies the SKU and
            // attributes.
            rework_lot_transfer info = lot.OrderByDescending(d => d.CREATED_DATE).FirstOrDefault();
            // Return receipts in status 10 or 35 for the transferred SKU are the candidates for
            // receiving.
            List<v_receipt_detail_list> l = _repo.GetByQuery<v_receipt_detail_list>(d => d.RECEIPT_TYPE_SC == "ReturnReceipt" && (d.RECEIPT_STATUS_SC == 10 || d.RECEIPT_STATUS_SC == 35) && d.SKU_ID == info.SKU_ID, true, false);
            if (l == null || !l.Any())
            {
                throw new Exception("返工入库订单不存在，请查正");
            }
            IEnumerable<string> receiptIDS = l.Select(d => d.RECEIPT_ID).Distinct();
            // Receipt history for the same receipts and SKU feeds the per-receipt received
            // quantity.
            List<receipt_detail_history> rd = _repo.GetByQuery<receipt_detail_history>(d => receiptIDS.Contains(d.RECEIPT_ID) && d.SKU_ID == info.SKU_ID, true, false);
            var result = new List<object>();
            // Quantities are summed per RECEIPT_ID. For receipt R1 with lines expecting 10 and 5,
            // EXPECTED_QTY is 15. RECEIVED_QTY counts only history rows created by the current
            // login user.
            foreach (var order in l.GroupBy(d => new { d.EXTERNAL_RECEIPT_ID2, d.RECEIPT_ID }))
            {
                result.Add(new
                {
                    EXTERNAL_RECEIPT_ID2 = order.Key.EXTERNAL_RECEIPT_ID2,
                    RECEIPT_ID = order.Key.RECEIPT_ID,
                    SKU_NAME = l.FindAll(d => d.RECEIPT_ID == order.Key.RECEIPT_ID).Select(d => d.SKU_NAME),
                    EXPECTED_QTY = l.FindAll(d => d.RECEIPT_ID == order.Key.RECEIPT_ID)?.Sum(d => d.EXPECTED_QTY),
                    RECEIVED_QTY = rd?.FindAll(d => d.RECEIPT_ID == order.Key.RECEIPT_ID && d.CREATED_BY == LoginUser.UserID)?.Sum(d => d.RECEIVED_QTY)
                });
            }
            // The case size comes from the first receipt line's PACK_ID, using pack level "4". It
            // falls back to 0 when PACK_QTY is null.
            _skuPackService.Init(l.FirstOrDefault().PACK_ID);
            decimal pack_qty = _skuPackService.GetPack("4", true).PACK_QTY ?? 0; //箱
            // The top-level totals span every matched receipt line. Received quantity here comes
            // from view rows created by the current user, not from the history table.
            return new
            {
                data = new
                {
                    WH_ID = info.WH_ID,
                    GUID = info.GUID,
                    OWNER_ID = info.OWNER_ID,
                    SKU_ID = info.SKU_ID,
                    SKU_NAME = info.SKU_NAME,
                    QTY = info.QTY,
                    CAS_QTY = pack_qty,
                    LPN_ID = info.LPN_ID,
                    SKU_PROPERTY = info.SKU_PROPERTY,
                    IS_REWORK = info.IS_REWORK,
                    PRODUCE_DATE = info.PRODUCE_DATE,
                    EXPIRE_DATE = info.EXPIRE_DATE,
                    LOT_ATTR01 = info.LOT_ATTR01,
                    LOT_ATTR02 = info.LOT_ATTR02,
                    LOT_ATTR03 = info.LOT_ATTR03,
                    LOT_ATTR04 = info.LOT_ATTR04,
                    LOT_ATTR05 = info.LOT_ATTR05,
                    LOT_ATTR06 = info.LOT_ATTR06,
                    LOT_ATTR07 = info.LOT_ATTR07,
                    LOT_ATTR08 = info.LOT_ATTR08,
                    LOT_ATTR09 = info.LOT_ATTR09,
                    LOT_ATTR10 = info.LOT_ATTR10,
                    LOT_ATTR11 = info.LOT_ATTR11,
                    LOT_ATTR12 = info.LOT_ATTR12,
                    LOT_ATTR13 = info.LOT_ATTR13,
                    LOT_ATTR14 = info.LOT_ATTR14,
                    LOT_ATTR15 = info.LOT_ATTR15,
                    RLT_UDF1 = info.RLT_UDF1,
                    RLT_UDF2 = info.RLT_UDF2,
                    RLT_UDF3 = info.RLT_UDF3,
                    CREATED_BY = info.CREATED_BY,
                    CREATED_DATE = info.CREATED_DATE,
                    UPDATED_BY = info.UPDATED_BY,
                    UPDATED_DATE = info.UPDATED_DATE,
                    EXPECTED_QTY = l?.Sum(d => d.EXPECTED_QTY),
                    RECEIVED_QTY = l?.FindAll(d => d.CREATED_BY == LoginUser.UserID)?.Sum(d => d.RECEIVED_QTY)
                },
                result = result
            };
        }

    }
}
