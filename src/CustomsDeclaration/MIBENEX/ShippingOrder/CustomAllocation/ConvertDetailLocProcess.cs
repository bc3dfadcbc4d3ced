/*
 * Replaces one converted shipping order line with new lines, one per requested location and
 * quantity. Init loads the order through the base class and stores the line id and requested
 * splits. Execute then runs in order: it registers the owner's system settings and checks that the
 * line exists and is marked converted. Next it checks that each location holds enough available
 * stock, builds the new line DTOs, deletes the old line and creates the new ones. The checks and
 * building happen before the delete because Detail is read from the cached order data.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Locater;
using SCM.WMS7.Service.Common.Repository.Imp;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder.CustomAllocation
{
    /// <summary>
    /// 单明细转换
    /// </summary>
    public class ConvertDetailLocProcess : AllocationBaseProvide
    {
        private IShippingOrderService _shippingOrderService;
        private decimal _lineId;
        private CacheSysSetting _sysSetting;

        public ConvertDetailLocProcess(IWmsWorkContext unity) : base(unity)
        {
            _shippingOrderService = unity.Resolve<IShippingOrderService>();
            _sysSetting = unity.Resolve<CacheSysSetting>();
        }
        private List<ConvertLocDTO> _datas;

        /// <summary>
        /// These read the cached order data on every access rather than holding a copy.
        /// </summary>
        private shipping_order_detail Detail => _relatedData.GetDetail(_lineId);
        private shipping_detail_udf DetailUdf => _relatedData.GetDetailUdf(_lineId);
        private shipping_detail_lot DetailLot => _relatedData.GetDetailLot(_lineId);
        public void Init(string orderId, decimal lineId, List<ConvertLocDTO> datas)
        {
            Init(orderId);
            _lineId = lineId;
            _datas = datas;
        }

        public void Execute()
        {
            _sysSetting.Register(Order.OWNER_ID);
            CheckOrderDetail();
            ValidInv();

            var newDetails = BuildNewDetails();
            // With no requested splits the method returns here, so the old line is left undeleted.
            if (StringHelper.IsEmpty(newDetails)) return;

            DeleteOldShippingOrderDetail();

            CreateShippingOrderDetail(newDetails);
        }

        private void CheckOrderDetail()
        {
            if (Detail == null)
                throw new BusinessException(string.Format(C.R("订单明细[{0},{1}]不存在或已删除"), _relatedData.OrderId, _lineId));
            // Only lines whose SOD_UDF1 is "Y" may be re-split; other lines are refused.
            if (DetailUdf.SOD_UDF1 != "Y")
                throw new BusinessException(string.Format(C.R("订单明细[{0},{1}]未转换"), _relatedData.OrderId, _lineId));
        }

        private void ValidInv()
        {
            ProhibitFilterInvByLoc();
            SetIgnoreDetail(Detail);
            var invs = GetOrderDetailInvs(DetailLot, Detail.SKU_ID, true);

            // Requests are totalled per location. With A 3, A 2 and B 4, location A needs 5
            // available and B needs 4.
            foreach (var group in _datas.GroupBy(x => x.CONVERT_LOC))
            {
                var invAvailQty = invs.Where(x => x.LOC == group.Key).Select(x => x.AVAILABLE_QTY).Sum();
                var convertQty = group.Sum(x => x.CONVERT_QTY);
                if (invAvailQty < convertQty)
                    throw new BusinessException($"货位{group.Key}" + "库存可用量小于转换量");
            }
        }

        private List<ShippingOrderDetailEditDTO> BuildNewDetails()
        {
            return _datas
                 .Select(x =>
                 {
                     // Each new line starts from the original line's data, then takes the
                     // requested quantity and location.
                     var dto = _relatedData.BuildOrderDetailDTONew(Detail.LINE_ID);

                     dto.ORDER_QTY = x.CONVERT_QTY;
                     dto.LOC = x.CONVERT_LOC;
                     // ORIGINAL_QTY is the order quantity times LOT_ATTR03 read as a decimal, for
                     // example 5 × "2.5" = 12.5.
                     dto.ORIGINAL_QTY = CommonMethod.GetDecMultiply(dto.ORDER_QTY, CommonMethod.ConvertString2Decimal(dto.LOT_ATTR03));
                     return dto;
                 }).ToList();
        }

        private void DeleteOldShippingOrderDetail()
        {
            _shippingOrderService.Init(Order.SHIPPING_ORDER_ID);
            _shippingOrderService.DeleteDetail(Detail);
        }

        private void CreateShippingOrderDetail(List<ShippingOrderDetailEditDTO> orderDetailDTOs)
        {
            // An empty list creates nothing.
            if (StringHelper.IsEmpty(orderDetailDTOs)) return;
            orderDetailDTOs.ForEach(x =>
            {
                // New lines are marked converted, so they pass CheckOrderDetail if split again
                // later.
                x.SOD_UDF1 = "Y";
                // Both lot values are rewritten with two decimals, for example "2.5" becomes
                // "2.50".
                x.LOT_ATTR03 = CommonMethod.ConvertString2Decimal(x.LOT_ATTR03).ToString("0.00");
                x.LOT_ATTR04 = CommonMethod.ConvertString2Decimal(x.LOT_ATTR04).ToString("0.00");
            });
            // The service is initialised again for the order before the create.
            _shippingOrderService.Init(Order.SHIPPING_ORDER_ID);
            _shippingOrderService.CreateOrderDetailsNew(orderDetailDTOs);
        }
    }
}
