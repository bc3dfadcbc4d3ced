/*
 * Supports manual allocation for one shipping order line. GetPickDetailEditDTO builds the editable
 * pick detail for the line, overlays lot attributes when a lot row exists, and blanks "N/A" LPN
 * and case ids. GetShippingPickDetails checks that the line's stock covers the requested quantity,
 * then splits it over the stock rows, largest available first, producing pick rows flagged for EDI
 * sync "N".
 */
using Quantum.Framework;
using Quantum.Framework.Factory;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Helpers;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Implement
{
    /// <summary>
    /// 手工分配-复用公共方法
    /// </summary>
    public class ManualAllocateHandler
    {
        private readonly Quantum.Framework.IWmsWorkContext _unity;
        private readonly CrudRepository<shipping_order_detail> _shippingOrderDetailCrud;

        private readonly CrudRepository<shipping_detail_lot> _shippingDetailLotCrud;

        /// <summary>
        /// Sets the work context and resolves the repositories the members read (never assigned before).
        /// </summary>
        public ManualAllocateHandler(Quantum.Framework.IWmsWorkContext unity)
        {
            _unity = unity;
            _shippingOrderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            _shippingDetailLotCrud = unity.Resolve<CrudRepository<shipping_detail_lot>>();
        }

        /// <summary>
        /// 获取发货单明细拣货数据
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lineid"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public ShippingPickDetailEditDTO GetPickDetailEditDTO(string shippingorderid, decimal lineid)
        {
            // Order lines are keyed by order id plus line id; the lot lookup below uses the same
            // pair.
            var detail = _shippingOrderDetailCrud.GetByID(shippingorderid, lineid);

            if (detail == null)
            {
                throw new BusinessException(C.R($"未查询到明细数据{shippingorderid}-行号：{lineid}"));
            }

            // Mapping goes through the order-detail edit DTO, and ORDER_LINE_ID is then set
            // explicitly from its LINE_ID.
            var dto = detail.Map<shipping_order_detail, ShippingOrderDetailEditDTO>();

            var dtodetail = dto.Map<ShippingOrderDetailEditDTO, ShippingPickDetailEditDTO>();
            dtodetail.ORDER_LINE_ID = dto.LINE_ID;

            var shippingDetailLot = _shippingDetailLotCrud.GetByID(shippingorderid, lineid);

            if (shippingDetailLot != null)
            {
                // Lot values are mapped into the same object and overwrite any matching fields
                // from the order line.
                shippingDetailLot.Map<shipping_detail_lot, ShippingPickDetailEditDTO>(dtodetail);
            }

            // The "N/A" placeholder is shown as an empty id; the case id gets the same treatment
            // below.
            if (dtodetail.LPN_ID == "N/A")
            {
                dtodetail.LPN_ID = "";
            }
            if (dtodetail.CASE_ID == "N/A")
            {
                dtodetail.CASE_ID = "";
            }
            return dtodetail;
        }

        /// <summary>
        /// 构造提交数据
        /// </summary>
        /// <param name="list"></param>
        /// <param name="lineid"></param>
        /// <param name="allocateQty"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public List<ShippingPickDetailQueryDTO> GetShippingPickDetails(List<ShippingWhDetailQueryDTO> list,decimal lineid, decimal allocateQty)
        {
            // Keeps only this line's stock rows, largest AVAILABLE_QTY first, so bigger stock rows
            // are used before smaller ones.
            list = list?.Where(x => x.ORDER_LINE_ID == lineid).OrderByDescending(x => x.AVAILABLE_QTY).ToList();

            if (list == null || !list.Any())
            {
                throw new BusinessException(C.R("未查询到库存数据"));
            }

            //验证库存数据
            var invQty = list.Sum(x => x.AVAILABLE_QTY);
            // The total is checked before any row is touched, so a shortage fails without a
            // partial allocation.
            if (invQty < allocateQty)
            {
                throw new BusinessException(C.R($"库存不足：行号-{lineid}，分配数量-{allocateQty}，可用数量-{invQty}！"));
            }

            //分配算法
            var result = new List<ShippingPickDetailQueryDTO>();

            // For example, with rows of 8, 5 and 3 and a request of 10, the first row takes 8 (2
            // remain) and the second takes 2 and stops. ALLOCATED_QTY is also written onto the
            // input objects.
            foreach (var s in list)
            {
                // A request of 0 still produces one row, with ALLOCATED_QTY 0, from the largest
                // stock row.
                if (s.AVAILABLE_QTY >= allocateQty)
                {
                    s.ALLOCATED_QTY = allocateQty;
                    var s1 = s.Map<ShippingWhDetailQueryDTO, ShippingPickDetailQueryDTO>();
                    s1.EDI_SYNC_FLG = "N";
                    result.Add(s1);
                    break;
                }
                s.ALLOCATED_QTY = s.AVAILABLE_QTY;
                var s2 = s.Map<ShippingWhDetailQueryDTO, ShippingPickDetailQueryDTO>();
                s2.EDI_SYNC_FLG = "N";
                result.Add(s2);
                // The loop ends through the break above, because the earlier total check
                // guarantees the remainder is covered.
                allocateQty -= s.ALLOCATED_QTY;
            }

            return result;
        }
    }
}
