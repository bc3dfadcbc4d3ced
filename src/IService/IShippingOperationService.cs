using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;


namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Collects operation log rows in memory until they are saved.
    /// </summary>
    public interface IShippingOperationService
    {
        /// <summary>
        /// When no user is passed, user is null.
        /// </summary>
        void SetUserInfo(DTO_LOGIN_USER_INFO user = null);
        /// <summary>
        /// 新建操作日志记录
        /// </summary>
        /// <param name="orderIds">主表ID列表</param>
        /// <param name="operationStatus">操作记录类型</param>
        /// <param name="operationName">操作记录名称</param>
        /// <param name="operationLog">操作记录信息</param>
        /// <param name="operationPar">操作备注</param>
        /// <param name="operationType">操作记录类型（SHIPPING_ORDER：出库任务；RECEIPT_ORDER：收货任务）</param>
        /// <param name="whGid">报文的id[报文的id只用于作为区分，网站操作的无此项，赋值为null]</param>
        void AddOperationInfoNew(IEnumerable<string> orderIds, string operationStatus, string operationName, string operationLog, string operationPar, string operationType = "SHIPPING_ORDER", string whGid = null);
        /// <summary>
        /// 将日志数据保存到缓冲区中
        /// </summary>
        /// <param name="unitOfWorkWrap"></param>
        void InsertOperation(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null);

        /// <summary>
        /// 查询日志的
        /// </summary>
        /// <returns></returns>
        List<shipping_operation> GetOperationList();
        /// <summary>
        /// 清除
        /// </summary>
        void Clear();
        /// <summary>
        /// 手动提交
        /// </summary>
        void Save();
        /// <summary>
        /// 重置
        /// </summary>
        void Reset();

    }
}
