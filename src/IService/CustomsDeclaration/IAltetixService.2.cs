using SCM.WMS7.DTO.CustomsDeclaration.Altetix;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    /// <summary>
    /// SN receiving is split into a read step and a store step, and both are keyed by an InvKeyDTO.
    /// CreateSimpleShippingOrder takes raw type and status codes plus a sqlWhere string. It returns
    /// nothing, so failures cannot come back as a result.
    /// </summary>
    public interface IAltetixService
    {
        /// <summary>
        /// 获取收货单数据统计
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        ReceivingDataSum GetReceivingDataSum(SearchParameters search);

        /// <summary>
        /// 创建出货单
        /// </summary>
        /// <param name="receiptTypeSc"></param>
        /// <param name="ownerId"></param>
        /// <param name="receiptStatusSc"></param>
        /// <param name="shippingTypeSc"></param>
        /// <param name="sqlWhere"></param>
        void CreateSimpleShippingOrder(string receiptTypeSc, string ownerId, string receiptStatusSc, string shippingTypeSc, string sqlWhere);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取SN号收货信息（蓝牙盒）
        /// </summary>
        /// <param name="invKey"></param>
        /// <returns></returns>
        object GetSerialNoReceivingInfo(InvKeyDTO invKey);
#endif


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// SN收货存储（蓝牙盒）
        /// </summary>
        /// <param name="serialNoReceivingData"></param>
        void SerialNoReceiving(SerialNoReceivingDataDTO serialNoReceivingData, InvKeyDTO invKey, ReceiptOptions options);
#endif
    }
}
