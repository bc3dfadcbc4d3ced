using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.CustomsDeclaration.Altetix;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// Client-specific receiving statistics, internal shipping orders and serial-number receiving.
    /// </summary>
    public interface IAltetixService
    {
        /// <summary>
        /// 入库差异统计
        /// </summary>
        ReceivingDataSum GetReceivingDataSum(SearchParameters search);

        /// <summary>
        /// 先生成仓库内部出库单 、生成箱号、打印
        /// </summary>
        void CreateSimpleShippingOrder(string receiptTypeSc, string ownerId, string receiptStatusSc, string shippingTypeSc, string sqlWhere);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 序列号入库 信息
        /// </summary>
        object GetSerialNoReceivingInfo(InvKeyDTO invKey);
#endif



#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 序列号收货 
        /// </summary>
        void SerialNoReceiving(SerialNoReceivingDataDTO serialNoReceivingData, InvKeyDTO invKey, ReceiptOptions options);
#endif


    }
}
