namespace SCM.WMS7.DTO.UnitMapping
{
    public static class VShippingPickOrder
    {
    }
}
