/*
 * Declares completion of inbound receipts; Execute takes no arguments, so it acts on the receipt
 * given beforehand, by id to Init or as an entity to SetOrder.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 入库通知完成服务
    /// </summary>
    public interface IArrivalService
    {
        void Init(string receiptid);

        /// <summary>
        /// 订单信息
        /// </summary>
        void SetOrder(receipt order);

        void BatchExecute(List<ReceiptEditDTO> datas);

        /// <summary>
        /// 执行完成
        /// </summary>
        void Execute();        
    }
}
