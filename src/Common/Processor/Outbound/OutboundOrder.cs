/*
 * Wraps one shipping order and lazily loads its order details and pick details, optionally limited
 * to a set of line ids. The same file holds two processors that split allocated pick rows or
 * stockup rows into a remainder and an EA-pack part. An Init overload must run before Details or
 * PickDetails are read, since both queries use the loaded order's id. Init clears both caches, so
 * each list is queried at most once per Init, and later database changes appear only after Init
 * runs again.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public partial class OutboundOrder : IOutboundOrder
    {
        protected IWmsWorkContext _unity;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        private shipping_order _order;
        private List<shipping_pick_detail> _pickdetails;
        private List<shipping_order_detail> _details;
        /// <summary>
        /// Line ids that filter both lists; null means every line of the order.
        /// </summary>
        private List<decimal> lineids;

        public OutboundOrder(IWmsWorkContext unity)
        {
            _unity = unity;
            InitByUnity();
        }

        private void InitByUnity()
        {
            // Every load in this class goes through this repository.
            _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
        }

        public shipping_order Order
        {
            get
            {
                return _order;
            }
        }

        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                // Queried on first access and then cached; PickDetails match lines on
                // ORDER_LINE_ID, Details on LINE_ID.
                if (_pickdetails == null)
                {
                    if (lineids == null)
                    {
                        _pickdetails = _repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID, true, false);
                    }
                    else
                    {
                        _pickdetails = _repo.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID && lineids.Contains(q.ORDER_LINE_ID.Value), true, false);
                    }
                }
                return _pickdetails;
            }
        }

        public List<shipping_order_detail> Details
        {
            get
            {
                if (_details == null)
                {
                    if (lineids == null)
                    {
                        _details = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID, true, false);
                    }
                    else
                    {
                        _details = _repo.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID && lineids.Contains(q.LINE_ID), true, false);
                    }
                }
                return _details;
            }
        }

        public void Init(string shippingOrderId, List<decimal> lineids)
        {
            // Init(order) runs first and clears the caches. lineids is set afterwards, which still
            // applies because loading waits until first access.
            Init(_repo.GetByID<shipping_order>(shippingOrderId));
            this.lineids = lineids;
        }

        public void Init(string shippingOrderId)
        {
            // Cleared first so an earlier filter does not carry over; Init(shipping_order) on its
            // own leaves lineids as it was.
            this.lineids = null;
            Init(_repo.GetByID<shipping_order>(shippingOrderId));
        }

        public void Init(shipping_order order)
        {
            _order = order;
            _pickdetails = null;
            _details = null;
        }

        public bool IsCreateByOms()
        {
            // True only for a loaded order whose ORDER_FROM_SC is exactly "FromOms".
            return _order != null && _order.ORDER_FROM_SC.Equals("FromOms");
        }

        /// <summary>
        /// 检测是否有返架数据
        /// </summary>
        /// <returns></returns>
        public List<shipping_pick_detail> CheckRenturnCancel()
        {
            // Lists reviewed pick rows whose allocated plus picked plus shipped quantity exceeds
            // the reviewed quantity. For example, reviewed 5 with picked 8 is listed; reviewed 5
            // with picked 5 is not.
            return PickDetails.Where(w => w.REVIEWED_QTY > 0 && (w.ALLOCATED_QTY + w.PICKED_QTY + w.SHIPPED_QTY) > w.REVIEWED_QTY).ToList();
        }
    }

    /// <summary>
    /// Sku加外包装，拆分拣货量
    /// </summary>
    public class ShippingPickDetailSplitWholePackSplitProcess : DefaultAllocateSplitWholePackSplitProcess, IShippingPickDetailSplitProcess
    {
        public ShippingPickDetailSplitWholePackSplitProcess(SCM.WMS7.Service.Common.Cache.CacheSysSetting cacheSysSetting, SCM.WMS7.Service.IService.ISkuPackService skuPackService)
          : base(cacheSysSetting, skuPackService)
        {

        }

        public List<DTO.Query.ShippingPickDetailQueryDTO> Split(shipping_order_detail detail, List<DTO.Query.ShippingPickDetailQueryDTO> picks)
        {
            // The list is returned untouched when whole-pack splitting is off or the detail needs
            // no split. Otherwise the same list is changed in place and returned.
            if (!IsSplitByWholePack)
            {
                return picks;
            }

            Init(detail);

            if (!IsNeedSplit(detail))
            {
                return picks;
            }

            // Split parts are gathered separately and appended after the loop, because adding to
            // picks while enumerating it would throw.
            List<DTO.Query.ShippingPickDetailQueryDTO> splitPicks = new List<DTO.Query.ShippingPickDetailQueryDTO>();
            foreach (var pick in picks)
            {
                if (IsNeedSplit(detail.UOM_ID, pick.ALLOCATED_QTY ?? 0))
                {
                    // A null ALLOCATED_QTY counts as 0. If the split quantity for 25 allocated is
                    // 5, the row keeps 20 and a new row takes 5.
                    var splitQty = GetSplitQty(detail.UOM_ID, pick.ALLOCATED_QTY ?? 0);
                    pick.ALLOCATED_QTY = pick.ALLOCATED_QTY - splitQty;
                    Split(splitPicks, pick, splitQty);
                }
            }

            picks.AddRange(splitPicks);
            // Rows whose whole quantity moved into a split part now hold 0 and are dropped; rows
            // with a null quantity stay.
            picks.RemoveAll(n => n.ALLOCATED_QTY == 0);
            return picks;
        }

        private void Split(List<DTO.Query.ShippingPickDetailQueryDTO> splitPicks,
            DTO.Query.ShippingPickDetailQueryDTO pick, decimal splitQty)
        {
            // Maps every field into a new DTO, then overrides the quantity and switches the unit
            // and pack size to the EA pack from skuPackService.
            var p = WmsAutoMapper.Mapper.Map<DTO.Query.ShippingPickDetailQueryDTO,
                DTO.Query.ShippingPickDetailQueryDTO>(pick, new DTO.Query.ShippingPickDetailQueryDTO());
            p.ALLOCATED_QTY = splitQty;
            p.UOM_ID = skuPackService.EAPack.UOM_ID;
            p.PACK_QTY = skuPackService.EAPack.PACK_QTY.GetValueOrDefault();
            splitPicks.Add(p);
        }
    }

    /// <summary>
    /// Sku加外包装，拆分拣货量
    /// </summary>
    public class ShippingStockupDetailSplitWholePackSplitProcess : DefaultAllocateSplitWholePackSplitProcess, IShippingStockupSplitProcess
    {
        public ShippingStockupDetailSplitWholePackSplitProcess(SCM.WMS7.Service.Common.Cache.CacheSysSetting cacheSysSetting, SCM.WMS7.Service.IService.ISkuPackService skuPackService)
          : base(cacheSysSetting, skuPackService)
        {

        }

        public List<DTO.Query.ShippingStockupDetailQueryDTO> Split(shipping_order_detail detail, List<DTO.Query.ShippingStockupDetailQueryDTO> stockups)
        {
            // Follows the same flow as the pick version, applied to STOCKUP_QTY.
            if (!IsSplitByWholePack)
            {
                return stockups;
            }

            Init(detail);

            if (!IsNeedSplit(detail))
            {
                return stockups;
            }

            List<DTO.Query.ShippingStockupDetailQueryDTO> splitPicks = new List<DTO.Query.ShippingStockupDetailQueryDTO>();
            foreach (var pick in stockups)
            {
                if (IsNeedSplit(detail.UOM_ID, pick.STOCKUP_QTY ?? 0))
                {
                    var splitQty = GetSplitQty(detail.UOM_ID, pick.STOCKUP_QTY ?? 0);
                    pick.STOCKUP_QTY = pick.STOCKUP_QTY - splitQty;
                    Split(splitPicks, pick, splitQty);
                }
            }

            stockups.AddRange(splitPicks);
            stockups.RemoveAll(n => n.STOCKUP_QTY == 0);
            return stockups;
        }

        private void Split(List<DTO.Query.ShippingStockupDetailQueryDTO> splitPicks,
            DTO.Query.ShippingStockupDetailQueryDTO pick, decimal splitQty)
        {
            // The copy gets the split part as STOCKUP_QTY and is then moved to the EA pack unit.
            var p = WmsAutoMapper.Mapper.Map<DTO.Query.ShippingStockupDetailQueryDTO,
                DTO.Query.ShippingStockupDetailQueryDTO>(pick, new DTO.Query.ShippingStockupDetailQueryDTO());
            p.STOCKUP_QTY = splitQty;
            ConvertEaPack(p);
            splitPicks.Add(p);
        }

        private void ConvertEaPack(DTO.Query.ShippingStockupDetailQueryDTO splitPick)
        {
            splitPick.UOM_ID = skuPackService.EAPack.UOM_ID;
            splitPick.PACK_QTY = skuPackService.EAPack.PACK_QTY.GetValueOrDefault();
        }
    }
}
