/*
 * Feeds the shared location calculation the PACK_QTY of LpnPack; a null pack gives 0, which the
 * base check then rejects with an error.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.LocAppointmentProcess.CalcModeProcess
{
    public partial class CalcModeLpn : CalcModeProcessBase
    {
        public CalcModeLpn(IWmsWorkContext unity) : base(unity) { }

        protected override decimal PackQty => skuPackService.LpnPack?.PACK_QTY ?? 0;
    }
}
