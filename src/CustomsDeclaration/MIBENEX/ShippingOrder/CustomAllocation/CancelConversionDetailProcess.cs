/*
 * Undoes a finished conversion of an outbound order. CheckOrder adds a check that the order
 * header's SO_UDF8 flag is "Y". Execute then clears the conversion flags on the header and detail
 * extension rows. For each detail it rewrites ORDER_QTY from ORDER_QTY and LOT_ATTR03 and clears
 * LOC, then sets the order's TOTAL_ORDER_QTY to the sum. Init must run before Execute so the order
 * id and details are known.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder.CustomAllocation
{
    /// <summary>
    /// 取消转换还原操作业务类
    /// </summary>
    public class CancelConversionDetailProcess : AllocationBaseProvide
    {
        /// <summary>
        /// 事务操作
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CancelConversionDetailProcess(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity)
        {
            this._unitOfWorkWrap = unitOfWorkWrap;
        }

        protected override void CheckOrder()
        {
            base.CheckOrder();
            // If no extension row is returned, the ?. makes the value null, which is not "Y", so
            // the check also fails.
            if (_relatedData.GetUdf()?.SO_UDF8 != "Y")
            {
                throw new BusinessException(C.R("出库单未转换完成"));
            }
        }

        /// <summary>
        /// 还原
        /// </summary>
        public void Execute()
        {
            // One query model, keyed on the order id, is shared by every batch update below.
            var query = new QueryModel()
            {
                Items = new List<ConditionItem>() {
                    new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.EqualTo, _relatedData.OrderId)
                }
            };
            _unitOfWorkWrap.BatchUpdate<shipping_udf>(query, x => new shipping_udf { SO_UDF8 = null });
            // With SOD_UDF1 cleared, these lines no longer count as reservations in the base
            // class's FilterInvs.
            _unitOfWorkWrap.BatchUpdate<shipping_detail_udf>(query, x => new shipping_detail_udf { SOD_UDF1 = null, SOD_UDF3 = null });
            var orderQty = 0M;
            foreach (var detail in Details)
            {
                //还原已转换出库单
                var lot = _relatedData.GetDetailLot(detail.LINE_ID);
                // The restored quantity comes from GetDecMultiply on the current ORDER_QTY and
                // LOT_ATTR03 converted to decimal.
                var orderDetailQty = CommonMethod.GetDecMultiply(detail.ORDER_QTY, CommonMethod.ConvertString2Decimal(lot.LOT_ATTR03));
                // The LINE_ID condition is added on the first pass and only its value changes
                // afterwards, so each update hits one line.
                var conditionItem = query.Items.FirstOrDefault(x => x.Field == "LINE_ID");
                if (conditionItem == null)
                {
                    query.Items.Add(new ConditionItem("LINE_ID", QueryMethod.EqualTo, detail.LINE_ID));
                }
                else
                {
                    conditionItem.Value = detail.LINE_ID;
                }
                _unitOfWorkWrap.BatchUpdate<shipping_order_detail>(query, x => new shipping_order_detail { ORDER_QTY = orderDetailQty, LOC = null });
                orderQty += orderDetailQty;
            }
            // Without the line condition the header update applies to the whole order, not to the
            // last line handled.
            query.Items.RemoveAll(x => x.Field == "LINE_ID");
            //处理订单总数
            _unitOfWorkWrap.BatchUpdate<shipping_order>(query, x => new shipping_order { TOTAL_ORDER_QTY = orderQty });
        }
    }
}
