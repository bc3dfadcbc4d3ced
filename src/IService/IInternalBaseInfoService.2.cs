/*
 * Declares serial number checks for receipt and shipping, their follow-up steps, and deletion of
 * shipping serials. Each method takes the sku, order and owner details as plain strings, plus an
 * IWmsWorkContext supplied by the caller. The receipt check returns a SerialNOQueryDTO. The
 * shipping check returns a list of strings, which is the same type CheckSerialShipAfter and
 * DeleteShippingSerial take as serialList.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.CustomsDeclaration;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    public interface IInternalBaseInfoService
    {
        /// <summary>
        /// 判断商品是否开启来收管理 并校验序列号
        /// </summary>
        /// <param name="skuId">商品Id_ID</param>
        /// <param name="ownerId">货主ID</param>
        /// <param name="serialNum">序列号</param>
        /// <param name="orderType">单据类别</param>
        /// <param name="skuProperty">商品属性 0 正品 1次品</param>
        /// <param name="_unity">IWmsWorkContext</param>
        /// <param name="orderId">单据Id</param>
        /// <param name="checkType">验证类型（序列号 / 正则表达式 / 都验证）</param>
        /// <returns>验证结果</returns>
        SerialNOQueryDTO CheckSerialReceipt(string skuId, string ownerId, string serialNum, string orderType,string skuProperty, IWmsWorkContext _unity, string orderId, string checkType);

        List<string> CheckSerialShip(string skuId, string ownerId, string serialNum, string orderType, string skuProperty, IWmsWorkContext _unity, string orderId, string checkType);

        void CheckSerialShipAfter(List<string> serialList, string orderId, string skuId, string skuProperty, IWmsWorkContext _unity);

        void DeleteShippingSerial(List<string> serialList, string skuId, string orderId, IWmsWorkContext _unity);

        /// <summary>
        /// Takes a list of SerialEntity along with a separate serial1 string.
        /// </summary>
        void CheckSerialReceiptAfter(string ownerId, List<SerialEntity> serialEntities, string serial1, string orderId, string skuId, string skuProperty, IWmsWorkContext _unity);
    }
}
