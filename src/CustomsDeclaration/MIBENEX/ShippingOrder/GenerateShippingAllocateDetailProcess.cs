/*
 * Builds pick details for one converted shipping order line from stock at a single location and
 * LPN. Init must run first: it keeps the request and registers only the requested line with the
 * related-data cache. GetProcessData then loads that line and its lot and checks that the line was
 * converted and still has room for the pick quantity. It then fetches inventory narrowed by the
 * GetInvs override, checks availability, and passes the line, the rows and the quantity to
 * AllocationProcessor.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder.CustomAllocation;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder
{
    public class GenerateShippingAllocateDetailProcess : AllocationBaseProvide, IGenerateShippingAllocateDetailProcess
    {
        private AllocationProcessor _allocationProc;

        public GenerateShippingAllocateDetailProcess(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            _allocationProc = unity.Resolve<AllocationProcessor>();
        }

        private AllocatePickDTO _allocatePickInfo;

        private shipping_order_detail _detail;

        private shipping_detail_lot _detailLot;

        public void Init(AllocatePickDTO allocatePickInfo)
        {
            _allocatePickInfo = allocatePickInfo;
            // The filter reads the _allocatePickInfo field, which is already set on the line
            // above, to pick out the requested LineId.
            _relatedData.Register(allocatePickInfo.ShippingOrderId, (shipping_order_detail x) => x.LINE_ID == _allocatePickInfo.LineId);
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData()
        {
            _detail = _relatedData.GetDetail(_allocatePickInfo.LineId);
            CheckDetail();
            _detailLot = _relatedData.GetDetailLot(_detail.LINE_ID);
            CheckDetailLot(_detailLot);
            List<vinventory> invs = GetOrderDetailInvs(_detailLot, _detail.SKU_ID, IsFilterOrderDetailInv: false);
            CheckInvQty(invs);
            return _allocationProc.GenerateShippingPickDetails(new List<shipping_order_detail>
            {
                _detail
            }, invs, _allocatePickInfo.PickQty);
        }

        private void CheckDetail()
        {
            if (_detail == null)
            {
                throw new BusinessException("明细不存在或已删除");
            }
            // Only lines flagged SOD_UDF1 = "Y" by the conversion step may be picked; a line with
            // no detail UDF fails as well.
            if (_relatedData.GetDetailUdf(_detail.LINE_ID)?.SOD_UDF1 != "Y")
            {
                throw new BusinessException("明细未转换");
            }
            // The remaining quantity is ORDER_QTY reduced by the allocated, picked and shipped
            // quantities. For example, 10 ordered, 3 allocated and 2 picked leave 5, so a PickQty
            // of 6 is refused.
            if (CommonMethod.GetDecReduce(_detail.ORDER_QTY, _detail.ALLOCATED_QTY, _detail.PICKED_QTY, _detail.SHIPPED_QTY) < _allocatePickInfo.PickQty)
            {
                throw new BusinessException("拣货量大于订单剩余拣货量");
            }
        }

        private void CheckInvQty(List<vinventory> invs)
        {
            // Sum skips null AVAILABLE_QTY values and gives zero for an empty list, so with no
            // usable stock any positive PickQty fails.
            decimal? availableQty = invs.Sum((vinventory x) => x.AVAILABLE_QTY);
            decimal pickQty = _allocatePickInfo.PickQty;
            if (availableQty < pickQty)
            {
                throw new BusinessException("拣货量大于库存可用量");
            }
        }

        protected override List<vinventory> GetInvs()
        {
            // Adds a condition that matches the requested Loc and LpnId, then hands over to the
            // base query.
            SetExpression((vinventory x) => x.LOC == _allocatePickInfo.Loc && x.LPN_ID == _allocatePickInfo.LpnId);
            return base.GetInvs();
        }
    }
}
