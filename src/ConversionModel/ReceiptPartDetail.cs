/*
 * Carries one inbound receipt line: receipt, line number, SKU code and name, plus nullable
 * expected and operated quantities.
 */
namespace SCM.WMS7.Service.ConversionModel
{
    public class ReceiptPartDetail
    {
        public string RECEIPT_ID { get; set; }//入库订单
        public decimal LINE_ID { get; set; }//行号
        public string SKU_ID { get; set; }//物料编码
        public string SKU_NAME { get; set; }//物料名称
        public decimal? EXPECTED_QTY { get; set; }//预期数量
        public decimal? ASYNC_QTY { get; set; }//操作数量
    }
}
