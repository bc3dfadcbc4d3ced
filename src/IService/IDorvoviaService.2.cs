using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Most members take a transfer id together with an explicit detail list; BorrowReturnConfirm
    /// adds a processStatus and the outsourcing calls add an array of field names.
    /// </summary>
    public interface IDorvoviaService
    {
        /// <summary>
        /// 借货确认
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void BorrowConfirm(string transferId, List<InvTransferDetailEditDTO> details);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消分配并删除
        /// </summary>
        /// <param name="details"></param>
        void CancelAllocateAndDelete(string transferId, List<InvTransferDetailEditDTO> details);
#endif
        /// <summary>
        /// 抛光拿
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void PolishingBorrowConfirm(string transferId, List<InvTransferDetailEditDTO> details);
        /// <summary>
        /// 抛光还
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void BorrowReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details, int processStatus);
        /// <summary>
        /// OQCQC确认
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void QcConfirm(string transferId, List<InvTransferDetailEditDTO> details);
        /// <summary>
        /// 抛光还回调库存
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void PolishingReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details);
        /// <summary>
        /// 入库作业入库优先检查
        /// </summary>
        /// <param name="receivingType"></param>
        /// <param name="receiptIds"></param>
        /// <param name="lineIds"></param>
        /// <param name="checkReceiptType"></param>
        void InBoundPriorityCheck(DTO.Enum.ReceivingType receivingType, List<string> receiptIds, List<string> lineIds, string checkReceiptType);
        /// <summary>
        /// 委外抛光回调
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="updateFileds"></param>
        void OutsourcingPolishingReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details, string[] updateFileds);
        /// <summary>
        /// 委外抛光新增自定义字段
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="updateFileds"></param>
        void OutsourcingPolishingVendorAdd(string transferId, List<InvTransferDetailEditDTO> details, string[] updateFileds);

        /// <summary>
        /// 取消分配和删除拆单
        /// </summary>
        /// <param name="externalOrderId">拣货订单号回调出库订单号</param>
        /// <param name="externalOrderLineIds">拣货订单行号回调出库行号</param>
        void CancelAllocationPickAndSplitDetails(string externalOrderId, List<decimal> externalOrderLineIds);
        /// <summary>
        /// 出库分单
        /// </summary>
        /// <param name="externalOrderId"></param>
        /// <param name="externalOrderLineId"></param>
        /// <param name="skuId"></param>
        /// <param name="splitQty"></param>
        /// <param name="lot"></param>
        string SplitPickDetail(string externalOrderId, decimal externalOrderLineId, string skuId, decimal splitQty, LotAttributeDTO lot);
        /// <summary>
        /// isIgnoreStatusCheck has no default, so every caller must state whether the status check
        /// is skipped; transferQty is a decimal.
        /// </summary>
        void Borrow(string transferId, string skuId, decimal transferQty,bool isIgnoreStatusCheck);
        /// <summary>
        /// Takes only the transfer id and no detail list.
        /// </summary>
        void CloseTransfer(string invTransferId);
        /// <summary>
        /// Same parameter list as BorrowConfirm and BorrowConfirmNew, so the compiler cannot catch
        /// a call to the wrong one of them.
        /// </summary>
        void SaveBorrowDetail(string transferId,List<InvTransferDetailEditDTO> details);
        /// <summary>
        /// Sits alongside BorrowConfirm with an identical signature; implementations must provide
        /// both.
        /// </summary>
        void BorrowConfirmNew(string transferId, List<InvTransferDetailEditDTO> details);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 库存移动
        /// </summary>
        /// <param name="details"></param>
        void InvTransferConfirm(List<SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO> details);
#endif
    }
}
