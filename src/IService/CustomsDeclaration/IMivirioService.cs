/*
 * Declares the contract for saving receipts and for creating and editing customs shipping orders
 * from edit DTOs.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.CaseDeclaration;
using SCM.WMS7.DTO.Query.CustomsCommon;
using SCM.WMS7.DTO.Query.InventoryLedger;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService.CustomsDeclaration
{
    public interface IMivirioService
    {
        /// <summary>
        /// The bool lets a caller skip the case-status check when saving; the method returns a
        /// string result.
        /// </summary>
        string SaveReceipt(ReceiptEditDTO editDTO, bool isIgnoredCheckCaseStatus);
        /// <summary>
        /// DC/保税出库,报关SO
        /// </summary>
        string CreateShippingOrder(ShippingOrderEditDTO order);
        /// <summary>
        /// 保税出库，修改报关SO
        /// </summary>
        void EditShippingOrder(ShippingOrderEditDTO order);
    }
}
