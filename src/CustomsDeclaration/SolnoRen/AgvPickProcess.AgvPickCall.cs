using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Upload.RedisWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class AgvPickProcess
    {
        public AgvPickProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _dbContext = _unitOfWorkWrap.UnitOfWork.DataContext;
            _deviceTaskService = unity.Resolve<DeviceTaskAppService>();
            _shippingRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _ownerInfo = unity.Resolve<CacheOwnerInfo>();
            _shippingContainerService = unity.Resolve<IShippingContainerServiceNew>();
        }

        /// <summary>
        /// Calls, per order, the pallet of the sibling order's open shipping container (ShippingContainerId, as
        /// GetAgvOrders matched it) out from its location to the order's staging area (OrderFeederCallOut with the
        /// given options); all tasks are saved together.
        /// </summary>
        public void AgvPickCall()
        {
            _unitOfWorkWrap.ProhibitCommit();
            foreach (var pickDetail in _agvPickDetails)
            {
                shipping_container shippingContainer = _repo.GetByID<shipping_container>(pickDetail.ShippingContainerId);
                CheckShippingContainerExit(pickDetail.ShipingOrderId, shippingContainer);
                container container = GetContainers(new List<string> { shippingContainer.LPN_NO }).FirstOrDefault();
                CheckContainerExit(shippingContainer.SHIPPING_CONTAINER_ID, container);
                _shippingRelatedData.Register(pickDetail.ShipingOrderId);
                shipping_order order = _shippingRelatedData.GetOrder();
                _deviceTaskService.CreateLpnDeviceTask(
                    new DeviceLpnTaskDTO { ORDER_ID = order.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID },
                    new List<DeviceLpnTaskDetailDTO> { new DeviceLpnTaskDetailDTO { ORDER_ID = order.SHIPPING_ORDER_ID, LPN_ID = container.CONTAINER_ID, LOC = container.CONTAINER_LOCATION, TO_LOC = pickDetail.PlaceStagingArea } },
                    new DeviceInteractiveTaskRequestDTO { Operation = LpnDeviceInteractiveTask.Operate.OrderFeederCallOut.ToString(), Options = _options });
            }
            _unitOfWorkWrap.ResetCommit();
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 拣货推荐: the SKU still to sort on the source LPN (GetSkuInfo) and, per order, the quantity of it to take
        /// there - the picked but unpacked quantity on the LPN for sorting-area orders, the stocked-up quantity not
        /// yet picked for reclamation-area orders.
        /// </summary>
        public object GetAgvPickData()
        {
            sku sku = GetSkuInfo();
            return _agvPickDetails.Select(x => new
            {
                x.ShipingOrderId,
                x.OrderArea,
                x.PlaceStagingArea,
                x.ShippingContainerId,
                x.ToLpn,
                LPN_ID = _lpn,
                sku.OWNER_ID,
                sku.SKU_ID,
                sku.SKU_NAME,
                QTY = x.OrderArea == OrderArea.Sorting
                    ? _shippingRelatedData.Picks.Where(p => p.SHIPPING_ORDER_ID == x.ShipingOrderId && p.TO_LPN_ID == _lpn && p.SKU_ID == sku.SKU_ID && IsNotPackContainer(p)).Sum(p => CommonMethod.GetDecReduce(p.PICKED_QTY, p.SOWING_QTY))
                    : _shippingRelatedData.Stocks.Where(s => s.SHIPPING_ORDER_ID == x.ShipingOrderId && s.LPN_ID == _lpn && s.SKU_ID == sku.SKU_ID).Sum(s => CommonMethod.GetDecReduce(s.STOCKUP_QTY, s.PICKED_QTY))
            }).ToList();
        }

        /// <summary>
        /// 检测数据: what the confirm works on for the LPN and SKU - per reclamation-area order the stock-up lines
        /// still to pick (StockDetailDic), per sorting-area order the picks still to pack (PickDetailDic); throws
        /// when neither holds anything.
        /// </summary>
        public void LoadAgvConfirmProcessData()
        {
            List<string> sortingOrderIds = _agvPickDetails.Where(x => x.OrderArea == OrderArea.Sorting).Select(x => x.ShipingOrderId).ToList();
            List<string> reclamationOrderIds = _agvPickDetails.Where(x => x.OrderArea == OrderArea.Reclamation).Select(x => x.ShipingOrderId).ToList();
            StockDetailDic = _shippingRelatedData.Stocks
                .Where(x => reclamationOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.LPN_ID == _lpn && x.SKU_ID == _skuId && CommonMethod.GetDecReduce(x.STOCKUP_QTY, x.PICKED_QTY) > 0)
                .GroupBy(x => x.SHIPPING_ORDER_ID)
                .ToDictionary(g => g.Key, g => g.ToList());
            PickDetailDic = _shippingRelatedData.Picks
                .Where(x => sortingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.TO_LPN_ID == _lpn && x.SKU_ID == _skuId && IsNotPackContainer(x))
                .GroupBy(x => x.SHIPPING_ORDER_ID)
                .ToDictionary(g => g.Key, g => g.ToList());
            if (!StockDetailDic.Any() && !PickDetailDic.Any())
            {
                throw new BusinessException($"来源托盘号{_lpn}未匹配到未分拣的货品");
            }
        }

        /// <summary>
        /// The detail lines of the selected orders that carry an order area (SOD_UDF15), the value GetAgvOrders reads.
        /// </summary>
        private List<v_shipping_detail_list> FilterAndGetDetails()
        {
            return _repo.GetByQuery<v_shipping_detail_list>(x => _orderIds.Contains(x.SHIPPING_ORDER_ID) && x.SOD_UDF15 != null && x.SOD_UDF15 != "", true, true);
        }

        /// <summary>
        /// A pick not yet (fully) packed into a shipping container: sown quantity below picked quantity, as the
        /// confirm selects its picks.
        /// </summary>
        private bool IsNotPackContainer(shipping_pick_detail pick)
        {
            return pick.SOWING_QTY < pick.PICKED_QTY.GetValueOrDefault();
        }

        /// <summary>
        /// The consolidation spots, tracked so a claimed spot is saved; a spot is free when its status is
        /// Available (the status the feeder call-out completion gives a released spot).
        /// </summary>
        private List<LocConvergeInfo> GetLocConvergeInfos()
        {
            return _dbContext.location_converge.ToList()
                .Select(x => new LocConvergeInfo { LocConverge = x, IsEnable = x.LOC_CONVERGE_STATUS == (int)SCM.WMS7.DTO.Enum.CommonStatus.Available })
                .ToList();
        }
    }
}
