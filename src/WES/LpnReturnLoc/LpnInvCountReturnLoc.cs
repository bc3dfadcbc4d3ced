/*
 * Handles the return-to-location step for a pallet coming back from an inventory count. It looks
 * up the location on the pallet's most recently updated count line, among counts created in the
 * last month. It then maps that location to a physical location and caches both. HasTask reports
 * whether such a location exists, and GetReturnLoc throws a business exception when none does.
 * SendDeviceTask sends a "ReturnLoc" task for the pallet's stock at the counted location and
 * relies on an earlier GetLoc call having set inventoryLoc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    public class LpnInvCountReturnLoc : LpnReturnLocBase
    {
        /// <summary>
        /// returnLoc holds the physical location and inventoryLoc the counted location. GetLoc sets
        /// both together.
        /// </summary>
        private string returnLoc;
        private string inventoryLoc;

        public LpnInvCountReturnLoc(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
            ILocationManager locationService)
            : base(unity, repo, locationService)
        {
        }

        public override LpnReturnLocType Type
        {
            get { return LpnReturnLocType.InvCount; }
        }

        public override bool HasTask(string lpnId)
        {
            // LpnId is stored so that the later GetReturnLoc and SendDeviceTask calls work on the
            // same pallet.
            LpnId = lpnId;
            if (string.IsNullOrEmpty(GetLoc(lpnId)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only returnLoc is cleared; that is enough to make the next GetLoc query again and
        /// overwrite inventoryLoc too.
        /// </summary>
        protected override void Reset()
        {
            returnLoc = null;
        }

        protected override string GetReturnLoc()
        {
            var loc = GetLoc(LpnId);
            CheckHasLoc(loc);
            return loc;
        }

        public override string SendDeviceTask()
        {
            // inventoryLoc is assigned only inside GetLoc, so HasTask or GetReturnLoc must have
            // run before this.
            var invs = GetLpnInvs(inventoryLoc);
            var deviceTaskType = "ReturnLoc";
            var deviceTask = GetDeviceInteractiveTask(Module.InvCount, deviceTaskType);
            var details = deviceTask.GenerateTaskDetailDto(invs, new InvKey()
            {
                LOC = LpnReturnLoc
            });
            // Each detail's LOC is replaced by its TO_LOC before sending.
            SetLoc(details);
            deviceTask.SendTask(deviceTaskType, new DeviceTaskDTO()
            {
                PUTAWAY_PORT_LOC = Options.PutawayPortLoc,
            }, details);
            return deviceTask.DeviceInteractiveTaskId;
        }

        /// <summary>
        /// 将明细货位设置为目标货位
        /// </summary>
        /// <param name="details"></param>
        private void SetLoc(List<SCM.WMS7.DTO.Api.DeviceTaskDetailDTO> details)
        {
            foreach (var deviceTaskDetailDto in details)
            {
                deviceTaskDetailDto.LOC = deviceTaskDetailDto.TO_LOC;
            }
        }

        /// <summary>
        /// Once returnLoc is non-empty, it is returned without querying until Reset clears it. An
        /// empty result is not cached, so the next call queries again.
        /// </summary>
        private string GetLoc(string lpnId)
        {
            if (!string.IsNullOrEmpty(returnLoc))
            {
                return returnLoc;
            }

            inventoryLoc = GetLastInvCountLoc(lpnId);
            returnLoc = GetPhysicsLoc(lpnId, inventoryLoc);
            return returnLoc;
        }

        private string GetLastInvCountLoc(string lpnId)
        {
            // The window starts at midnight today minus one month. AddMonths clamps to the month's
            // end, so day 31 going back into a 30-day month gives day 30.
            var date = DateTime.Now.Date;
            var oneMonthDay = date.AddMonths(-1);
            // The matching count ids are loaded into memory and used as a Contains filter on the
            // detail query. The detail with the latest UPDATED_DATE wins, and null comes back when
            // none exists.
            var invcountIds = repo.GetQueryableByQuery<inv_count>(n => n.CREATED_DATE >= oneMonthDay, false)
                .Select(n => n.INVCOUNT_ID).ToList();
            var loc = repo.GetQueryableByQuery<inv_count_detail>(
                    n => n.LPN_ID == lpnId && invcountIds.Contains(n.INVCOUNT_ID),
                    false).OrderByDescending(n => n.UPDATED_DATE)
                .Select(n => n.LOC)
                .FirstOrDefault();
            return loc;
        }

        /// <summary>
        /// A null or empty location becomes a business exception that names the pallet.
        /// </summary>
        private void CheckHasLoc(string loc)
        {
            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]没有盘点回库的任务"), LpnId));
            }
        }
    }
}
