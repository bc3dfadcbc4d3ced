namespace SCM.WMS7.Model.Models
{
    public static class rcv_receipt_header
    {
    }
}
