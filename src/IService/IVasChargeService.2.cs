/*
 * Declares saving, adding and billing invoice revocation for VasCharge. SaveVasCharge takes an
 * IsExamine flag alongside the list.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVasChargeService
    {
        List<SyncResult> RevokerBillingInvoice(List<string> invcountIds);
        string SaveVasCharge(List<VasChargeEditDTO> vasChargs, bool IsExamine);
        string AddVasCharge(VasChargeEditDTO vasCharg);
    }
}
