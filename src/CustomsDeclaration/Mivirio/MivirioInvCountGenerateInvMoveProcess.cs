/*
 * Builds inventory move details for a count launch, taking target locations from the empty
 * locations offered by the base class's suggestLocProcess. The zone of
 * mivirioInvMoveProcess.LaunchZoneId picks the builder: in a DuiDuoJi zone each passed inventory
 * row is moved, and in a MiJi zone each launch location that has a count detail is moved. Both
 * collaborators must be set through SetInvMoveProcess and SetCommonmProcess before any build call.
 * SetInvLocations supplies the rows that GetProcessData uses.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvCount;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using AutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public class MivirioInvCountGenerateInvMoveProcess : MivirioDefaultGenerateInvMoveProcess
    {
        MivirioInvCountProcess mivirioInvMoveProcess;
        MivirioCommonProcess mivirioCommonProcess;
        /// <summary>
        /// Created once and only appended to, so it carries the details of every build call made on
        /// this instance.
        /// </summary>
        List<InvMoveDetailEditDTO> invMoveDetail;
        List<vinventory_location> invLocations;
        public MivirioInvCountGenerateInvMoveProcess(IWmsWorkContext unity) : base(unity)
        {
            invMoveDetail = new List<InvMoveDetailEditDTO>();
            invLocations = new List<vinventory_location>();
        }
        public void SetInvMoveProcess(MivirioInvCountProcess process)
        {
            this.mivirioInvMoveProcess = process;
        }
        public void SetCommonmProcess(MivirioCommonProcess process)
        {
            this.mivirioCommonProcess = process;
        }
        public void SetInvLocations(List<vinventory_location> _invLocations)
        {
            invLocations = _invLocations;
        }
        public override List<InvMoveDetailEditDTO> GetProcessData()
        {
            return BuildInvMoveDetail(string.Empty, invLocations, invLocations.Count, false);
        }
        public override List<InvMoveDetailEditDTO> BuildInvMoveDetail(string locGroup, List<vinventory_location> locInvList, int emptyCount, bool isSingleLoc)
        {
            // The two zone checks are independent: if neither matches, the list is returned as it
            // stands; if both matched, both builders would append.
            if (mivirioCommonProcess.IsDuiDuoJiZoneId(mivirioInvMoveProcess.LaunchZoneId))
            {
                BuildDuiDuoJiMoveDetail(locGroup, locInvList, emptyCount, isSingleLoc);
            }
            if (mivirioCommonProcess.IsMiJiZoneId(mivirioInvMoveProcess.LaunchZoneId))
            {
                BuildMiJiMoveDetail();
            }
            return invMoveDetail;
        }
        private void BuildDuiDuoJiMoveDetail(string locGroup, List<vinventory_location> locInvList, int emptyCount, bool isSingleLoc)
        {
            //获取可用货位
            suggestLocProcess.Init(mivirioInvMoveProcess.LaunchZoneId, string.Empty, locInvList.Count() == 1);
            var locList = suggestLocProcess.GetEmptyLocGroupLoc(locInvList.Count);
            // Needs one empty location per inventory row; fewer throws BusinessException before
            // anything is added.
            if (locList.Count < locInvList.Count)
            {
                throw new BusinessException("空货位不足，无法移动");
            }
            // Passing the count check with an empty list only happens when locInvList is empty
            // too, for example 0 rows and 0 locations.
            if (StringHelper.IsEmpty(locList))
            {
                return;
            }
            // Rows take locations in the order returned: with rows R1, R2 and locations [L1, L2,
            // L3], R1 goes to L1, R2 to L2, and L3 is left unused.
            foreach (var inv in locInvList)
            {
                InvMoveDetailEditDTO invMoveDetailData = new InvMoveDetailEditDTO();
                invMoveDetailData.Extend(inv);
                invMoveDetailData.MOVE_QTY = inv.INV_QTY;
                invMoveDetailData.TO_LOC = locList.First();
                locList.RemoveAt(0);
                invMoveDetail.Add(invMoveDetailData);
            }
        }
        private void BuildMiJiMoveDetail()
        {
            //获取可用货位
            suggestLocProcess.Init(mivirioInvMoveProcess.LaunchZoneId, string.Empty, false);
            // Asks for _4LocCount locations, or _8LocCount when more pallets are launched than
            // _4LocCount.
            int size = _4LocCount;
            if (mivirioInvMoveProcess.CurrentLaunchCount > _4LocCount)
            {
                size = _8LocCount;
            }
            var locList = suggestLocProcess.GetEmptyLocGroupLoc(size);
            // The check is against the launch count, not size, so getting fewer than size
            // locations is accepted as long as every launched pallet can get one.
            if (locList.Count < mivirioInvMoveProcess.CurrentLaunchCount)
            {
                throw new BusinessException("空货位不足，无法移动");
            }
            foreach (var item in mivirioInvMoveProcess.LaunchLocations)
            {
                // Stops once the locations run out, without an error.
                if (StringHelper.IsEmpty(locList))
                {
                    return;
                }
                // Launch locations with no count detail take no target; only the first detail at a
                // location is moved, with its whole INV_QTY.
                if (mivirioInvMoveProcess.LaunchInvCountDetail.Any(x => x.LOC == item.LOC))
                {
                    var detail = mivirioInvMoveProcess.LaunchInvCountDetail.First(x => x.LOC == item.LOC);
                    InvMoveDetailEditDTO invMoveDetailData = new InvMoveDetailEditDTO();
                    invMoveDetailData.Extend(detail);
                    invMoveDetailData.MOVE_QTY = detail.INV_QTY;
                    invMoveDetailData.TO_LOC = locList.First();
                    locList.RemoveAt(0);
                    invMoveDetail.Add(invMoveDetailData);
                }
            }
        }
    }
}
