/*
 * Declares the abnormal work order service. It covers create, edit, get and delete for orders by
 * order id and for details by guid. It offers searches that return rows or only ids, plus status
 * updates and message sending.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.OperationLog;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IAbnormalWorkOrderService
    {
        void SendMessage();

        List<abnormal_work_order> Search(SearchParameters search);

        /// <summary>
        /// Returns ids only, for a QueryModel rather than paged SearchParameters.
        /// </summary>
        List<string> SearchIds(QueryModel search);

        List<abnormal_work_order_detail> SearchDetail(SearchParameters search);

        List<string> SearchDetailIds(QueryModel search);

        abnormal_work_order Get(string orderId);

        string Create(AbnormalWorkOrderEditDTO editDto);

        void Edit(AbnormalWorkOrderEditDTO editDto);

        abnormal_work_order_detail GetDetail(string guid);

        List<abnormal_work_order_detail> GetDetails(string orderId);

        /// <summary>
        /// Returns a string, the same type as the guid that detail lookups use.
        /// </summary>
        string CreateDetail(AbnormalWorkOrderDetailEditDTO editDto);

        void EditDetail(AbnormalWorkOrderDetailEditDTO editDto);

        void Delete(string orderId);

        void DeleteDetail(string guid);

        void DeleteDetails(string orderId);

        /// <summary>
        /// Takes the target status as a decimal, an isForward flag and an Operation from the
        /// operation log namespace.
        /// </summary>
        void UpdateStatus(AbnormalWorkOrderEditDTO editDto, decimal status, bool isForward, Operation operation);
    }
}
