namespace SCM.WMS7.DTO.EnumType
{
    public static class ShippingProcessDefine
    {
    }
}
