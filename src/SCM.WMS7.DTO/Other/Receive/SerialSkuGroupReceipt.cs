namespace SCM.WMS7.DTO.Other.Receive
{
    public class SerialSkuGroupReceipt
    {
    }
}
