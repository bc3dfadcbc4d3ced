namespace SCM.WMS7.DTO.Import.CFB
{
    public enum ShippingOrderStatusEnum
    {
        关闭,
        发货,
        开放,
    }
}
