/*
 * Identifies one purchase order line by order id and line id; LineId is a decimal, so when unset
 * it is 0 while the order id stays null.
 */
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.IOutContract.OMS;
using SCM.OMS.DTO;
using SCM.OutContract.ASN.IService;
using SCM.OutContract.AWV;
using SCM.SearchDTO;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SCM.WMS7.Proxy
{
    namespace ApiDataDTO
    {
        public class PurchaseOrderDetailCloseDTO
        {
            public string PurchaseOrderId { get; set; }

            public decimal LineId { get; set; }
        }
    }
}
