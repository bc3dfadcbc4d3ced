/*
 * Supplies the LPN variant of the location calculation in the base class. The pack size comes from
 * the LPN pack, and each location's capacity comes from its MAX_LPN_QTY column.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess
{
    /// <summary>
    /// 按Lpn计算方式
    /// </summary>
    public class CalcModeLpn : CalcModeProcessBase
    {
        public CalcModeLpn(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// A missing LPN pack yields 0, which the base class rejects before it divides by this
        /// value.
        /// </summary>
        protected override decimal PackQty => skuPackService.LpnPack?.PACK_QTY ?? 0;

        protected override Dictionary<string, decimal> GetLocMaxQtys(List<string> locs)
        {
            // Locations without a positive MAX_LPN_QTY are excluded and so never receive any
            // allocation.
            return repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.MAX_LPN_QTY > 0)
                .Select(x => new { x.LOC, x.MAX_LPN_QTY }).ToDictionary(x => x.LOC, x => x.MAX_LPN_QTY.Value);

        }
    }
}
