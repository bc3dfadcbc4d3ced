/*
 * Declares the operations on abnormal work orders and their detail rows: search, single lookup,
 * create, edit, status change and delete. An order is keyed by a string order id and a detail row
 * by a string guid, so GetDetail and DeleteDetail take a guid while GetDetails and DeleteDetails
 * take the owning order id. Each entity has two search forms: one turns search parameters into
 * full rows, and the other turns a query model into ids only. SendMessage takes no arguments, so
 * it finds the orders it checks by itself.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.OperationLog;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// UpdateStatus alone takes a decimal target status, an isForward flag and an operation value
    /// alongside the edit DTO, while Edit takes only the DTO. Create and CreateDetail each return a
    /// string, the same type as the order id and detail guid that the other members take.
    /// </summary>
    public interface IAbnormalWorkOrderService
    {
        /// <summary>
        /// 判断卷曲工单是否需要强制关闭并发送消息到相关人员
        /// </summary>
        void SendMessage();
        /// <summary>
        /// 查询异常工单
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<abnormal_work_order> Search(SearchParameters search);

        /// <summary>
        /// 查询异常工单
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchIds(QueryModel search);

        /// <summary>
        /// 查询异常工单详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<abnormal_work_order_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// 查询异常工单详情
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchDetailIds(QueryModel search);

        /// <summary>
        /// 查询单个异常工单
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        abnormal_work_order Get(string orderId);

        /// <summary>
        /// 创建异常工单
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        string Create(AbnormalWorkOrderEditDTO editDto);

        /// <summary>
        /// 修改异常工单
        /// </summary>
        /// <param name="editDto"></param>
        void Edit(AbnormalWorkOrderEditDTO editDto);

        /// <summary>
        /// 查询单个异常工单详情
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        abnormal_work_order_detail GetDetail(string guid);

        /// <summary>
        /// 查询异常工单详情
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        List<abnormal_work_order_detail> GetDetails(string orderId);

        /// <summary>
        /// 创建异常工单详情
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        string CreateDetail(AbnormalWorkOrderDetailEditDTO editDto);

        /// <summary>
        /// 编辑异常工单详情
        /// </summary>
        /// <param name="editDto"></param>
        void EditDetail(AbnormalWorkOrderDetailEditDTO editDto);
        /// <summary>
        /// 修改状态
        /// </summary>
        /// <param name="editDto"></param>
        /// <param name="status"></param>
        /// <param name="isForward"></param>
        /// <param name="operation"></param>
        void UpdateStatus(AbnormalWorkOrderEditDTO editDto, decimal status, bool isForward, Operation operation);
        /// <summary>
        /// 删除异常工单
        /// </summary>
        /// <param name="orderId"></param>
        void Delete(string orderId);

        /// <summary>
        /// 删除异常工单详情
        /// </summary>
        /// <param name="guid"></param>

        void DeleteDetail(string guid);

        /// <summary>
        /// 删除异常工单详情
        /// </summary>
        /// <param name="orderId"></param>

        void DeleteDetails(string orderId);
    }
}
