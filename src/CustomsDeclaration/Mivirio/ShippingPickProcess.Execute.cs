using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration.Mivirio
{
    public partial class ShippingPickProcess
    {
        public ShippingPickProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this.unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.mivirioCommonProcess = unity.Resolve<MivirioCommonProcess>();
            this.appService = unity.Resolve<MivirioInvMoveAppService>();
        }

        /// <summary>
        /// Launches the order's device pick tasks for its current location group (the checks and
        /// the batch as Check makes them), with the orders of the blocking pallets; outside the
        /// dense store the blocking stock is also moved aside by a stock move sent as an InvMove
        /// device task (MivirioPickGenerateInvMoveProcess). The launch flags are committed first, the rest together.
        /// Returns the number of pick lines launched.
        /// </summary>
        public int Execute()
        {
            this.CheckPutdownLoc();
            this.CheckOrder();
            this.CheckAllocateDetail();
            this.FilterAllocateDetail();
            this.SetObstacleLpn();
            this.SetObstacleShippingOrder();

            var svc = unity.Resolve<DeviceTaskAppService>();
            // The lines' launch flags and the port are saved first (as MivirioService.CreateWesInvMoveTask
            // saves its lines' flags): the outbound task data reads the lines flagged in the database.
            this.BeforeLaunchExecute();
            this.unitofWork.Commit();
            this.unitofWorkWrap.ProhibitCommit();
            this.BuildDeviceTaskRequest().ForEach(svc.LaunchShippingOrderAllocateDeviceTask);
            if (!StringHelper.IsEmpty(this.obstacleLpnIds) && !this.mivirioCommonProcess.IsMiJiZoneId(this.zoneId))
            {
                var generateProcess = unity.Resolve<MivirioPickGenerateInvMoveProcess>();
                generateProcess.SetShippingAllcateDetails(this.launchAllocateDetails);
                this.appService.SetGenerateProcess(generateProcess);
                this.appService.CreatInvMoveOneKeyAllocate(new InvMoveOptions { MoveModeSC = "OrderMove" });
                if (!StringHelper.IsEmpty(this.appService.AllPickDetails))
                {
                    svc.LaunchInvMoveAllocateDeviceTask(this.BuildInvMoveDeviceTaskRequest());
                }
            }
            this.AfterLaunchExecute();
            AppServiceCommon.Commit(this);
            return this.launchAllocateDetails.Count + this.launchObstacleAllocateDetails.Count;
        }

        /// <summary>
        /// The blocking pallets of the current location group: the pallets whose stock sits ahead
        /// of the deepest slot launched, in putdown order (as MivirioPickGenerateInvMoveProcess picks
        /// the stock to move), other than the pallets launched.
        /// </summary>
        private void SetObstacleLpn()
        {
            this.obstacleLpnIds = new List<string>();
            if (StringHelper.IsEmpty(this.launchAllocateDetails))
            {
                return;
            }
            this.mivirioCommonProcess.ResetIsPutdown();
            this.mivirioCommonProcess.SetIsPutdown(true);
            var groupLocs = this.mivirioCommonProcess.SortLoc(this.mivirioCommonProcess.AllLocations.Where(x => x.LOC_GROUP == this.currentLocGroup).ToList());
            var pickLocs = this.launchAllocateDetails.Select(x => x.LOC).Distinct().ToList();
            var aheadLocs = groupLocs.Take(groupLocs.FindLastIndex(x => pickLocs.Contains(x.LOC))).Select(x => x.LOC).ToList();
            var launchLpnIds = this.launchAllocateDetails.Select(x => x.LPN_ID).Distinct().ToList();
            this.obstacleLpnIds = this.repo.GetQueryableByQuery<vinventory_location>(x => aheadLocs.Contains(x.LOC) && x.INV_QTY > 0
                && !string.IsNullOrEmpty(x.LPN_ID) && x.LPN_ID != "N/A" && !launchLpnIds.Contains(x.LPN_ID), false)
                .Select(x => x.LPN_ID).Distinct().ToList();
        }
    }
}
