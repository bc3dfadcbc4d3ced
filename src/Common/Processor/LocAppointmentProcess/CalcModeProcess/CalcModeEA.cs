/*
 * Feeds the shared location calculation the PACK_QTY of EAPack, or 0 when that pack is null, which
 * the base check rejects.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess
{
    public partial class CalcModeEA : CalcModeProcessBase
    {
        public CalcModeEA(IWmsWorkContext unity) : base(unity) { }

        protected override decimal PackQty => skuPackService.EAPack?.PACK_QTY ??0 ;
    }
}
