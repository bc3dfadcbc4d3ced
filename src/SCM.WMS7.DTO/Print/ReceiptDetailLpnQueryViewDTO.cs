namespace SCM.WMS7.DTO.Print
{
    public class ReceiptDetailLpnQueryViewDTO
    {
    }
}
