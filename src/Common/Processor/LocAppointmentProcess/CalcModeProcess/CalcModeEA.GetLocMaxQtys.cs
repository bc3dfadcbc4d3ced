/*
 * Supplies the EA-unit variant of the location calculation in the base class. The pack size comes
 * from the EA pack, and each location's capacity comes from its MAX_QTY column.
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
    /// 按EA计算方式
    /// </summary>
    public class CalcModeEA : CalcModeProcessBase
    {
        public CalcModeEA(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// A missing EA pack yields 0, which the base class rejects before it divides by this
        /// value.
        /// </summary>
        protected override decimal PackQty => skuPackService.EAPack?.PACK_QTY ?? 0;

        protected override Dictionary<string, decimal> GetLocMaxQtys(List<string> locs)
        {
            // Locations whose MAX_QTY is not positive are filtered out, so the base class never
            // allocates quantity to them.
            return repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.MAX_QTY > 0)
                .Select(x => new { x.LOC, x.MAX_QTY }).ToDictionary(x => x.LOC, x => x.MAX_QTY.Value);
        }
    }
}
