/*
 * QC order contract tied to one receipt by Init, exposing the receipt id and the qc Order. It adds
 * order and detail create, detail delete, return shipping order create and delete, and status
 * reset, and it inherits LoadProcessData.
 */
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inbound
{
    public interface IQcProcessService : IQcProcessProvider
        , IHasReceiptRelatedData
        , IHasWhService
    {
        void Init(string receiptId);

        string ReceiptId { get; }

        /// <summary>
        /// Create returns a string, while CreateDetails and DeleteDetails take no input and return
        /// nothing.
        /// </summary>
        string Create();

        void CreateDetails();

        void DeleteDetails();

        qc Order { get; }

        bool IsFlow(string qcflow);

        /// <summary>
        /// Takes a QcReturnType value together with an order type string.
        /// </summary>
        void CreateReturnShippingOrder(QcReturnType qcReturnType, string orderTypeSC);

        /// <summary>
        /// 回退订单状态，如取消预检不应把入库单状态回到新建
        /// </summary>
        void ResetOrderStatus();

        /// <summary>
        /// 删除退货单
        /// </summary>
        List<SyncResult> DeleteReturnShippingOrder();

        /// <summary>
        /// 预检明细读取数据时未读取上预检存在标记将数据取到缓存中，然后规则会根据是否存在抽检头档来决定是否生成预检抽检，从而导致以下保存是无法判断是否存在抽检明细数据
        /// 设置这个参数是为了让创建明细这执行全新重写，不判断直接按传入的明细重写数据
        /// </summary>
        void SetNoCheckDetailIsExist();
    }
}
