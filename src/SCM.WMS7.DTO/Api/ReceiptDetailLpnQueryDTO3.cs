using SCM.WMS7.DTO.Api;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailLpnQueryDTO3
    {
    }
}
