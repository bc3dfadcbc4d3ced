namespace SCM.WMS7.Service.Inbound
{
    public static class ReceiptService
    {
    }
}
