using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Part arrival, pre-QC, stock count and QC rejection. ExecInvCount takes only a quantity,
    /// defaulting to 0, so the count it acts on comes from state set beforehand through
    /// SetInvcountTaskParam.
    /// </summary>
    public interface ISolrilioService
    {
        /// <summary>
        /// Part arrival is given as a list of receipt details for one receipt.
        /// </summary>
        void ReceiptPartArrival(string receiptId, List<ReceiptDetailEditDTO> details);

        void CreatePreQc(string receiptId);

        /// <summary>
        /// 设置盘点任务参数
        /// </summary>
        /// <param name="invcountDetailType">单号类型 user:个人任务盘点 building:组织盘点任务 invcount:盘点任务详情</param>
        /// <param name="invcountId">单号ID</param>
        /// <param name="loc">库位</param>
        /// <param name="scanInfo">扫描信息</param>
        /// <param name="invCountTaskId">库存盘点任务ID</param>
        /// <param name="invCountEditDTO">代办任务盘点</param>
        void SetInvcountTaskParam(string invcountDetailType, string invcountId, string loc = null, InvCountScanPara scanInfo = null, string invCountTaskId = null, string ownerId = null, string skuId = null, InvCountEditDTO invCountEditDTO = null);


        /// <summary>
        /// 执行盘点
        /// </summary>
        /// <param name="qty">数量</param>
        string ExecInvCount(decimal qty = 0);
        /// <summary>
        /// Line-level QC rejection: receiptLineId narrows it within the receipt, and remark is free
        /// text.
        /// </summary>
        void RejectQc(string receiptId, string receiptLineId, string remark);
    }

}
