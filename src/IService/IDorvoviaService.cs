using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{ 
    /// <summary>
    /// Transfer-based operations for lending, returns and repair. Each confirm method takes the
    /// transfer id together with its detail lines.
    /// </summary>
    public interface IDorvoviaService
    {
        /// <summary>
        /// 库存借货对应新增一个负库存
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void BorrowConfirm(string transferId, List<InvTransferDetailEditDTO> details);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消分配对应库存解冻，删除负库存，清空分配单的字段
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void CancelAllocateAndDelete(string transferId, List<InvTransferDetailEditDTO> details);
#endif

        /// <summary>
        /// 修磨报工审核确认
        /// 对应不良/优品库存增加，原库存减去鲜花/修损的数量
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void PolishingBorrowConfirm(string transferId, List<InvTransferDetailEditDTO> details);

        /// <summary>
        /// 库存归还审核确认
        /// 1、借货生成的库存减掉（仅针对理货单中的运动手环和基础资料表中的合格标志为合格的数据）；
        /// 2、原库存加上（仅针对理货单中的运动手环和基础资料表中的合格标志为合格的数据）。
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="processStatus"></param>
        void BorrowReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details, int processStatus);

        /// <summary>
        /// 修磨报工
        /// </summary>
        /// <param name="transferId"></param>
        void QcConfirm(string transferId, List<InvTransferDetailEditDTO> details);

        /// <summary>
        /// 修磨抽检审核确认
        /// 修磨不良品转移,鲜花转移优品-1，鲜花损伤转移优品-1+1
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        void PolishingReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details);

        /// <summary>
        /// 入库优先级检查
        /// </summary>
        /// <param name="checkReceiptType"></param>
        /// <param name="receivingType"></param>
        /// <param name="receiptIds"></param>
        /// <param name="lineIds"></param>
        void InBoundPriorityCheck(ReceivingType receivingType, List<string> receiptIds, List<string> lineIds, string checkReceiptType);
        /// <summary>
        /// 托外返修劳务完工
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="updateFileds"></param>
        void OutsourcingPolishingReturnConfirm(string transferId, List<InvTransferDetailEditDTO> details, string[] updateFileds);
        /// <summary>
        /// 修改托外修磨劳务供应商信息
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="details"></param>
        /// <param name="updateFileds"></param>
        void OutsourcingPolishingVendorAdd(string transferId, List<InvTransferDetailEditDTO> details, string[] updateFileds);

        /// <summary>
        /// 取消外部订单交易分配与拆分的拣货信息
        /// </summary>
        /// <param name="externalOrderId"></param>
        /// <param name="externalOrderLineIds"></param>
        void CancelAllocationPickAndSplitDetails(string externalOrderId, List<decimal> externalOrderLineIds);
        /// <summary>
        /// 拆分拣货单
        /// </summary>
        /// <param name="externalOrderId"></param>
        /// <param name="externalOrderLineId"></param>
        /// <param name="skuId"></param>
        /// <param name="splitQty"></param>
        /// <param name="lot"></param>
        string SplitPickDetail(string externalOrderId, decimal externalOrderLineId, string skuId, decimal splitQty, LotAttributeDTO lot);
        /// <summary>
        /// 借货
        /// 订单分配前部分过账，生成一个借货单草稿，（改状态）特殊分配程序，如果是已分配就解分配（冻结受影响的库存），生成负的库存
        /// 客户金是70570011，生成交货单的时候，按库存状态在生成负库存
        /// </summary>
        /// <param name="transferId"></param>
        void Borrow(string transferId, string skuId, decimal transferQty, bool isIgnoreStatusCheck);

        /// <summary>
        /// Closes the given inventory transfer.
        /// </summary>
        void CloseTransfer(string invTransferId);

        void SaveBorrowDetail(string transferId, List<InvTransferDetailEditDTO> details);
        /// <summary>
        /// Separate from BorrowConfirm. Callers must choose which borrow-confirm path to use.
        /// </summary>
        void BorrowConfirmNew(string transferId, List<InvTransferDetailEditDTO> details);
#if CANNOT_COMPILE // nobody implements or calls it
        void InvTransferConfirm(List<InvTransferDetailEditDTO> details);
#endif
    }
}
