/*
 * Declares a collector of shipping operation records. AddOperationInfoNew takes order ids with
 * status, name, log and parameter text, and GetOperationList returns shipping_operation entities.
 */
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库订单操作记录服务
    /// </summary>
    public interface IShippingOperationService
    {
        void SetUserInfo(DTO_LOGIN_USER_INFO user = null);

        /// <summary>
        /// operationType defaults to "SHIPPING_ORDER" and whGid to null.
        /// </summary>
        void AddOperationInfoNew(IEnumerable<string> orderIds, string operationStatus, string operationName, string operationLog, string operationPar, string operationType = "SHIPPING_ORDER",
            string whGid = null);

        /// <summary>
        /// The unit-of-work wrapper is optional and defaults to null.
        /// </summary>
        void InsertOperation(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null);

        List<shipping_operation> GetOperationList();

        void Clear();

        void Save();

        void Reset();
    }
}
