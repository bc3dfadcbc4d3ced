/*
 * Plain settable property bag with no behaviour of its own.
 */
namespace SCM.WMS7.Service.Common.Processor.Customized.Jalvovik
{
    public class JalvovikOptions
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? LINE_ID { get; set; }

        public decimal? STOCK_LINE_ID { get; set; }
        public bool IS_NEXT { get; set; }

        public string LPN_ID { get; set; }
        /// <summary>
        /// Unlike the nullable line ids, PICK_QTY is a plain decimal, so it reads 0 when never set.
        /// </summary>
        public decimal PICK_QTY { get; set; }
        public string DRUG_ADMINISTRATION_CODE { get; set; }
        public string LOC { get; set; }
        public string LOC_CONVERGE { get; set; }
        public decimal? CASE_PACK_QTY { get; set; }
        public string PACK_LEVEL { get; set; }
        public string SERIAL_NO { get; set; }

        public string RECEIPT_ID { get; set; }
        public bool IS_SERIAL_RECEIVING { get; set; }
    }
}
