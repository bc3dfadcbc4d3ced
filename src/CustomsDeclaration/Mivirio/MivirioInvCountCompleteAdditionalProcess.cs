/*
 * Gathers the records needed to move a whole location group of pallets together after one pallet's
 * count finishes. Init loads a device task, its details and its pallet. It then widens to every
 * pallet sharing that pallet's LPN_UDF6 value and collects their recent return-location device
 * tasks and their new move pick details. InitLocation takes the move of the first of those pick
 * details and expands its source and target locations to every location in their location groups,
 * which GroupLocations exposes. Both methods read repo and commonProcess, and InitLocation reads
 * movePickDetails, so Init must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.Framework.Infrastructure;
using Dapper;
using AutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    /// <summary>
    /// 蛇形盘点完成托盘跟着一起移库的处理
    /// </summary>
    public partial class MivirioInvCountCompleteAdditionalProcess : ICommandProcessor
    {
        IWorkContext unity;
        CrudRepositoryBase repo;
        device_interactive_task deviceInteractiveTask;
        List<device_interactive_task> sameLocGroupDeviceTasks;
        List<device_interactive_task_detail> deviceInteractiveTaskDetail;
        List<location> locations;
        lpn lpnData;
        List<lpn> sameLocGroupLpn;
        InvMoveAppService invMoveAppService;
        List<string> lpnIds;
        MivirioCommonProcess commonProcess;
        List<inv_move_pick_detail> movePickDetails;
        string invCountId;
        public void Init(string taskId, string _invCountId = "")
        {
            invCountId = _invCountId;
            deviceInteractiveTask = repo.GetByID<device_interactive_task>(taskId);

            deviceInteractiveTaskDetail = repo.GetByQuery<device_interactive_task_detail>(x =>
                x.DEVICE_INTERACTIVE_TASK_ID == taskId);

            lpnData = repo.GetByID<lpn>(deviceInteractiveTask.LPN_ID);

            // The group is every pallet whose LPN_UDF6 equals the task pallet's value; lpnIds then
            // drives both queries below.
            sameLocGroupLpn = repo.GetByQuery<lpn>(x => x.LPN_UDF6 == lpnData.LPN_UDF6);

            lpnIds = sameLocGroupLpn.Select(x => x.LPN_ID).ToList();
            // Cutoff for the queries below: now shifted by BackwardDays, so only rows created on
            // or after it are taken.
            DateTime createDate = DateTime.Now.AddDays(commonProcess.BackwardDays);

            sameLocGroupDeviceTasks = repo.GetByQuery<device_interactive_task>(x =>
                lpnIds.Contains(x.LPN_ID) &&
                x.DEVICE_TYPE == EquipmentCode.InvCountReturnLoc &&
                x.CREATED_DATE >= createDate);
            movePickDetails = repo.GetByQuery<inv_move_pick_detail>(x =>
                lpnIds.Contains(x.LPN_ID) &&
                x.CREATED_DATE >= createDate &&
                x.MOVE_STATUS_SC == CommonStatus.New);
        }
        /// <summary>
        /// Null until InitLocation has run.
        /// </summary>
        public List<location> GroupLocations { get { return locations; } }
        private void InitLocation()
        {
            List<string> locIds = new List<string>();
            // Only the first pick detail's MOVE_ID is used; with no pick details moveId is null.
            string moveId = movePickDetails.FirstOrDefault()?.MOVE_ID;
            var allMoveDetails = repo.GetByQuery<inv_move_pick_detail>(x => x.MOVE_ID == moveId);
            locIds.AddRange(allMoveDetails.Select(x => x.LOC).Distinct().ToList());
            locIds.AddRange(allMoveDetails.Select(x => x.TO_LOC).Distinct().ToList());
            //获取盘点的区域ID
            var locGroupIds = commonProcess.AllLocations.Where(x => locIds.Contains(x.LOC)&&
            locStatusList.Contains(x.STATUS)).Select(x => x.LOC_GROUP).Distinct().ToList();
            // Example: a move from A1 to B1, with A1 in group G1 and B1 in G2 and both statuses
            // listed in locStatusList, yields every location of G1 and G2; a location whose STATUS
            // is not listed adds no group.
            locations = commonProcess.AllLocations.Where(x => locGroupIds.Contains(x.LOC_GROUP)).ToList();
        }
    }
}
