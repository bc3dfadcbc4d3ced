/*
 * Saves a shipping order built from edit DTOs. The head, transport, trade partner and UDF records
 * are each mapped from the same order DTO, filled by BaseService.AutoFillModelData and inserted
 * through _repo. Each detail line is then mapped and inserted the same way, followed by the given
 * process and its process list. A single Commit comes after all of them, and the mapped head,
 * transport and trade partner go back through the ref parameters.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.Model.Models;
    using System.Collections.Generic;

    public partial class InboundToOuntBoundProcessor
    {
        /// <summary>
        /// 保存出库单: the order (head, transport, trade partner, UDF), its lines, process and process list inserted
        /// and committed in the open transaction, as InboundToOuntBoundProcessor2.Save does; hands back the saved
        /// head, trade partner and transport and returns the saved lines for the allocation that follows.
        /// </summary>
        private List<shipping_order_detail> Save(ShippingOrderEditDTO shippingOrder, List<ShippingOrderDetailEditDTO> shippingOrderDetails, shipping_process shippingProcess,
            List<shipping_process_list> shippingProcessList, ref shipping_order so, ref shipping_trade_partner stp, ref shipping_transport st)
        {
            // Resolved once from _unity and used to fill every entity before its insert.
            var baseService = _unity.Resolve<BaseService>();
            so = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_order>(shippingOrder);
            baseService.AutoFillModelData(so);
            _repo.Insert(so);
            st = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_transport>(shippingOrder);
            baseService.AutoFillModelData(st);
            _repo.Insert(st);
            stp = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_trade_partner>(shippingOrder);
            baseService.AutoFillModelData(stp);
            _repo.Insert(stp);
            var udf = WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_udf>(shippingOrder);
            baseService.AutoFillModelData(udf);
            _repo.Insert(udf);
            // Lines stay in input order. An empty detail list returns an empty list, but the head
            // and the process records are still inserted.
            var details = new List<shipping_order_detail>();
            foreach (var detailDto in shippingOrderDetails)
            {
                var detail = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(detailDto);
                baseService.AutoFillModelData(detail);
                _repo.Insert(detail);
                details.Add(detail);
            }
            // The process records arrive as entities, so they are filled in place rather than
            // mapped from a DTO.
            baseService.AutoFillModelData(shippingProcess);
            _repo.Insert(shippingProcess);
            foreach (var process in shippingProcessList)
            {
                baseService.AutoFillModelData(process);
                _repo.Insert(process);
            }
            // Called once, after every insert above, so the head, lines and process are committed
            // together.
            _unitOfWork.Commit(true);
            return details;
        }
    }
}
