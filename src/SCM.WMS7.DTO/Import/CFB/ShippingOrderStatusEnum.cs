namespace SCM.WMS7.DTO.Import.CFB
{
    public enum ShippingOrderStatusEnum
    {
    }
}
