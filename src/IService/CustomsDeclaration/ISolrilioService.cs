using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Receipt arrival, quality-check and cycle-count operations. SetInvcountTaskParam must collect
    /// the count parameters before ExecInvCount confirms the count.
    /// </summary>
    public interface ISolrilioService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Records partial arrival for the listed receipt details only.
        /// </summary>
        void ReceiptPartArrival(string receiptId, System.Collections.Generic.List<ReceiptDetailEditDTO> details);
#endif
        /// <summary>
        /// Creates a pre-quality-check record for the receipt.
        /// </summary>
        void CreatePreQc(string receiptId);


         /// <summary>
         /// 收集循环盘点参数
         /// </summary>
         /// <param name="invcountDetailType"></param>
         /// <param name="invcountId"></param>
         /// <param name="loc"></param>
         /// <param name="scanInfo"></param>
         /// <param name="invCountTaskId"></param>
         void SetInvcountTaskParam(string invcountDetailType, string invcountId, string loc = null, InvCountScanPara scanInfo = null, string invCountTaskId = null, string ownerId = null, string skuId = null, InvCountEditDTO invCountEditDTO = null);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 确认盘差单
        /// </summary>
        /// <returns></returns>
        string ExecInvCount(decimal qty = 0);
#endif

        /// <summary>
        /// Rejects quality for one receipt line and records the remark.
        /// </summary>
        void RejectQc(string receiptId,string receiptLineId ,string remark);
    }
}
