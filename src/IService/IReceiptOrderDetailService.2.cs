/*
 * Declares splitting one receipt detail line by an array of expected quantities.
 */
namespace SCM.WMS7.Service.IService
{
    public interface IReceiptOrderDetailService
    {
        string SplitReceiptDetail(string receiptid, string lineid, decimal[] expectedqtyList);
    }
}
