namespace SCM.WMS7.Service.DataMining.Service.Interface
{
    public static class EnumShippingOrder
    {
    }
}
