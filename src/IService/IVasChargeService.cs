using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for value-added service charges: saving, adding single lines and revoking billed
    /// invoices.
    /// </summary>
    public interface IVasChargeService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 撤销账单
        /// </summary>
        /// <param name="invcountIds"></param>
        /// <returns></returns>
        List<SyncResult> RevokerBillingInvoice(List<string> invcountIds);
#endif

        /// <summary>
        /// SaveOrCreate
        /// </summary>
        /// <param name="vasChargs"></param>
        /// <param name="IsExamine">true时需要审核，false时不需要审核</param>
        /// <returns></returns>
        string SaveVasCharge(List<VasChargeEditDTO> vasChargs, bool IsExamine);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 保存新增的费用明细
        /// </summary>
        /// <param name="vasCharg"></param>
        /// <returns></returns>
        string AddVasCharge(VasChargeEditDTO vasCharg);
#endif
    }
}
