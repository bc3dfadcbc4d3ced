/*
 * Holds one distribution line: an order line for a customer with its SKU, pack, lot and priority.
 * It carries quantities ordered, to distribute and distributed, plus the wave, shipping order and
 * container it goes to.
 */
using System.Collections.Generic;
using System;
namespace SCM.WMS7.DTO.Query
{
    public class DistributeDetailQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// DISTRIBUTED_QTY and DISTRIBUTE_QTY are plain decimals that read 0 when unset, while
        /// TOTAL_DISTRIBUTED_QTY is nullable.
        /// </summary>
        public decimal DISTRIBUTED_QTY { get; set; }
        public decimal DISTRIBUTE_QTY { get; set; }
        public string DISTRIBUTE_STATUS_DESC { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// LOT holds one LotAttributeDTO and LOTS a list of ReceiptDetailLotQueryDTO. Both are null
        /// until assigned, and nothing keeps them consistent.
        /// </summary>
        public LotAttributeDTO LOT { get; set; }
        public List<ReceiptDetailLotQueryDTO> LOTS { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public string ORDER_PRIOR { get; set; }
        public decimal ORDER_QTY { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public decimal PACK_QTY { get; set; }
        public string PALLET_NO { get; set; }
        /// <summary>
        /// Priority and Sequence are decimals and read 0 when unset.
        /// </summary>
        public decimal Priority { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal Sequence { get; set; }
        public decimal? TOTAL_DISTRIBUTED_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string LPN_ID { get; set; }
    }
}
