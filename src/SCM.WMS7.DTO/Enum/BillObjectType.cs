namespace SCM.WMS7.DTO.Enum
{
    public enum BillObjectType
    {
        Owner,
        Entity,
        Customer,
        Vendor,
        Carrier,
    }
}
