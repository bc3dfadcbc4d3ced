namespace SCM.WMS7.Service.Billing
{
    public class PayableInfo
    {
    }
}
