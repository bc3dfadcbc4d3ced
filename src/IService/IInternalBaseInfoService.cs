using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using Quantum.Framework;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The check methods take the work context as an explicit argument instead of holding it in the
    /// service.
    /// </summary>
    public interface IInternalBaseInfoService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 检查收货端序列号
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="serialNum"></param>
        /// <param name="orderType"></param>
        /// <param name="_unity"></param>
        /// <param name="checkType"></param>
        /// <returns></returns>
        SerialNOQueryDTO CheckSerialReceipt(string skuId, string ownerId, string serialNum,  string orderType, string skuProperty, IWmsWorkContext _unity, string orderId, string checkType);
#endif

        /// <summary>
        /// 检查出库端序列号
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="ownerId"></param>
        /// <param name="serialNum"></param>
        /// <param name="orderType"></param>
        /// <param name="skuProperty"></param>
        /// <param name="_unity"></param>
        /// <param name="orderId"></param>
        /// <param name="checkType"></param>
        /// <returns></returns>
        List<String> CheckSerialShip(string skuId, string ownerId, string serialNum,  string orderType, string skuProperty, IWmsWorkContext _unity, string orderId, string checkType);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 出库序列号检查后处理
        /// </summary>
        /// <param name="serialList"></param>
        /// <param name="orderId"></param>
        /// <param name="skuId"></param>
        /// <param name="skuProperty"></param>
        /// <param name="_unity"></param>
        void CheckSerialShipAfter(List<string> serialList, string orderId, string skuId,string skuProperty, IWmsWorkContext _unity);
#endif
        /// <summary>
        /// 删除序列号
        /// </summary>
        /// <param name="serialList"></param>
        /// <param name="skuId"></param>
        /// <param name="orderId"></param>
        /// <param name="_unity"></param>
        void DeleteShippingSerial(List<string> serialList, string skuId, string orderId, IWmsWorkContext _unity);

        /// <summary>
        /// Receipt-side counterpart of CheckSerialShipAfter; it also needs ownerId, the serial
        /// entities and serial1.
        /// </summary>
        void CheckSerialReceiptAfter(string ownerId, List<SerialEntity> serialEntities, string serial1, string orderId, string skuId, string skuProperty, IWmsWorkContext _unity);
    }
}
