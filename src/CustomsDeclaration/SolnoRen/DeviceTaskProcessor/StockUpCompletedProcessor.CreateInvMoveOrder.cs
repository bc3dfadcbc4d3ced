using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    public partial class StockUpCompletedProcessor
    {
        public StockUpCompletedProcessor(IWmsWorkContext unityContainer)
        {
            this.unityContainer = unityContainer;
            this.shippingContainerService = unityContainer.Resolve<IShippingContainerServiceNew>();
            this.baseRepository = unityContainer.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// Sets the stock-up task parameters (read by Exceute, echoed by GetResponse) and the task
        /// settings of its TASK_TYPE.
        /// </summary>
        public void SetRequest(DeviceTaskStockUpRequestDTO request)
        {
            this.request = request;
            this.deviceTaskOtherInfo = DeviceTaskSetting.Get(d => d.TaskType == request.TASK_TYPE);
        }

        /// <summary>
        /// The device task of the request (DEVICE_INTERACTIVE_TASK_ID) with its details; null when it does not exist.
        /// </summary>
        private DeviceInterActiveTaskQueryDTO GetDeviceInterActiveTask()
        {
            var task = baseRepository.GetByID<device_interactive_task>(this.request.DEVICE_INTERACTIVE_TASK_ID);
            if (task == null)
            {
                return null;
            }
            var details = baseRepository.GetByQuery<device_interactive_task_detail>(x => x.DEVICE_INTERACTIVE_TASK_ID == task.DEVICE_INTERACTIVE_TASK_ID, true, true);
            var result = WmsAutoMapper.Mapper.Map<device_interactive_task, DeviceInterActiveTaskQueryDTO>(task);
            result.Details = WmsAutoMapper.Mapper.Map<List<device_interactive_task_detail>, List<DeviceInterActiveTaskDetailQueryDTO>>(details);
            return result;
        }

        /// <summary>
        /// 查询LPN的库存信息: the inventory rows on the request's LPN.
        /// </summary>
        private List<vinventory> SearchInventoryByLpn()
        {
            return baseRepository.GetByQuery<vinventory>(x => x.LPN_ID == this.request.LPN_NO, true, true);
        }

        /// <summary>
        /// 创建移库单，把LPN移动到备货库位并锁定: one move order per owner for the LPN's remaining available
        /// stock, to an empty stock-up slot, allocated and holding the slot (as OutBoundStockupTaskProcessor does).
        /// </summary>
        private void CreateInvMoveOrder(List<vinventory> inventory)
        {
            var toLoc = GetEmptyLocInfos().FirstOrDefault(x => x.IsAvailable)?.Loc;
            if (toLoc == null)
            {
                throw new BusinessException("未查找到F储区的空货位");
            }
            var invMoveService = unityContainer.Resolve<InvMoveServiceNew>();
            invMoveService.SetAutoCommit(false);
            invMoveService.SetOptions(new InvMoveOptions { IsHoldToLoc = true });
            inventory.Where(x => x.AVAILABLE_QTY > 0)
                .GroupBy(x => x.OWNER_ID)
                .Select(g => invMoveService.CreateAndOneClickAllocate(
                    new InvMoveEditDTO
                    {
                        OWNER_ID = g.Key,
                        SKU_OWNER_ID = g.Key,
                        MOVE_MODE_SC = "OrderMove",
                        MOVE_TYPE_SC = "KNYD",
                        IS_ALLOCATE_HOLD_TO_LOC = "Y",
                        IS_GENERATE_DEVICE_TASK = "Y",
                    },
                    g.Select(item =>
                    {
                        var detail = new InvMoveDetailEditDTO();
                        WmsAutoMapper.Mapper.Map(item, detail);
                        detail.TO_LPN_ID = item.LPN_ID;
                        detail.TO_CASE_ID = item.CASE_ID;
                        detail.TO_LOC = toLoc;
                        detail.MOVE_QTY = item.AVAILABLE_QTY;
                        return detail;
                    }).ToList()))
                .ToList();
        }

        /// <summary>
        /// The stock-up slots (zone F, active, OK, PieceLoc, 整托盘 - as OutBoundStockupTaskProcessor.GetEmptyLoc),
        /// available when they hold no stock.
        /// </summary>
        private List<LocInfo> GetEmptyLocInfos()
        {
            var locations = baseRepository.GetByQuery<location>(x => x.ZONE_ID == "F" && x.STATUS == "OK" && x.IS_ACTIVE == "Y" && x.LOC_USAGE_SC == "PieceLoc" && x.LOCATION_UDF10 == "整托盘", true, true);
            var locIds = locations.Select(x => x.LOC).ToList();
            var usedLocs = baseRepository.GetQueryableByQuery<vinventory>(x => locIds.Contains(x.LOC))
                .Select(x => new { x.LOC, x.INV_QTY }).ToList()
                .GroupBy(x => x.LOC).Where(g => g.Sum(x => x.INV_QTY) > 0).Select(g => g.Key).ToList();
            return locations.Select(x => new LocInfo { Loc = x.LOC, IsAvailable = !usedLocs.Contains(x.LOC), Location = x }).ToList();
        }
    }
}
