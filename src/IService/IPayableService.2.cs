/*
 * Declares billing payable operations: lookup, search by parameters or by order id and business
 * type, detail queries, deletion, messaging, and batch confirm, carrier confirm and reverse
 * confirm that return sync results.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Exceptions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPayableService 
    {
        /// <summary>
        /// Confirm has two overloads: this one takes no arguments, while the other takes a list of
        /// ids and returns sync results.
        /// </summary>
        void Confirm();
        void Init(string id);
        void Init(billing_payable order);
        void SetRelatedData(List<billing_invoice_status> status = null);
        void Delete(string id);
        List<billing_payable> SearchByOrderIdAndBusinessType(string orderId, string businessType);
        void SendMessage(List<string> ids);
        List<SyncResult> CarrierConfirm(List<string> ids);
        List<SyncResult> Confirm(List<string> ids);
        List<SyncResult> ReverseConfirm(List<string> ids);
        List<billing_payable> Search(SearchParameters searchParameters);
        List<billing_payable_detail> QuerySearchDetails(QueryModel detailSearch);
        billing_payable Get(string id);
    }
}
