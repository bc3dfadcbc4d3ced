namespace SCM.WMS7.Service.BaseSetting
{
    public class ReceiptOrderService
    {
    }
}
