/*
 * Declares plain data classes with no behaviour: one pairs a warehouse number with an owner edit
 * model, and one holds a shipping order header with a nested list of per-SKU detail rows. The
 * partial TelvovikService declaration adds no members here.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {
    }

    /// <summary>
    /// 同步业务
    /// </summary>
    public class SyncOwner
    {
        /// <summary>
        /// 仓号
        /// </summary>
        public string WH_ID { get; set; }
        /// <summary>
        /// 同步货主model
        /// </summary>
        public OwnerEditDTO OwnerModel { get; set; }
    }

    public class BatchShippingListDTO
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// Dates and quantities on the header are nullable, so unset values stay null rather than
        /// becoming zero or DateTime.MinValue.
        /// </summary>
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public string TRAILER_NUMBER { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
        public string STOP { get; set; }
        public string IS_EDI_SYNC { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add rows without a null check; it becomes null
        /// only if null is assigned.
        /// </summary>
        public IList<BatchShippingDetailDTO> shippingDetailList { get; set; } = new List<BatchShippingDetailDTO>();
    }

    public class BatchShippingDetailDTO
    {
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// Non-nullable, so an unset picked quantity reads as 0, unlike the nullable header totals.
        /// </summary>
        public decimal SUM_PICKED_QTY { get; set; }
    }
}
