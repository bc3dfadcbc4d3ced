/*
 * Moves a set of stockup detail rows to the target location and LPN taken from
 * ReplenishmentOptions. When a move happens, the moved rows are exposed through Data and the new
 * location/LPN key through ConfirmInvInfo. When it is skipped, Data stays an empty list and
 * ConfirmInvInfo stays null. Init must run before Exceute.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DAO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.ConfirmReplenishmentAdditionalProcess
{
    public class ConfirmReplenishmentForStockupDetailProcess : ICommandProcessor
    {
        private ReplenishmentOptions options;
        private List<shipping_stockup_detail> stockups;

        /// <summary>
        /// Lazily created so callers never read null; it holds rows only after UpdateLpnAndLoc
        /// actually moves them.
        /// </summary>
        public List<shipping_stockup_detail> Data
        {
            get
            {
                if (data == null)
                {
                    data = new List<shipping_stockup_detail>();
                }

                return data;
            }
        }

        private List<shipping_stockup_detail> data;
        private CacheLocationData locData;
        private InvKeyDTO confirmInvInfo;

        public InvKeyDTO ConfirmInvInfo => confirmInvInfo;

        public ConfirmReplenishmentForStockupDetailProcess(CacheLocationData locData)
        {
            this.locData = locData;
        }

        public void Init(List<shipping_stockup_detail> stockups, ReplenishmentOptions options)
        {
            this.stockups = stockups;
            this.options = options;
        }

        public void Exceute()
        {
            UpdateLpnAndLoc();
        }

        private void UpdateLpnAndLoc()
        {
            // Nothing moves when the original source LPN is empty or no target location is given.
            if (options.OrgFromLpnId.GetRealString().IsNullOrEmpty() || options.ToLoc.IsNullOrWhiteSpace()) return;

            // With no target LPN the rows keep the source LPN.
            var lpnId = options.ToLpnId.IsNullOrEmpty() ? options.FromLpnId : options.ToLpnId;
            var loc = options.ToLoc;

            // The location must be registered before GetLocation can return its record.
            locData.Register(loc);

            // A location flagged IS_LOSE_ID "Y" drops pallet identity, so the rows get
            // DataNull.TheNull instead of an LPN.
            if (locData.GetLocation()?.IS_LOSE_ID == "Y")
            {
                lpnId = DataNull.TheNull;
            }

            //* 来源托盘/货位不一致才能修改
            if (lpnId == options.OrgFromLpnId && loc == options.OrgToLoc)
            {
                return;
            }

            var service = new BaseService();
            foreach (var d in stockups)
            {
                d.LPN_ID = lpnId;
                d.LOC = loc;
                service.AutoFillModelData(d);
            }

            // Data now references the same list that was passed to Init, not a copy.
            data = stockups;

            // Only location and LPN are filled in; the other two constructor arguments are null.
            confirmInvInfo = new InvKeyDTO(null, loc, lpnId, null);
        }
    }
}
