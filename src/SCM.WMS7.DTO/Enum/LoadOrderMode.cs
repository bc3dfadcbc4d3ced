namespace SCM.WMS7.DTO.Enum
{
    public enum LoadOrderMode
    {
        ShippingContainer,
        ShippingPick,
    }
}
