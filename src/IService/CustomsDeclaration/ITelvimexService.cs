/*
 * Declares a single-operation contract that rolls back the serial-number status recorded for a
 * shipping order, given only that order's id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.CustomsDeclaration.Inventory;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query.DIYSummary;
using SCM.WMS7.DTO.Query.InboundReview;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface ITelvimexService
    {
        /// <summary>
        /// 回退发货序列号状态
        /// </summary>
        void CancelShippingProcessSerialStatus(string shippingOrderId);
    }
}
