/*
 * Works out the return location for a pallet that was taken down for counting. Init records the
 * pallet, then loads the pallet's group and sibling pallets, the sorted locations of that group,
 * the new move details, the inventory and the recent return-location device tasks. This order
 * matters because every later step filters by toLocGroupId or lpnIds, which InitLpn sets.
 * CaculateToLoc then walks the sorted group. It picks the first location when no return task
 * exists yet, and otherwise the one after the latest task's target. ToLoc exposes the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 返库推荐库位逻辑
    /// </summary>
    public partial class MivirioInvCountReturnLocProcess
    {
        IWorkContext unity;
        CrudRepositoryBase repo;
        List<location> locations;
        string toLocGroupId;
        string lpnId;
        List<string> lpnIds;
        List<vinventory_location> invLocList;
        List<vinventory> invList;
        List<device_interactive_task> deviceInteractiveTask;
        /// <summary>
        /// 蛇形盘点的话，会生成多个移动单，这里获取所有的移动单
        /// </summary>
        List<inv_move_detail> invMoveDetail;
        inv_move_detail currentMoveDetail;
        MivirioCommonProcess mivirioCommonProcess;
        /// <summary>LPN_UDF5 marker of a pallet taken down for counting (set by MivirioInvCountAdditionalProcess).</summary>
        const string lpnUdf5 = "盘点下架";
        MivirioInvMoveAppService invMoveService;
        CacheInvMoveRelatedData relatedData;
        /// <summary>
        /// 入库推荐的货位
        /// </summary>
        string toLoc;
        DateTime createDate;

        /// <summary>
        /// Resolves only repo and mivirioCommonProcess; the remaining fields are filled by Init.
        /// </summary>
        public MivirioInvCountReturnLocProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.mivirioCommonProcess = unity.Resolve<MivirioCommonProcess>();
        }
        public void Init(string _lpnId)
        {
            lpnId = _lpnId;
            // Lower bound on CREATED_DATE for move details and device tasks, shifted from now by
            // BackwardDays.
            createDate = DateTime.Now.AddDays(mivirioCommonProcess.BackwardDays);
            InitLpn();
            InitLocation();
            InitInvMove();
            InitInv();
            InitDeviceTask();
        }
        private void InitLpn()
        {
            var currentLpn = repo.GetByID<lpn>(lpnId);
            // The pallet must exist, carry the count marker in LPN_UDF5 and name its group in
            // LPN_UDF6; each failure throws BusinessException naming the pallet.
            if (currentLpn == null)
            {
                throw new BusinessException("托盘" + lpnId + "不存在");
            }
            if (currentLpn.LPN_UDF5!= lpnUdf5)
            {
                throw new BusinessException("托盘" + lpnId + "非盘点待回库托盘");
            }
            if (string.IsNullOrEmpty(currentLpn.LPN_UDF6))
            {
                throw new BusinessException("托盘" + lpnId + "未记录目的货位组");
            }
            toLocGroupId = currentLpn.LPN_UDF6;

            // Sibling pallets must share both the group and the marker, so the current pallet,
            // having passed the checks above, is among them.
            lpnIds = repo.GetByQuery<lpn>(x => x.LPN_UDF6 == toLocGroupId&&x.LPN_UDF5==lpnUdf5).Select(x => x.LPN_ID).ToList();
            LogEx.LogInfo("货位组" + toLocGroupId + "为托盘" + string.Join(",", lpnIds));
        }

        private void InitInv()
        {
            invLocList = repo.GetByQuery<vinventory_location>(x => lpnIds.Contains(x.LPN_ID));
            // If none of the pallets has inventory, Init stops here.
            if (StringHelper.IsEmpty(invLocList))
            {
                throw new BusinessException("托盘" + string.Join(",", lpnIds) + "库存记录为空");
            }
            invList = repo.GetByQuery<vinventory>(x => lpnIds.Contains(x.LPN_ID));
        }

        
        private void InitDeviceTask()
        {
            deviceInteractiveTask = repo.GetByQuery<device_interactive_task>(x =>
                lpnIds.Contains(x.LPN_ID) &&
                x.CREATED_DATE>= createDate&&
                x.DEVICE_TYPE == EquipmentCode.InvCountReturnLoc).ToList();
        }

        private void InitInvMove()
        {
            invMoveDetail = repo.GetByQuery<inv_move_detail>(x =>
                lpnIds.Contains(x.LPN_ID) &&
                x.MOVE_STATUS_SC == InvMoveStatus.New &&
                x.CREATED_DATE >= createDate).ToList();

        }
        private void InitLocation()
        {
            //需要重置paway
            mivirioCommonProcess.ResetIsPutdown();
            // ResetIsPutdown runs before the group's locations are read and ordered by SortLoc;
            // CaculateToLoc walks them in that order.
            locations = repo.GetByQuery<location>(x => toLocGroupId == x.LOC_GROUP);
            //查询货位组的货位
            locations = mivirioCommonProcess.SortLoc(locations);
           
        }
        
        private void CaculateToLoc()
        {
            // invLocList is filtered by lpnIds, so the counts differ only when some pallet of the
            // group has no inventory row.
            if (lpnIds.Count!= invLocList.Select(x=>x.LPN_ID).Distinct().Count())
            {
                throw new BusinessException("记录盘点出库的托盘数量和库存数量不一致");
            }
            currentMoveDetail = invMoveDetail.FirstOrDefault(x => x.LPN_ID == lpnId);
            // With no return task yet, the pallet goes to the first location of the sorted group.
            if (StringHelper.IsEmpty(deviceInteractiveTask))
            {
                toLoc = locations.FirstOrDefault().LOC;
                return;
            }
            var lastTask = deviceInteractiveTask.OrderByDescending(x => x.CREATED_DATE).FirstOrDefault();
            // Example with sorted [L1, L2, L3]: a latest target of L1 gives L2, L3 gives L3 again,
            // and a target outside the group gives index -1 and so L1.
            int index = locations.FindIndex(x => x.LOC == lastTask.TO_LOC);
            if (index == locations.Count - 1)
            {
                toLoc = locations.Last().LOC;
                return;
            }
            toLoc = locations[index + 1].LOC;
        }

        /// <summary>
        /// Null until CaculateToLoc has run.
        /// </summary>
        public string ToLoc { get { return toLoc; } }
    }
}
