/*
 * Picks the shipping orders that a device may handle and drives the device tasks for them.
 * GetAgvOrders keeps an order only if another picked order in area "E" shares its external order
 * id and has an open shipping container, then sorts the kept orders by wave and wave-template
 * rotation. LpnSortingCompletedProcess and AgvPickCompleted turn per-order pick details into LPN
 * device tasks. IsAllOrdersCompleted reports whether every order is marked sorted. Callers set
 * state through Init, SetVOrders, SetDeviceInteractiveTaskOptions and SetContainer before calling
 * the process methods, which read it and batch their writes into one final Commit.
 */
using Autofac;
using AutoMapper;
using Quantum.Applications.AutoMapper;
using Quantum.Applications.Base;
using Quantum.Applications.Core;
using Quantum.Applications.Core.Membership;
using Quantum.Applications.Core.MultiTenant;
using Quantum.Applications.Libraray;
using Quantum.Applications.Libraray.Organization;
using Quantum.Applications.System;
using Quantum.Dtos;
using Quantum.EntityFramework;
using Quantum.EntityFramework.Repository;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.MapperEx;
using Quantum.Framework.EFDbPool;
using Quantum.Framework.GreenChannel;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.Common;
using Quantum.Framework.Infrastructure.CSRedis.Service;
using Quantum.Framework.Log;
using Quantum.Framework.WebApp;
using SCM.Contract.WabApi.Model;
using SCM.Contract.WebApi;
using SCM.Contract.WebApi.Message;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Page;
using SCM.WMS7.DTO.Page.Cross;
using SCM.WMS7.DTO.POCO;
using SCM.WMS7.DTO.Upload;
using SCM.WMS7.DTO.Upload.MultilDatabase;
using SCM.WMS7.DTO.Upload.RedisWork;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.ExWork.CommonWork;
using SCM.WMS7.Service.ExWork.ExceptionHandle.GeneralExceptionHandle;
using SCM.WMS7.Service.ExWork.ExWork.StorageRedisWork;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Others.Himall;
using SCM.WMS7.Service.Others.PrintOutApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class AgvPickProcess : IShippingStockupDetailExtra
    {
        private IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private scmwmsContext _dbContext;
        private DeviceTaskAppService _deviceTaskService;
        private CacheShippingOrderRelatedData _shippingRelatedData;
        private CacheOwnerInfo _ownerInfo;
        private IShippingContainerServiceNew _shippingContainerService;

        /// <summary>
        /// Narrowed by GetAgvOrders to the orders it keeps, so later calls on the same instance see
        /// only those ids.
        /// </summary>
        private List<string> _orderIds;
        /// <summary>
        /// Never null after Init; each entry names one order (ShipingOrderId), its area and, where
        /// used, its target LPN and shipping container.
        /// </summary>
        private List<AgvPickDTO> _agvPickDetails;
        /// <summary>
        /// Serves as both input and output of GetAgvOrders, which removes entries in place and then
        /// replaces the list.
        /// </summary>
        private List<v_shipping_list> _vOrders;
        private DeviceInteractiveTaskOptions _options;
        /// <summary>
        /// Source tray (LPN) whose sorting just finished; it filters pick details and inventory in
        /// LpnSortingCompletedProcess and GetSkuInfo.
        /// </summary>
        private string _lpn;
        private string _skuId;

        private DTO_LOGIN_USER_INFO LoginUser => Utility.GetLoginUser();
        /// <summary>
        /// Always null: this extra strategy supplies no inventory assigner.
        /// </summary>
        public IAssignInv AssignInv => null;
        public Dictionary<string, List<shipping_stockup_detail>> StockDetailDic;
        public Dictionary<string, List<shipping_pick_detail>> PickDetailDic;

        /// <summary>
        /// A null detail list becomes empty, so the per-detail loops in the process methods then do
        /// nothing.
        /// </summary>
        public void Init(List<string> orderIds, List<AgvPickDTO> AgvPickDetails = null, string lpn = null, string skuId = null)
        {
            _orderIds = orderIds;
            _agvPickDetails = AgvPickDetails ?? new List<AgvPickDTO>();
            _lpn = lpn;
            _skuId = skuId;
        }
        /// <summary>
        /// A null list becomes empty, so GetAgvOrders can iterate it without a null check.
        /// </summary>
        public void SetVOrders(List<v_shipping_list> Vorders)
        {
            _vOrders = Vorders ?? new List<v_shipping_list>();
        }
        public void SetDeviceInteractiveTaskOptions(DeviceInteractiveTaskOptions Options)
        {
            _options = Options;
        }

        /// <summary>
        /// Each order id that has a detail row must also be present in _vOrders, because the loop
        /// reads the matched order's status without checking it for null.
        /// </summary>
        public List<v_shipping_list> GetAgvOrders()
        {
            List<v_shipping_detail_list> details = FilterAndGetDetails();
            List<v_shipping_list> exShippingOrders = GetExterOrders();
            // The sibling "E" orders are the only source of shipping containers, so without any of
            // them no order could qualify.
            if (exShippingOrders.Count == 0)
            {
                throw new BusinessException("未查找到E区具有相同外部单号的拣货完成的出库单");
            }
            List<ShippingContainerInfo> shippingContainers = GetShippingContainerInfos(exShippingOrders);
            if (shippingContainers.Count == 0)
            {
                throw new BusinessException("未获取到订单对应的发货容器");
            }
            // New or part-picked orders qualify only in the reclamation area, while fully picked
            // orders qualify in any area.
            List<int> statusList = new List<int> { OrderStatus.New, OrderStatus.PartPicked };
            foreach (string orderId in _orderIds)
            {
                v_shipping_list order = _vOrders.FirstOrDefault(x => x.SHIPPING_ORDER_ID == orderId);

                v_shipping_detail_list detail = details.FirstOrDefault(x => x.SHIPPING_ORDER_ID == orderId);
                // An order without a detail row is neither tagged nor removed here, so it survives
                // the filter below only if SO_UDF19 and SO_UDF20 were already filled.
                if (detail == null)
                {
                    continue;
                }
                // Example: a PartPicked order whose detail area is Reclamation is tagged, and the
                // same order with a Sorting area is removed from _vOrders.
                if (order.ORDER_STATUS_SC.Equals(OrderStatus.Picked) || (statusList.Contains(order.ORDER_STATUS_SC) && detail.SOD_UDF15.Equals(OrderArea.Reclamation)))
                {
                    // SO_UDF19 carries the order's area and SO_UDF20 the shipping container of the
                    // sibling order with the same external id.
                    order.SO_UDF19 = detail.SOD_UDF15;
                    v_shipping_list exShippingOrder = exShippingOrders.FirstOrDefault(x => x.EXTERNAL_ORDER_ID == order.EXTERNAL_ORDER_ID && x.SHIPPING_ORDER_ID != order.SHIPPING_ORDER_ID);
                    if (exShippingOrder != null)
                    {
                        order.SO_UDF20 = shippingContainers.FirstOrDefault(x => x.SHIPPING_ORDER_ID == exShippingOrder.SHIPPING_ORDER_ID)?.SHIPPING_CONTAINER_ID;
                    }
                }
                else
                {
                    // Removal is safe because the loop iterates _orderIds, not _vOrders.
                    _vOrders.Remove(order);
                }
            }

            // Orders tagged with an area but whose sibling has no open container still lack
            // SO_UDF20 and are dropped here.
            _vOrders = _vOrders.Where(x => x.SO_UDF19.IsNotNullOrEmpty() && x.SO_UDF20.IsNotNullOrEmpty()).ToList();
            // Rebuilt so later calls work only on the orders that qualified.
            _orderIds = _vOrders.Select(x => x.SHIPPING_ORDER_ID).ToList();
            if (_orderIds.Count == 0)
            {
                return new List<v_shipping_list>();
            }

            // GetWaveTemplateRotations must run before the sort below, because GetPageInfo reads
            // the _waveRotations it fills.
            List<wave> waves = GetWave();
            List<string> waveTemplates = waves.Select(x => x.WAVE_TEMPLATE_ID).Distinct().ToList();
            GetWaveTemplateRotations(waveTemplates);

            // 需要根据订单列表排序模板
            return _vOrders.Join(waves, shipingOrder => shipingOrder.WAVE_ID, wave => wave.WAVE_ID, (shipingOrder, wave) => new { shipingOrder, wave })
                .OrderBy(a => a.wave.CREATED_DATE)
                .Select(a => a.shipingOrder)
                .ToList()
                .GroupBy(x => x.WAVE_ID)
                .SelectMany(y =>
                {
                    // The inner join drops orders whose wave was not found. Grouping after the
                    // date sort keeps waves in order of creation. Each group holds one wave's
                    // orders, re-sorted by that wave's template rotation fields when it has any.
                    List<v_shipping_list> orders = y.ToList();
                    PageInfo pageInfo = GetPageInfo(waves.FirstOrDefault(z => z.WAVE_ID == y.Key)?.WAVE_TEMPLATE_ID);
                    if (pageInfo != null)
                    {
                        List<PageInfo> pageInfos = CommonMethod.SplitSortField(pageInfo);
                        orders = CommonMethod.OrderByType(orders, pageInfos);
                    }

                    return orders;
                }).ToList();
        }

        public bool IsAllPickComplete => _isAllPickComplete;
        private bool _isAllPickComplete;
        private container _container;

        /// <summary>
        /// The container's location and CONTAINER_UDF1 become the from and to locations of the
        /// feeder move task. A null container gives null locations.
        /// </summary>
        public void SetContainer(container Container)
        {
            _container = Container;
        }

        /// <summary>
        /// 智能料箱拣选软件托盘拣选完成调用
        /// </summary>
        /// <returns></returns>
        public List<AgvPickDTO> LpnSortingCompletedProcess()
        {
            // Collects the details whose order is fully picked with nothing left outside pack
            // containers, so the caller can treat those orders as finished.
            List<AgvPickDTO> orderCompletedInfos = new List<AgvPickDTO>();
            // Loads the cached order, transport, stockup and pick data for _orderIds once;
            // Register below then selects one order from it.
            _shippingRelatedData.Fill(_orderIds, new List<shipping_order>(), null, null, null, null, new List<shipping_transport>(), null, new List<shipping_stockup_detail>(), null, new List<shipping_pick_detail>(), null, null, null, null, null, null, null, null);

            // Inventory of the source LPN at piece-use locations, read once before the loop and
            // not refreshed inside it.
            var joinData = _dbContext.vinventory_std
                .AsNoTracking()
                .Join(_dbContext.locations.AsNoTracking(), inventory => inventory.LOC, location => location.LOC, (inventory, location) => new { inventory, location })
                .Where(h => h.inventory.LPN_ID == _lpn && h.location.LOC_USAGE_SC == "PieceLoc")
                .Select(h => new { h.inventory.LOC, h.inventory.INV_QTY })
                .ToList();
            // An order counts as complete when no stockup line has more stocked-up than picked
            // quantity and no pick detail is still outside a pack container.
            Func<List<shipping_stockup_detail>, List<shipping_pick_detail>, bool> isOrderPickComplete = (stockDetails, pickDetails) =>
            {
                return !stockDetails.Any(x => x.STOCKUP_QTY > x.PICKED_QTY) && !pickDetails.Any(x => IsNotPackContainer(x));
            };
            // Becomes true once the empty piece locations have been held, so the Hold update runs
            // at most once per call.
            bool isFirst = false;

            // Commits stay held back during the loop. The calls after it lift the hold and commit
            // the location and task changes together.
            _unitOfWorkWrap.ProhibitCommit();
            foreach (var pickCompterInfo in _agvPickDetails)
            {
                bool isInvoke = false;
                _shippingRelatedData.Register(pickCompterInfo.ShipingOrderId);
                shipping_order order = _shippingRelatedData.GetOrder();
                DeviceLpnTaskDetailDTO deviceLpnTaskDetailDTO = new DeviceLpnTaskDetailDTO { LPN_ID = _lpn };
                DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequestDTO = new DeviceInteractiveTaskRequestDTO { Options = _options };
                // Sorting orders move the inventory feeder once the order is picked and nothing
                // for this LPN is left unpacked.
                if (pickCompterInfo.OrderArea == OrderArea.Sorting)
                {
                    List<shipping_pick_detail> pickDetails = _shippingRelatedData.GetPicks(x => x.TO_LPN_ID == _lpn);
                    if (order.ORDER_STATUS_SC == OrderStatus.Picked && !pickDetails.Any(x => x.TO_LPN_ID == _lpn && IsNotPackContainer(x)))
                    {
                        isInvoke = true;
                        deviceInteractiveTaskRequestDTO.Operation = LpnDeviceInteractiveTask.Operate.InvFeederMove.ToString();
                        deviceLpnTaskDetailDTO.LOC = _container?.CONTAINER_LOCATION;
                        deviceLpnTaskDetailDTO.TO_LOC = _container?.CONTAINER_UDF1;
                    }
                }
                else
                {
                    // Other areas send the whole LPN back to a location, using the from and to
                    // locations stored on the first stockup line.
                    List<shipping_stockup_detail> stockDetails = _shippingRelatedData.GetStockupDetails();
                    var StockLineIds = stockDetails.Select(x => x.LINE_ID);
                    List<shipping_pick_detail> pickDetails = _shippingRelatedData.GetPicks(x => x.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && StockLineIds.Contains(x.STOCKUP_LINE_ID.Value));
                    bool isComplete = isOrderPickComplete(stockDetails, pickDetails);
                    if (isComplete)
                    {
                        isInvoke = true;
                        deviceInteractiveTaskRequestDTO.Operation = LpnDeviceInteractiveTask.Operate.WholeLpnBackLoc.ToString();
                        deviceLpnTaskDetailDTO.LOC = stockDetails.FirstOrDefault().SSD_UDF10;
                        deviceLpnTaskDetailDTO.TO_LOC = stockDetails.FirstOrDefault().SSD_UDF9;
                        if (!isFirst)
                        {
                            // Example: rows (L1, 0) and (L2, 0) sum to 0, so L1 and L2 are set to
                            // "Hold". A row with quantity 3 leaves both untouched.
                            if (joinData.Sum(x => x.INV_QTY) == 0)
                            {
                                List<string> locs = joinData.Select(x => x.LOC).Distinct().ToList();
                                if (locs != null && locs.Any())
                                {
                                    _repo.GetByIDs<location>(x => x.LOC, locs, false).ForEach(l => l.STATUS = "Hold");
                                }
                                isFirst = true;
                            }
                        } 
                    }
                }

                // At most one device task is created per detail, carrying this order's id and
                // external id.
                if (isInvoke)
                {
                    _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO() { ORDER_ID = order.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID }, new List<DeviceLpnTaskDetailDTO> { deviceLpnTaskDetailDTO }, deviceInteractiveTaskRequestDTO);
                }

                // Checked whether or not a task was created, and over all picks of the registered
                // order, not only those on this LPN.
                if (order.ORDER_STATUS_SC == OrderStatus.Picked && !_shippingRelatedData.GetPicks().Any(x => IsNotPackContainer(x)))
                {
                    orderCompletedInfos.Add(pickCompterInfo);
                }
            }
            _unitOfWorkWrap.ResetCommit();
            _unitOfWorkWrap.Commit();

            return orderCompletedInfos;
        }

        public void AgvPickCompleted()
        {
            // Each converge location found here is handed out at most once in this call, because
            // taking one sets IsEnable to false.
            List<LocConvergeInfo> locConvergeInfos = GetLocConvergeInfos();
            // One request object is shared by every detail. Operation is cleared for each detail,
            // so a detail whose SO_UDF1 matches neither branch creates no task.
            var deviceInteractiveTaskRequestDTO = new DeviceInteractiveTaskRequestDTO
            {
                Options = new DeviceInteractiveTaskOptions { DetailUdf = new UDFSettingDTO { UDF2 = "4", UDF3 = "F" } }
            };


            _unitOfWorkWrap.ProhibitCommit();
            foreach (var pickCompterInfo in _agvPickDetails)
            {
                // A missing target LPN or container aborts the call before the commit below runs.
                if (string.IsNullOrEmpty(pickCompterInfo.ToLpn))
                {
                    throw new BusinessException("目标LPN为空");
                }
                container container = _repo.GetByID<container>(pickCompterInfo.ToLpn);
                if (container == null)
                {
                    throw new BusinessException($"LPN{pickCompterInfo.ToLpn}对应容器为空");
                }
                DeviceLpnTaskDetailDTO deviceLpnTaskDetailDTO = new DeviceLpnTaskDetailDTO { LPN_ID = pickCompterInfo.ToLpn, LOC = container.CONTAINER_LOCATION };
                _shippingRelatedData.Register(pickCompterInfo.ShipingOrderId);
                v_shipping_list order = _shippingRelatedData.GetVOrder();
                // Marks the order's transport as sorted; IsAllOrdersCompleted checks this exact
                // VOYAGE value.
                _shippingRelatedData.GetTransport().VOYAGE = "已分拣";
                deviceInteractiveTaskRequestDTO.Operation = null;
                // SO_UDF1 "1" ships the LPN by car to the location in SO_UDF2, and "0" moves it by
                // car to a free converge location.
                if (order.SO_UDF1 == "1")
                {
                    deviceInteractiveTaskRequestDTO.Operation = LpnDeviceInteractiveTask.Operate.CarShipping.ToString();
                    // UDF1 is rewritten on the shared options for each detail, while UDF2 and UDF3
                    // keep the values set above.
                    deviceInteractiveTaskRequestDTO.Options.DetailUdf.UDF1 = "COT002";
                    deviceLpnTaskDetailDTO.TO_LOC = order.SO_UDF2;
                }
                else if (order.SO_UDF1 == "0")
                {
                    LocConvergeInfo locConvergeInfo = locConvergeInfos.FirstOrDefault(x => x.IsEnable);
                    if (locConvergeInfo == null)
                    {
                        throw new BusinessException("未查找到符合条件的集货位或集货位不足");
                    }
                    // Example: two "0" orders with one enabled converge location: the first takes
                    // it and sets status 30, and the second throws.
                    locConvergeInfo.IsEnable = false;
                    locConvergeInfo.LocConverge.LOC_CONVERGE_STATUS = 30;
                    deviceInteractiveTaskRequestDTO.Operation = LpnDeviceInteractiveTask.Operate.CarMove.ToString();
                    deviceInteractiveTaskRequestDTO.Options.DetailUdf.UDF1 = "CMV001";
                    deviceLpnTaskDetailDTO.TO_LOC = locConvergeInfo.LocConverge.LOC_CONVERGE;
                }
                if (!string.IsNullOrEmpty(deviceInteractiveTaskRequestDTO.Operation))
                {
                    _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO() { ORDER_ID = order.SHIPPING_ORDER_ID, EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID }, new List<DeviceLpnTaskDetailDTO> { deviceLpnTaskDetailDTO }, deviceInteractiveTaskRequestDTO);
                }
            }
            _unitOfWorkWrap.ResetCommit();
            _unitOfWorkWrap.Commit();
        }

        /// <summary>
        /// Returns "Y" or "N" as a string. With no order ids or no matching rows, Any is false and
        /// the result is "Y".
        /// </summary>
        public string IsAllOrdersCompleted()
        {
            string isAll = "Y";
            List<v_shipping_list> orders = _repo.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, _orderIds, true);
            if (orders.Any(x => x.VOYAGE != "已分拣"))
            {
                isAll = "N";
            }
            return isAll;
        }

        /// <summary>
        /// Finds other orders that share an external id with the current ones, are in area "E"
        /// (SO_UDF11), are picked, and are not among the current ids.
        /// </summary>
        private List<v_shipping_list> GetExterOrders()
        {
            List<string> exOrderIds = _vOrders.Where(x => _orderIds.Contains(x.SHIPPING_ORDER_ID)).Select(x => x.EXTERNAL_ORDER_ID).ToList();
            return _repo.GetByQuery<v_shipping_list>(x => exOrderIds.Contains(x.EXTERNAL_ORDER_ID) && x.SO_UDF11 == "E" && x.ORDER_STATUS_SC == OrderStatus.Picked && !_orderIds.Contains(x.SHIPPING_ORDER_ID), true, true);
        }

        /// <summary>
        /// Maps the given orders to shipping containers with status 10 through their pick details
        /// that have a positive sowing quantity.
        /// </summary>
        private List<ShippingContainerInfo> GetShippingContainerInfos(List<v_shipping_list> exShippingOrders)
        {
            List<string> exShippingOrderIds = exShippingOrders.Select(x => x.SHIPPING_ORDER_ID).ToList();
            List<shipping_pick_detail> pickDetails = _repo.GetByQuery<shipping_pick_detail>(x => exShippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.SOWING_QTY > 0, true, true);
            List<string> pickIds = pickDetails.Select(x => x.PICK_ID).ToList();

            List<ShippingContainerInfo> result = _dbContext.shipping_container_detail.AsNoTracking()
                .Join(_dbContext.shipping_container.AsNoTracking(), condetail => condetail.SHIPPING_CONTAINER_ID, con => con.SHIPPING_CONTAINER_ID, (condetail, con) => new { condetail, con })
                .Where(h => pickIds.Contains(h.condetail.PICK_ID) && h.con.STATUS == 10)
                .Select(h => new ShippingContainerInfo
                {
                    PICK_ID = h.condetail.PICK_ID,
                    SHIPPING_CONTAINER_ID = h.condetail.SHIPPING_CONTAINER_ID,
                    STATUS = h.con.STATUS.Value,
                    LPN_NO = h.con.LPN_NO
                })
                .ToList();
            if (result == null || !result.Any())
            {
                return new List<ShippingContainerInfo>();
            }

            // Every result row came from a PICK_ID in pickDetails, so the lookup finds a match and
            // fills in the order id the join could not carry.
            result.ForEach(s => s.SHIPPING_ORDER_ID = pickDetails.FirstOrDefault(x => x.PICK_ID == s.PICK_ID).SHIPPING_ORDER_ID);
            return result;
        }

        /// <summary>
        /// Loads the waves of the orders still in _vOrders.
        /// </summary>
        private List<wave> GetWave()
        {
            List<string> waveTemplates = _vOrders.Select(x => x.WAVE_ID).ToList();
            return _repo.GetByIDs<wave>(x => x.WAVE_ID, waveTemplates, true);
        }

        private List<wave_template_rotation> _waveRotations;

        private void GetWaveTemplateRotations(List<string> waveTempIds)
        {
            _waveRotations = _repo.GetByQuery<wave_template_rotation>(x => waveTempIds.Contains(x.WAVE_TEMPLATE_ID), true, true);
        }

        /// <summary>
        /// Builds one "field mode," pair per rotation, for example "A ASC,B DESC,". With no
        /// rotations it returns null, and the caller then keeps the wave's order as joined.
        /// </summary>
        private PageInfo GetPageInfo(string waveTempId)
        {
            var rotations = _waveRotations.Where(x => x.WAVE_TEMPLATE_ID == waveTempId);
            if (!rotations.Any())
            {
                return null;
            }
            StringBuilder sortField = new StringBuilder();
            foreach (wave_template_rotation wave_Template_Rotation in rotations)
            {
                sortField.Append($"{wave_Template_Rotation.WAVE_SORT_FIELD} {wave_Template_Rotation.SORT_MODE_SC},");
            }
            return new PageInfo
            {
                SortField = sortField.ToString()
            };
        }

        /// <summary>
        /// Loads containers by id for read-only use.
        /// </summary>
        private List<container> GetContainers(List<string> ContainerIds)
        {
            return _repo.GetByIDs<container>(x => x.CONTAINER_ID, ContainerIds, true);
        }

        /// <summary>
        /// Rejects a missing shipping container, or one without an LPN number, with a business
        /// error naming the order or container.
        /// </summary>
        private void CheckShippingContainerExit(string ShipingOrderId, shipping_container ShippingContainer)
        {
            if (ShippingContainer == null)
            {
                throw new BusinessException($"出库单{ShipingOrderId}相同外部单号的出库单未找到对应的开放状态的发货容器");
            }
            if (string.IsNullOrEmpty(ShippingContainer.LPN_NO))
            {
                throw new BusinessException($"发货容器{ShippingContainer.SHIPPING_CONTAINER_ID}的托盘号字段为空");
            }
        }

        /// <summary>
        /// Rejects a missing container, or one without a location, with a business error.
        /// </summary>
        private void CheckContainerExit(string ShipingContainerId, container Container)
        {
            if (Container == null)
            {
                throw new BusinessException($"发货容器{ShipingContainerId}未匹配到容器");
            }
            if (string.IsNullOrEmpty(Container.CONTAINER_LOCATION))
            {
                throw new BusinessException($"容器{Container.CONTAINER_ID}位置为空");
            }
        }

        /// <summary>
        /// Looks first for an unpacked sorting pick on the source LPN. Otherwise it scans
        /// reclamation stockup lines for one with open quantity and status below 30, or with an
        /// unpacked pick. If neither is found it throws.
        /// </summary>
        private sku GetSkuInfo()
        {
            IEnumerable<string> SortingOrderIds = _agvPickDetails.Where(x => x.OrderArea == OrderArea.Sorting).Select(x => x.ShipingOrderId);
            IEnumerable<string> ReclamationOrderIds = _agvPickDetails.Where(x => x.OrderArea == OrderArea.Reclamation).Select(x => x.ShipingOrderId);
            var pick = _shippingRelatedData.Picks.Where(x => SortingOrderIds.Contains(x.SHIPPING_ORDER_ID) && x.TO_LPN_ID == _lpn && IsNotPackContainer(x)).FirstOrDefault();
            if (pick == null)
            {
                foreach (var stock in _shippingRelatedData.Stocks.Where(x => ReclamationOrderIds.Contains(x.SHIPPING_ORDER_ID)))
                {
                    if (CommonMethod.GetDecReduce(stock.STOCKUP_QTY, stock.PICKED_QTY) > 0 && stock.STOCKUP_STATUS_SC < 30)
                    {
                        return _ownerInfo.GetSku(stock.OWNER_ID, stock.SKU_ID);
                    }
                    var pickDetail = _shippingRelatedData.Picks.Where(x => x.SHIPPING_ORDER_ID == stock.SHIPPING_ORDER_ID && x.STOCKUP_LINE_ID == stock.LINE_ID && IsNotPackContainer(x)).FirstOrDefault();
                    if (pickDetail != null)
                    {
                        return _ownerInfo.GetSku(pickDetail.OWNER_ID, pickDetail.SKU_ID);
                    }
                }
            }
            else
            {
                return _ownerInfo.GetSku(pick.OWNER_ID, pick.SKU_ID);
            }

            throw new BusinessException($"来源托盘号{_lpn}未匹配到未分拣的货品");
        }

        /// <summary>
        /// No extra inventory condition is added for a stockup line.
        /// </summary>
        public InvKeyDTO GetExtraCondition(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        /// <summary>
        /// An empty pick list does nothing. Otherwise the picks are packed into the shipping
        /// container of the order currently registered in the cache.
        /// </summary>
        public void GetExtraMethod(List<shipping_pick_detail> pickDetails)
        {
            if (!pickDetails.Any())
            {
                return;
            }
            PackToContainer(_shippingRelatedData.OrderId, pickDetails);
        }

        public void PackToContainer(string shipingOrderId, List<shipping_pick_detail> Picks)
        {
            // Requires a pick detail for this order, since the container id is read without a null
            // check.
            string shippingContainerId = _agvPickDetails.FirstOrDefault(x => x.ShipingOrderId == shipingOrderId).ShippingContainerId;
            _shippingContainerService.Init(shippingContainerId);
            _shippingContainerService.AddDetails(Picks);
        }

        /// <summary>
        /// No extra UDF values are supplied for a stockup line.
        /// </summary>
        public UDFSettingDTO GetExtraUdf(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        /// <summary>
        /// No extra pack detail is supplied for a stockup line.
        /// </summary>
        public PackDetailDTO GetExtraPackDetail(RepeatKeyValuePair<shipping_stockup_detail, decimal> stockup)
        {
            return null;
        }

        /// <summary>
        /// Pairs a converge location with a flag that AgvPickCompleted clears once the location has
        /// been assigned.
        /// </summary>
        private class LocConvergeInfo
        {
            public location_converge LocConverge { get; set; }
            public bool IsEnable { get; set; }
        }
    }
}
