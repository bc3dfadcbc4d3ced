/*
 * Carries an inbound receipt's id, external order number, owner and two user-defined text fields.
 */
namespace SCM.WMS7.Service.ConversionModel
{
    public class ReceiptListPartDetail
    {
        public string RECEIPT_ID { get; set; }//入库订单ID
        public string EXTERNAL_RECEIPT_ID { get; set; }//订单号
        public string OWNER_ID { get; set; }//货主ID
        public string R_UDF4 { get; set; }//使用人员
        public string RD_UDF16 { get; set; }//物料贴码完成
    }
}
